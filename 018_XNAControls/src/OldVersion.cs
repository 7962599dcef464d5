/*
 * Loads the same kinds of content as NewVersion but builds asset names differently. LoadContent
 * and LoadLogo put the Content folder in front of asset names. LoadContent and GetBanner keep the
 * file extension, while fonts and effects use relative names cut at the first dot. Per-file
 * failures are logged as warnings and skipped, and LoadLogo deletes the Items1 copy of a logo that
 * fails. After filling the deferred font queue, LoadFonts rotates it by one. Hot-link logos and
 * direct image loading are not available here: one only logs, the other throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Terminal.Service.Loging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace XNA.Controls
{
    /// <summary>
    /// ILoader implementation whose asset names use forward slashes and, in places, full content
    /// paths.
    /// </summary>
    public class OldVersion : ILoader
    {
        public OldVersion(string content)
        {
            Content = content;
        }

        /// <summary>
        /// Root content folder; LoadContent and LoadLogo put it in front of asset names.
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// Загружает контент
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public T LoadContent<T>(string fileName) => GraphicInstance.Content.Load<T>(Content + "/" + fileName);

        /// <summary>
        /// Загружает банера
        /// </summary>
        /// <param name="banner"></param>
        /// <param name="folder"></param>
        public void GetBanner(Queue<Texture2D[]> banner, string folder)
        {
            // Paths are sorted so frames load in name order.
            var files = Directory.GetFiles(folder).OrderBy(x => x).ToArray();
            List<Texture2D> texture2Ds = new List<Texture2D>();
            for (byte i = 0; i < files.Length; i++)
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(files[i]);
                    // The asset name keeps the extension, as in folder/frame01.xnb.
                    texture2Ds.Add(GraphicInstance.Content.Load<Texture2D>(folder + "/" + fileInfo.Name));
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning("Ошибка {0} загрузки банера {1}", e.Message, files[i]);
                    // The first failed frame ends the call with nothing queued.
                    return;
                }
            }
            // Only a complete set of ten frames is queued.
            if (texture2Ds.Count == 10) banner.Enqueue(texture2Ds.ToArray());
        }

        /// <summary>
        /// Загружает шрифты
        /// </summary>
        public Dictionary<string, SpriteFont> LoadFonts(Queue<Asset> assets)
        {
            var fonts = new Dictionary<string, SpriteFont>();
            // Only *.xnb files in Content/Fonts are scanned.
            string[] files = Directory.GetFiles(Content + "/Fonts", "*.xnb");
            for (byte i = 0; i < files.Length; i++)
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(files[i]);
                    // Listed fonts are loaded at once under Fonts/ and keyed by the name before
                    // its first dot. The rest go into assets with their full path.
                    if (fileInfo.Name.Contains("ComicSans") || fileInfo.Name.Contains("OpenSansBold43") ||  fileInfo.Name.Contains("OpenSans28") ||
                       fileInfo.Name.Contains("OpenSans10") ||  fileInfo.Name.Contains("OpenSans13") ||  fileInfo.Name.Contains("OpenSansBold14") ||  fileInfo.Name.Contains("OpenSans16") ||  fileInfo.Name.Contains("OpenSansBold30") ||  fileInfo.Name.Contains("OpenSansBold16") ||  fileInfo.Name.Contains("OpenSans12") ||  fileInfo.Name.Contains("OpenSansSemiBold11") ||  fileInfo.Name.Contains("OpenSansBold12") ||  fileInfo.Name.Contains("OpenSans22") ||  fileInfo.Name.Contains("OpenSansBold18") || fileInfo.Name.Contains("OpenSansBold20"))
                        fonts.Add(fileInfo.Name.Split(new char[] { '.' })[0], GraphicInstance.Content.Load<SpriteFont>("Fonts/" + fileInfo.Name.Split(new char[] { '.' })[0]));
                    else assets.Enqueue(new Asset(AssetsType.Font, files[i]));
                }
                catch (Exception e)
                {
                    // A failed load or a duplicate key is logged and scanning continues.
                    Logs.AppError.Warning("Ошибка {0} загрузки шрифта {1}", e.Message, files[i]);
                }
            }

            // Moves the front asset to the back of the queue when the queue is not empty.
            if (assets.Count > 0)
            {
                // With queue A, B, C this leaves B, C, A. Assets that were queued before this call
                // take part too.
                Asset asset = assets.Dequeue();
                assets.Enqueue(asset);
            }

            return fonts;
        }

        public void LoadFont(string path, Dictionary<string, SpriteFont> fonts)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(path);
                // Keyed by the file name before its first dot. A key already in fonts makes Add
                // throw, which is logged.
                fonts.Add(fileInfo.Name.Split(new char[] {'.'})[0], GraphicInstance.Content.Load<SpriteFont>("Fonts/" + fileInfo.Name.Split(new char[] {'.'})[0]));
            }
            catch (Exception e)
            {
                Logs.AppError.Warning("Ошибка {0} загрузки шрифта {1}", e.Message, path);
            }
        }

        /// <summary>
        /// Загружает эффекты
        /// </summary>
        public Dictionary<string, Effect> LoadEffects()
        {
            var effects = new Dictionary<string, Effect>();
            DirectoryInfo directories = new DirectoryInfo(Content + $"{Path.DirectorySeparatorChar}Effects");
            // Every file in Content/Effects is loaded. A missing folder throws from GetFiles and
            // is not caught.
            foreach (var file in directories.GetFiles())
            {
                try
                {
                    effects.Add(file.Name.Split(new char[] { '.' })[0], GraphicInstance.Content.Load<Effect>("Effects" + $"{Path.DirectorySeparatorChar}" + file.Name.Split(new char[] { '.' })[0]));
                }
                catch(Exception e)
                {
                    Logs.AppError.Warning("Ошибка {0} загрузки эффекта {1}", e.Message, file.Name);
                }
            }
            return effects;
        }

        /// <summary>
        /// Загрузка логотипов
        /// </summary>
        /// <param name="listTextures"></param>
        /// <param name="files"></param>
        /// <param name="fileName"></param>
        public void LoadLogo(Dictionary<string, Texture2D> listTextures, List<string> files, string fileName)
        {
            try
            {
                // All three .xnb copies under Content/Items1 to Items3 are needed, or nothing
                // happens.
                if (!File.Exists(Content + "/Items1/" + fileName + ".xnb") ||
                    !File.Exists(Content + "/Items2/" + fileName + ".xnb") ||
                    !File.Exists(Content + "/Items3/" + fileName + ".xnb"))
                    return;
                // Keys are the name plus 1, 2 or 3, and existing keys are not reloaded. Here the
                // asset name includes the Content path.
                if (!listTextures.ContainsKey(fileName + 1))
                {
                    listTextures.Add(fileName + 1, GraphicInstance.Content.Load<Texture2D>(Content + "/Items1/" + fileName));
                }
                // The name is listed once the first texture is present.
                files.Add(fileName);

                if (!listTextures.ContainsKey(fileName + 2))
                {
                    listTextures.Add(fileName + 2, GraphicInstance.Content.Load<Texture2D>(Content + "/Items2/" + fileName));
                }

                if (!listTextures.ContainsKey(fileName + 3))
                {
                    listTextures.Add(fileName + 3, GraphicInstance.Content.Load<Texture2D>(Content + "/Items3/" + fileName));
                }
            }
            catch (Exception e)
            {
                Logs.AppError.Warning("Ошибка {0} загрузки текстуры {1}", e.Message, fileName);
                // Failure deletes only the Items1 copy, drops the name from files and leaves
                // textures already added in place.
                if (File.Exists(Content + "/Items1/" + fileName + ".xnb"))
                    File.Delete(Content + "/Items1/" + fileName + ".xnb");
                files.Remove(fileName);
            }
        }

        /// <summary>
        /// Загрузка логотипов
        /// </summary>
        /// <param name="listTextures"></param>
        /// <param name="files"></param>
        /// <param name="fileLogos"></param>
        /// <param name="images"></param>
        public void LoadHotlinkLogo(Dictionary<string, Texture2D> listTextures, List<string> files, string fileLogos, string[] images)
        {
            // Only logs a warning; listTextures and files are left unchanged.
            Logs.AppError.Warning("This method is not supported for old monogame version");
        }

        public Texture2D LoadImage(string path)
        {
            // Every call throws NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
