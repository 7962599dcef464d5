using System;

namespace Terminal.Entities
{
    /// <summary> Класс для сохранения информации о файлах обновления </summary>
    public class UpdateInfo
    {
        /// <summary>
        /// A downloaded update file and its result.
        /// </summary>
        public string Version { get; set; }
        public string FileName { get; set; }
        public string Link { get; set; }
        public int Result { get; set; }
    }
}
