/*
 * Keeps internal note records in a list that can be searched by Id. NoteInternal.ToNote copies
 * IsoName and Value into a public Note with empty Attributes and drops the Id.
 */
using System.Collections.Generic;
using System.Linq;

namespace SOLVEREX.Entities
{
    //for internal use only i.e. within the library
    internal class BillTable : List<NoteInternal>
{
    public NoteInternal FindById(int id)
    {
            // NoteInternal is a struct, so when no Id matches, FirstOrDefault returns
            // default(NoteInternal): Id 0 and a null IsoName, never null.
            return this.FirstOrDefault(note => note.Id == id);
    }
}

public struct Note
{
public string IsoName { get; set; }
public string Attributes { get; set; }
public int Value { get; set; }
}

internal struct NoteInternal
{
public string IsoName { get; set; }
public int Value { get; set; }
public int Id { get; set; }
public Note ToNote()
{
    return new Note {Attributes = "", IsoName = this.IsoName, Value = this.Value};
}
}
}
