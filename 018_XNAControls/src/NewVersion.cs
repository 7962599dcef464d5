/*
 * Loads textures, fonts, effects, banners and logos through GraphicInstance.Content for the
 * ILoader contract. Content holds the root content folder on disk, which is used to build paths
 * for existence checks and deletions. Asset names are file names cut at their first dot and placed
 * under a subfolder such as Fonts, Effects, Items1 to Items3 or HotlinksLogo. Most methods catch a
 * failure per file, log it as a warning and carry on. LoadContent, LoadLogo and LoadHotlinkLogo
 * also delete a file from disk when loading fails. Results go into caller-owned collections or
 * into newly built dictionaries keyed by the shortened name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Terminal.Service.Loging;

namespace XNA.Controls
{
    /// <summary>
    /// Loader whose asset names drop the file extension and mostly join folders with the platform
    /// directory separator.
    /// </summary>
    public class NewVersion : ILoader
    {
        public NewVersion(string content)
        {
            Content = content;
        }
        /// <summary>
        /// Loads one asset by its file name minus everything from the first dot, so "intro.png" is
        /// loaded as "intro". On failure the exception is logged, Content/intro.png is deleted, and
        /// the exception is rethrown so the caller still sees the error.
        /// </summary>
        public T LoadContent<T>(string fileName)
        {
            try
            {
                return GraphicInstance.Content.Load<T>(fileName.Split(new char[] { '.' })[0]);
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
                File.Delete($"{Content}{Path.DirectorySeparatorChar}{fileName}");
                throw;
            }
        }
        /// <summary>
        /// Root content folder on disk. It is only used to build file-system paths and is not put
        /// in front of the asset names passed to the loader.
        /// </summary>
        public string Content { get; set; }
        /// <summary>
        /// Загружает банера
        /// </summary>
        /// <param name="banner"></param>
        /// <param name="folder"></param>
        public void GetBanner(Queue<Texture2D[]> banner, string folder)
        {
            // Paths are sorted so frames load in name order. A missing folder throws from
            // Directory.GetFiles and is not caught here.
            var files = Directory.GetFiles(folder).OrderBy(x => x).ToArray();
            List<Texture2D> texture2Ds = new List<Texture2D>();
            for (byte i = 0; i < files.Length; i++)
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(files[i]);
                    // The asset name is the folder plus the file name cut at its first dot, so
                    // frame01.xnb becomes folder/frame01.
                    texture2Ds.Add(GraphicInstance.Content.Load<Texture2D>(folder + "/" + fileInfo.Name.Split(new char[] { '.' })[0]));
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning("Ошибка {0} загрузки банера {1}", e.Message, files[i]);
                    // One failed frame abandons the whole banner without enqueuing anything.
                    return;
                }
            }
            // Only a set of exactly ten frames is queued; any other count is dropped without a
            // message.
            if (texture2Ds.Count == 10) banner.Enqueue(texture2Ds.ToArray());
        }

        /// <summary>
        /// Загружает шрифты
        /// </summary>
        public Dictionary<string, SpriteFont> LoadFonts(Queue<Asset> assets)
        {
            var fonts = new Dictionary<string, SpriteFont>();
            // Only *.xnb files directly under Content/Fonts are considered.
            string[] files = Directory.GetFiles(Content + "/Fonts", "*.xnb");
            for (byte i = 0; i < files.Length; i++)
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(files[i]);
                    // A name containing any listed substring is loaded now and keyed by its text
                    // before the first dot. Every other font is queued with its full path as a
                    // Font asset instead of being loaded.
                    if (fileInfo.Name.Contains("ComicSans") || fileInfo.Name.Contains("OpenSansBold43") || fileInfo.Name.Contains("OpenSans28") ||
                       fileInfo.Name.Contains("OpenSans10") || fileInfo.Name.Contains("OpenSans13") || fileInfo.Name.Contains("OpenSansBold14") || fileInfo.Name.Contains("OpenSans16") || fileInfo.Name.Contains("OpenSansBold30") || fileInfo.Name.Contains("OpenSansBold16") || fileInfo.Name.Contains("OpenSans12") || fileInfo.Name.Contains("OpenSansSemiBold11") || fileInfo.Name.Contains("OpenSansBold12") || fileInfo.Name.Contains("OpenSans22") || fileInfo.Name.Contains("OpenSansBold18") || fileInfo.Name.Contains("OpenSansBold20"))
                        fonts.Add(fileInfo.Name.Split(new char[] { '.' })[0], GraphicInstance.Content.Load<SpriteFont>("Fonts" + $"{Path.DirectorySeparatorChar}" + fileInfo.Name.Split(new char[] { '.' })[0]));
                    else assets.Enqueue(new Asset(AssetsType.Font, files[i]));
                }
                catch (Exception e)
                {
                    // A failed load, or a duplicate key rejected by Dictionary.Add, is logged and
                    // the next file is tried.
                    Logs.AppError.Warning("Ошибка {0} загрузки шрифта {1}", e.Message, files[i]);
                }
            }
            return fonts;
        }

        /// <summary>
        /// Загружает шрифт из файла (дл пользовательских шрифтов)
        /// </summary>
        public void LoadFont(string path, Dictionary<string, SpriteFont> fonts)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(path);
                // The key is the file name before its first dot, and the asset is looked up under
                // Fonts with that name whatever folder the path named. A key already present in
                // fonts makes Add throw, which is logged.
                fonts.Add(fileInfo.Name.Split(new char[] { '.' })[0], GraphicInstance.Content.Load<SpriteFont>("Fonts" + $"{Path.DirectorySeparatorChar}" + fileInfo.Name.Split(new char[] { '.' })[0]));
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
            // Every file in Content/Effects is loaded whatever its extension. Two files with the
            // same name before the first dot collide on Add, and the later one is logged and
            // skipped.
            foreach (var file in directories.GetFiles())
            {
                try
                {
                    effects.Add(file.Name.Split(new char[] { '.' })[0], GraphicInstance.Content.Load<Effect>("Effects" + $"{Path.DirectorySeparatorChar}" + 
                        file.Name.Split(new char[] { '.' })[0]));
                }
                catch (Exception e)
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
                // All three sized copies under Items1, Items2 and Items3 must exist as .xnb files,
                // or the call does nothing.
                if (!File.Exists(Content + $"{Path.DirectorySeparatorChar}Items1{Path.DirectorySeparatorChar}" + fileName + ".xnb") ||
                    !File.Exists(Content + $"{Path.DirectorySeparatorChar}Items2{Path.DirectorySeparatorChar}" + fileName + ".xnb") ||
                    !File.Exists(Content + $"{Path.DirectorySeparatorChar}Items3{Path.DirectorySeparatorChar}" + fileName + ".xnb"))
                    return;
                // Keys append the set number to the name, so "logo" gives "logo1", "logo2" and
                // "logo3". A key already present is not reloaded.
                if (!listTextures.ContainsKey(fileName + 1))
                {
                    listTextures.Add(fileName + 1, GraphicInstance.Content.Load<Texture2D>("Items" + 1 + $"{Path.DirectorySeparatorChar}" + fileName));
                }
                // The name is recorded after the first texture is in place and before the other
                // two are loaded.
                files.Add(fileName);

                if (!listTextures.ContainsKey(fileName + 2))
                {
                    listTextures.Add(fileName + 2, 
                        GraphicInstance.Content.Load<Texture2D>("Items" + 2 + $"{Path.DirectorySeparatorChar}" + fileName));
                }

                if (!listTextures.ContainsKey(fileName + 3))
                {
                    listTextures.Add(fileName + 3, 
                        GraphicInstance.Content.Load<Texture2D>("Items" + 3 + $"{Path.DirectorySeparatorChar}" + fileName));
                }
             }
            catch (Exception e)
            {
                Logs.AppError.Warning("Ошибка {0} загрузки текстуры {1}", e.Message, fileName);
                // On failure only the Items1 copy is deleted and the name is removed from files.
                // Textures added before the failure stay in listTextures.
                if (File.Exists(Content + $"{Path.DirectorySeparatorChar}Items1{Path.DirectorySeparatorChar}" + fileName + ".xnb"))
                    File.Delete(Content + $"{Path.DirectorySeparatorChar}Items1{Path.DirectorySeparatorChar}" + fileName + ".xnb");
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
            FileInfo fileInfo = new FileInfo(fileLogos);
            Texture2D texture = null;
            try
            {
                //Если данная текстура загружена то пропускаем ее
                if (!listTextures.ContainsKey(fileInfo.Name.Split(new char[] { '.' })[0])
                    && images.Contains(fileInfo.Name.Split(new char[] { '.' })[0]))
                {
                    // The base name must carry its size in parentheses, so "shop(200x100)" gives
                    // bounds "200" and "100". A name without them throws and ends in the catch
                    // block.
                    var bounds = fileInfo.Name.Split(new char[] { '.' })[0].Split('(')[1].Split(')')[0].Split('x');
                    texture = GraphicInstance.Content.Load<Texture2D>("HotlinksLogo" + $"{Path.DirectorySeparatorChar}" + fileInfo.Name.Split(new char[] { '.' })[0]);
                    // A square texture is clipped to the top-left width by height area taken from
                    // the name, and the original is disposed. A non-square texture is stored
                    // unchanged.
                    if (texture.Bounds.Width == texture.Bounds.Height)
                    {
                        int width = Convert.ToInt32(bounds[0]);
                        int height = Convert.ToInt32(bounds[1]);
                        listTextures.Add(fileInfo.Name.Split(new char[] { '.' })[0], TextureCreator.ClipTexture(texture, new Rectangle(0, 0, width, height)));
                        texture.Dispose();
                    }
                    else listTextures.Add(fileInfo.Name.Split(new char[] { '.' })[0], texture);
                    // The name is recorded only for a texture that was actually added.
                    files.Add(fileInfo.Name.Split(new char[] { '.' })[0]);
                }
            }
            catch (Exception e)
            {
                Logs.AppError.Warning("Ошибка {0} загрузки текстуры {1}", e.Message, fileLogos);
                // Any failure, including a malformed name or a duplicate key, deletes the source
                // file.
                File.Delete(fileLogos);
            }
        }

        public Texture2D LoadImage(string path)
        {
            // Reads an image file straight from disk with Texture2D.FromStream, outside the
            // content loader. The stream is closed when the method returns, and a missing file
            // throws FileNotFoundException to the caller.
            using (var fileStream = new FileStream(path, FileMode.Open))
            {
                return Texture2D.FromStream(GraphicInstance.Device, fileStream);
            }
        }
    }
}
