/*
 * Builds the ordered list of screen-saver slides by joining rows of the Slides table with image
 * files in a fixed directory, and adds rows to the Shows table. GetSlides first normalizes file
 * names in that directory, renaming or deleting prefixed files, then keeps only database rows
 * whose file name exists there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Terminal.Entities;
using System.IO;
using System.Linq;

using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
    public class ScreenSaverStorage : IStorage<ScreenSaverSlide>
    {
        #region Members

        private readonly SQLiteDbProvider _provider;

        private readonly string _dir;
      
        #endregion

        #region Constructors

        public ScreenSaverStorage(SQLiteDbProvider dbProvider)
        {
            _provider = dbProvider;
            // Slide files live in this fixed directory, created on construction if missing;
            // GetSlides rebuilds paths from its first five segments.
            _dir = "/usr/share/bison/.ss";
            if (!Directory.Exists(_dir)) Directory.CreateDirectory(_dir);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns true when the INSERT affects at least one row of Shows; From and To are written
        /// as quoted text.
        /// </summary>
        public bool Add(AdvertisingShowsSchedule entry)
        {
            var command = string.Format("INSERT INTO Shows VALUES({0},'{1}','{2}')", entry.Id, entry.From, entry.To);

            return _provider.UpdateInsert(command) > 0;
        }

        public List<ScreenSaverSlide> GetSlides()
        {
            var command = "SELECT * FROM Slides ORDER BY `Order`";

            var table = _provider.GetTable(command);
            
            var slides = new List<ScreenSaverSlide>();

            var files = Directory.GetFiles(_dir);

            for (var i = 0; i < files.Length; i++)
            {
                var split = files[i].Split(Path.DirectorySeparatorChar).Last();

                // A name starting with either prefix, in any case, is replaced by its
                // ReverseString form; if a file with that form already exists, the prefixed file
                // is deleted instead of moved.
                if (split.ToLower().StartsWith("gpj") || split.ToLower().StartsWith("gnp"))
                {
                    // Splitting /usr/share/bison/.ss/name on the separator gives an empty first
                    // segment, so joining the first five segments yields the directory itself.
                    var temp = string.Join(Path.DirectorySeparatorChar.ToString(), files[i].Split(Path.DirectorySeparatorChar), 0, 5);

                    if (File.Exists($"{temp}{Path.DirectorySeparatorChar}{split.ReverseString()}"))
                        File.Delete(files[i]);
                    else
                    {
                        split = split.ReverseString();

                        File.Move(files[i], $"{string.Join(Path.DirectorySeparatorChar.ToString(), files[i].Split(Path.DirectorySeparatorChar), 0, 5)}{Path.DirectorySeparatorChar}{split}");

                    }
                }

                // The array now holds bare names, as renamed, for matching against column 2 of
                // each row.
                files[i] = split;
            }

            foreach (DataRow row in table.Rows)
            {
                var id = Convert.ToUInt32(row[0]);
                var order = Convert.ToUInt16(row[1]);
              
                var slide = new ScreenSaverSlide(id, order, $"{_dir}{Path.DirectorySeparatorChar}{row[2]}");

                // Rows whose file is not in the directory are dropped.
                if (files.Contains(row[2].ToString()))
                    slides.Add(slide);
            }

            var result = slides.OrderBy(x => x.Order).ToList();

            return result;

        }

        #endregion

        #region Implementation of IStorage<ScreenSaverSlide>
        public IEnumerable<ScreenSaverSlide> Load()
        {
            throw new NotImplementedException();
        }

        public void Remove(ulong id)
        {
            throw new NotImplementedException();
        }

        public void Remove(ulong id, int state)
        {
            throw new NotImplementedException();
        }

        public void Store(ScreenSaverSlide item)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
