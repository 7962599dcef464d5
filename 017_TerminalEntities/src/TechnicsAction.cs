/*
 * A technician's action record, rendered as a quoted values tuple and hashed by its id and
 * comment.
 */
using System;


namespace Terminal.Entities
{
    [Serializable()]
    public class TechnicsAction
    {
        public uint Id { get; set; }

        public string TechnicianAction { get; set; }

        public string Comment { get; set; }

        public string ToValue()
        {
            // A null action becomes an empty string and single quotes are doubled, so id 5 with
            // the action it's gives (5, 'it''s').
            return string.Format("({0}, '{1}')", Id, (TechnicianAction ?? "").Replace("'", "''"));
        }

        public override int GetHashCode()
        {
            // A null or empty Comment hashes as the id alone.
            if (!string.IsNullOrEmpty(Comment))
                return Id.GetHashCode() ^ Comment.GetHashCode();
            else
                return Id.GetHashCode();
        }
    }
}
