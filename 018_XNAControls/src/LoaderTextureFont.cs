/*
 * Loads and caches the UI's graphics in two phases. LoadPrimaryResource synchronously loads fonts,
 * effects, every top-level .xnb texture and the Atlas.txt rectangle table, then slices atlas
 * regions for rounded rectangles and shadows. CreateAssets builds a queue of fonts, banners,
 * hotlink logos, item logos and animation frames, and each call to LoadSecondaryResource drains
 * part of it, raising StateLoadChanged with the remaining count and AssetsLoaded once the queue
 * empties. A background task polls the mouse through xdotool and sets a shared flag that pauses
 * draining after a large pointer jump. All state is static, and CreateAssets depends on Content
 * and _fonts, which LoadPrimaryResource sets, so that method must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Terminal.Service.Loging;
using static Terminal.Entities.Extentions;

namespace XNA.Controls
{
    public class LoaderTextureFont
    {
        public static string[] FilesLogo { get; private set; }

        /// <summary>
        /// Logo names passed to CreateAssets; they decide which Items1 and HotlinksLogo files are
        /// queued, and the loader also receives them for hotlink logos.
        /// </summary>
        public static string[] _requestedImages;
        /// <summary>
        /// Absolute path of the Content folder beside the entry assembly, set by
        /// LoadPrimaryResource and used to build every resource path here.
        /// </summary>
        private static string Content;
        
        public static Texture2D Atlas { get; private set; }
        
        private static Dictionary<string, SpriteFont> _listFonts = new Dictionary<string, SpriteFont>();
        private static Dictionary<string, Texture2D> _listTextures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Animation frames keyed by folder name under Content/Animations, in playback order once
        /// loading finishes.
        /// </summary>
        private static Dictionary<string, List<Texture2D>> _animations = new Dictionary<string, List<Texture2D>>(3);
        private static Dictionary<string, Effect> _listEffects = new Dictionary<string, Effect>();
        /// <summary>
        /// Banner frame sets filled by the loader; GetNextFrameBanner rotates this queue.
        /// </summary>
        private static Queue<Texture2D[]> _banner = new Queue<Texture2D[]>();
        
        private static ILoader _loader;
        private static Dictionary<string, Rectangle> _rectangles = new Dictionary<string, Rectangle>();
        /// <summary>
        /// Pending work for LoadSecondaryResource; its count is the progress value reported through
        /// StateLoadChanged.
        /// </summary>
        public static Queue<Asset> _assets;
        /// <summary>
        /// Font assets reported by the loader during LoadPrimaryResource; CreateAssets moves them
        /// into _assets.
        /// </summary>
        public static Queue<Asset> _fonts;
        /// <summary>
        /// True between CreateAssets and the end of draining; gates both loading events so they
        /// fire only for a queue that CreateAssets built.
        /// </summary>
        private static bool _assetsCreated;
        /// <summary>
        /// Written by the CheckInputDevice thread; while true, LoadSecondaryResource dequeues
        /// nothing.
        /// </summary>
        private static bool _inputEvent;
        private static bool _fontLoaded;
        /// <summary>
        /// Number of dequeued assets per LoadSecondaryResource call after which a Logo or Texture
        /// asset ends the call.
        /// </summary>
        private static byte _logoLoadingSpeed;
        private static List<string> _filesLogoExist = new List<string>();
        /// <summary>
        /// Callbacks keyed by file name, run and removed by AddDownloadedFile after that file
        /// arrives.
        /// </summary>
        public static Dictionary<string, List<Action>> _delegatesForLoadingMissingLogo;

        public static bool SdlVersion => true;
        public static event Action AssetsLoaded;
        public static event Action<ushort> StateLoadChanged;

        public static Rectangle[] RoundedRect313Radius5 { get; private set; }
        public static Rectangle[] RoundedRect313Radius10 { get; private set; }
        public static Rectangle[] RoundedRect313Radius15 { get; private set; }
        public static Rectangle[] RoundedRect313Radius20 { get; private set; }
        public static Rectangle[] RoundedRect313Radius25 { get; private set; }
        public static Rectangle[] RoundedRect313Radius30 { get; private set; }
        public static Rectangle[] Shadow { get; private set; }
        public static Rectangle BackgroundLayer { get; private set; }
        public static Rectangle Brush { get; private set; }   

        public static bool LoadPrimaryResource()
        {
            _delegatesForLoadingMissingLogo = new Dictionary<string, List<Action>>(100);
            var pathContent = Assembly.GetEntryAssembly().Location.Split(Path.DirectorySeparatorChar);
            // Drops the assembly file name and appends Content, so an entry assembly at X/App.exe
            // gives X/Content.
            Content = string.Join(Path.DirectorySeparatorChar.ToString(), pathContent, 0, pathContent.Length - 1) + Path.DirectorySeparatorChar + "Content";
            _loader = new NewVersion(Content);

            if (!Directory.Exists(Content + "/HotlinksLogo")) Directory.CreateDirectory(Content + "/HotlinksLogo");
            // Repeat calls return here once fonts or textures exist, but only after the loader and
            // the callback dictionary have been replaced.
            if (_listFonts.Count > 0 || _listTextures.Count > 0) return true;

            _assets = new Queue<Asset>(5000);
            _fonts = new Queue<Asset>(64);

            _listFonts = _loader.LoadFonts(_fonts);
            _listEffects = _loader.LoadEffects();
            var filesPath = Directory.GetFiles(Content);

            foreach (var path in filesPath)
            {
                try
                {
                    FileInfo file = new FileInfo(path);
                    // The key is the file name up to its first dot, so Atlas.xnb becomes Atlas; a
                    // repeated key throws and is only logged by the catch below.
                    if(file.Extension == ".xnb") _listTextures.Add(file.Name.Split('.')[0], _loader.LoadContent<Texture2D>(file.Name));
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning("Ошибка {0} загрузки текстуры {1}", e.ToString(), path);
                    // A failure whose message mentions LzxDecoder.Decompress logs a warning and
                    // runs the system reboot command.
                    if (e.Message.Contains("LzxDecoder.Decompress"))
                    {
                        Logs.Main.Warning("Перезагружаем терминал по причине подозрений на отсутствие графического драйвера");
                        Mono.Unix.Native.Stdlib.system("reboot");
                    }
                }
            }

            // Each line reads "name x,y,w,h", so "Brush 0,0,16,16" becomes Rectangle(0,0,16,16);
            // reading stops at the first empty line, and parse errors are not caught here.
            using (var file = new StreamReader(Content + "/Atlas.txt"))
            {
                string str;
                while ((str = file.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(str))
                    {
                        break;
                    }
                    var item = str.Split(' ');
                    var sizeTexture = item[1].Split(',');
                    _rectangles.Add(item[0], new Rectangle(int.Parse(sizeTexture[0]), int.Parse(sizeTexture[1]), int.Parse(sizeTexture[2]), int.Parse(sizeTexture[3])));
                }
            }

            // Throws KeyNotFoundException when no Atlas texture was loaded, since the indexer is
            // used directly.
            Atlas = _listTextures["Atlas"];

            // Each atlas region is passed with a pixel size to ControlHelper and the result is
            // cached; GetRectangle substitutes RoundedRect25 for any name missing from Atlas.txt.
            RoundedRect313Radius5 = ControlHelper.SpliteRect313Source(GetRectangle("RoundedRect5"), 6);
            RoundedRect313Radius10 =  ControlHelper.SpliteRect313Source(GetRectangle("RoundedRect10"), 10);
            RoundedRect313Radius15 = ControlHelper.SpliteRect313Source(GetRectangle("RoundedRect15"), 15);
            RoundedRect313Radius20 = ControlHelper.SpliteRect313Source(GetRectangle("RoundedRect20"), 20);
            RoundedRect313Radius25 = ControlHelper.SpliteRect313Source(GetRectangle("RoundedRect25"), 25);
            RoundedRect313Radius30 = ControlHelper.SpliteRect313Source(GetRectangle("Ellipse"), 30);
            
            Shadow = ControlHelper.SpliteRect3x1(GetRectangle("Shadow"), 20); 
            BackgroundLayer = GetRectangle("BackgroundTopLayer");
            Brush = GetRectangle("Brush");

            return true;
        }

        /// <summary>
        /// Создает очередь ассетов для загрузки
        /// </summary>
        /// <param name="logoLoadingSpeed"> Задает скорость загрузки лого. 1 лого/кадр </param>
        public static int CreateAssets(string[] images, byte logoLoadingSpeed)
        {
            _logoLoadingSpeed = logoLoadingSpeed;
            _requestedImages = images;

            try
            {
                if (!Directory.Exists(Content + "/Items1")) Directory.CreateDirectory(Content + "/Items1");
                if (!Directory.Exists(Content + "/Items2")) Directory.CreateDirectory(Content + "/Items2");
                if (!Directory.Exists(Content + "/Items3")) Directory.CreateDirectory(Content + "/Items3");
                if (!Directory.Exists(Content + "/Banner")) Directory.CreateDirectory(Content + "/Banner");

                // Fonts enter the queue first, so LoadSecondaryResource loads them before any
                // banner or logo.
                while (_fonts.Any()) { _assets.Enqueue(_fonts.Dequeue()); }
                
                string[] banners;
                bool useAdvertising = false;
                // Advertisement subfolders are used if any of them holds more than one file;
                // otherwise, or when the folder is missing (it is then created), Banner subfolders
                // are used.
                if(Directory.Exists(Content + "/Advertisement"))
                {
                    banners = Directory.GetDirectories(Content + "/Advertisement");
                    for (byte i = 0; i < banners.Length; i++)
                    {
                        if (Directory.GetFiles(banners[i]).Length > 1)
                        {
                            useAdvertising = true;
                            break;
                        }
                    }
                    if (!useAdvertising)
                    {
                        banners = Directory.GetDirectories(Content + "/Banner");
                    }
                }
                else
                {
                    Directory.CreateDirectory(Content + "/Advertisement");
                    banners = Directory.GetDirectories(Content + "/Banner");
                }

                // Folders with one of the listed suffixes are queued only inside a calendar window
                // tested against DateTime.Now; every other folder is queued unconditionally.
                for (int i = 0; i < banners.Length; i++)
                {
                    if (banners[i].EndsWith("NewYear"))
                    {
                        if ((DateTime.Now.Month == 12 && DateTime.Now.Day > 14) || (DateTime.Now.Month == 1 && DateTime.Now.Day < 16)) _assets.Enqueue(new Asset(AssetsType.Banner, banners[i]));
                    }
                    else if (banners[i].EndsWith("Independence"))
                    {
                        if (DateTime.Now.Month == 8 && DateTime.Now.Day > 22 && DateTime.Now.Day < 25) _assets.Enqueue(new Asset(AssetsType.Banner, banners[i]));
                    }
                    else if (banners[i].EndsWith("Spring"))
                    {
                        if (DateTime.Now.Month == 3 && DateTime.Now.Day > 5 && DateTime.Now.Day < 9) _assets.Enqueue(new Asset(AssetsType.Banner, banners[i]));
                    }
                    else if (banners[i].EndsWith("Easter"))
                    {
                        if (DateTime.Now.Year == 2021 && DateTime.Now.Month == 5 && DateTime.Now.Day >= 1 && DateTime.Now.Day < 10) _assets.Enqueue(new Asset(AssetsType.Banner, banners[i]));
                    }
                    else if (banners[i].EndsWith("Kozaks"))
                    {
                        if (DateTime.Now.Month == 10 && DateTime.Now.Day > 12 && DateTime.Now.Day < 15) _assets.Enqueue(new Asset(AssetsType.Banner, banners[i]));
                    }
                    else _assets.Enqueue(new Asset(AssetsType.Banner, banners[i]));
                }

                if (_requestedImages != null)
                {
                    // HotlinksLogo is scanned only when some requested name contains "("; a file
                    // is queued with its full path when its name before the first dot is in the
                    // request list.
                    if (_requestedImages.FirstOrDefault(x => x.Contains("(")) != null)
                    {
                        var files = Directory.GetFiles(Content + "/HotlinksLogo", "*.xnb");
                        for (ushort i = 0; i < files.Length; i++)
                        {
                            FileInfo file = new FileInfo(files[i]);
                            if (_requestedImages.Contains(file.Name.Split('.')[0])) _assets.Enqueue(new Asset(AssetsType.BigHotlink, files[i]));
                        }
                    }

                    var length = _requestedImages.Length;
                    for (ushort i = 0; i < length; i++)
                    {
                        // Item logos are queued by bare name, and only when Items1 holds the
                        // matching .xnb.
                        if (File.Exists(Content + "/Items1/" + _requestedImages[i] + ".xnb")) _assets.Enqueue(new Asset(AssetsType.Logo, _requestedImages[i]));
                    }
                }

                if (Directory.Exists(Content + "/Animations"))
                {
                    DirectoryInfo directory = new DirectoryInfo(Content + "/Animations");
                    foreach (var folder in directory.GetDirectories())
                    {
                        _animations.Add(folder.Name, new List<Texture2D>(50));
                        // Frames are queued sorted by path, so Fire_10 comes before Fire_2; the
                        // Texture case in LoadSecondaryResource reorders them by their number
                        // suffix.
                        foreach (var png in Directory.GetFiles(folder.FullName).OrderBy(x => x))
                        {
                            // The path is relative to Content and uses forward slashes, which the
                            // Texture case splits on.
                            _assets.Enqueue(new Asset(AssetsType.Texture, "Animations/" + folder.Name + "/" + Path.GetFileName(png)));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure ends queueing but keeps what was already queued, so loading still
                // proceeds with a partial queue.
                Logs.AppError.Warning("Ошибка загрузки ресурса {0}", e.Message);
            }
            
            _assetsCreated = true;
            Logs.Main.Debug("Ассетов к закачке {0}", _assets.Count);
            string threadName = Thread.CurrentThread.Name;
            // The caller's thread name is captured so the polling thread can be named after it.
            Task.Run(() => CheckInputDevice(threadName));
            // The returned count gives callers the total against which StateLoadChanged progress
            // can be measured.
            return _assets.Count;
        }

        public static void AddDownloadedFile(string path, string assetName)
        {
            // The last path segment is the key used to find waiting callbacks.
            string file = path.Split(Path.DirectorySeparatorChar).Last();

            // assetName must match an AssetsType member name; otherwise the file is ignored and no
            // callbacks run.
            if (!Enum.TryParse(assetName, out AssetsType type)) return;

            _assets.Enqueue(new Asset(type, path));

            string threadName = Thread.CurrentThread.Name;
            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(threadName + "/t_81");
                    // After a five second wait, every callback registered for this file runs once
                    // and the entry is removed.
                    Thread.Sleep(5000);
                    if(_delegatesForLoadingMissingLogo.ContainsKey(file))
                    {
                        foreach (var action in _delegatesForLoadingMissingLogo[file])
                        {
                            action?.Invoke();
                        }
                        _delegatesForLoadingMissingLogo.Remove(file);
                    }
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }
            });
        }

        public static void LoadSecondaryResource()
        {
            // Called repeatedly, one batch per call; with an empty queue it returns without
            // raising any event.
            if (_assets.Count == 0) return;

            bool next = false;
            byte loadingLogoSpeed = 0;

            // A call ends when input is detected, the queue empties, or a case sets next.
            while (!_inputEvent && _assets.Count > 0 && !next)
            {
                Asset current = _assets.Dequeue();
                // Null entries are skipped without counting toward the batch size.
                if (current == null) continue;
                
                // Counts every dequeued asset, so a batch stops at a Logo or Texture once the
                // count equals _logoLoadingSpeed: with speed 3 and four queued logos, three load
                // now and one on the next call. With speed 0 the count never matches.
                loadingLogoSpeed++;

                switch (current.AssetType)
                {
                    case AssetsType.Banner:
                        {
                            _loader.GetBanner(_banner, current.PathLocation);
                            // Banners, hotlink logos and fonts each end the call after one item.
                            next = true;
                        }
                    break;
                    case AssetsType.BigHotlink:
                        {
                            _loader.LoadHotlinkLogo(_listTextures, _filesLogoExist, current.PathLocation, _requestedImages);
                            next = true;
                        }
                    break;
                    case AssetsType.Font:
                        {
                            _loader.LoadFont(current.PathLocation, _listFonts);
                            next = true;
                            // Font setup runs once, when the dictionary reaches exactly 64 fonts.
                            if (_listFonts.Count == 64 && !_fontLoaded)
                            {
                                Fonts.Init();
                                ControlHelper.CreateFontWrapperList();
                                _fontLoaded = true;
                            }
                        }
                    break;
                    case AssetsType.Logo:
                        {
                            _loader.LoadLogo(_listTextures, _filesLogoExist, current.PathLocation);
                            next = loadingLogoSpeed == _logoLoadingSpeed;
                        }
                    break;
                    case AssetsType.Texture:
                        {
                            // "Animations/Fire/Fire_3.png" gives fName "Fire" and name
                            // "Fire_3.png".
                            var str = current.PathLocation.Split('/');
                            var fName = str[str.Length - 2];
                            var name = str.Last();

                            try
                            {
                                if (!_animations.ContainsKey(fName)) _animations.Add(fName, new List<Texture2D>(50));
                                if (name.Contains('_'))
                                {
                                    // For Fire_3.png, digit is 3 - 1 = 2; the frame is inserted at
                                    // index 2 if the list already has more than two items,
                                    // otherwise appended. A non-numeric suffix throws
                                    // FormatException, handled by the general catch.
                                    var digit = Convert.ToUInt16((name.Split('.')[0]).Split('_')[1]) - 1;
                                    if (_animations[fName].Count > digit) _animations[fName].Insert(digit, _loader.LoadContent<Texture2D>(current.PathLocation));
                                    else _animations[fName].Add(_loader.LoadContent<Texture2D>(current.PathLocation));
                                }
                                else _animations[fName].Add(_loader.LoadContent<Texture2D>(current.PathLocation));

                            }
                            catch (ContentLoadException ex)
                            {
                                Logs.AppError.Warning(ex.ToString());
                                // A frame that failed to load is deleted from
                                // Content/<folder>/<name>, or from the same path with .xnb added
                                // if the first path does not exist.
                                if (File.Exists(Content + Path.DirectorySeparatorChar + fName + Path.DirectorySeparatorChar + name))
                                {
                                    File.Delete(Content + Path.DirectorySeparatorChar + fName + Path.DirectorySeparatorChar + name);
                                }
                                else
                                {
                                    if (File.Exists(Content + Path.DirectorySeparatorChar + fName + Path.DirectorySeparatorChar + name + ".xnb"))
                                    {
                                        File.Delete(Content + Path.DirectorySeparatorChar + fName + Path.DirectorySeparatorChar + name + ".xnb");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logs.AppError.Warning(ex.ToString());
                                if (File.Exists(Content + Path.DirectorySeparatorChar + fName + Path.DirectorySeparatorChar + name))
                                {
                                    File.Delete(Content + Path.DirectorySeparatorChar + fName + Path.DirectorySeparatorChar + name);
                                }
                                else
                                {
                                    if (File.Exists(Content + Path.DirectorySeparatorChar + fName + Path.DirectorySeparatorChar + name + ".xnb"))
                                    {
                                        File.Delete(Content + Path.DirectorySeparatorChar + fName + Path.DirectorySeparatorChar + name + ".xnb");
                                    }
                                }
                            }

                            next = loadingLogoSpeed == _logoLoadingSpeed;
                        }
                    break;
                }
            }

            // Reports the number of assets still queued after this batch.
            if (_assetsCreated && StateLoadChanged != null) StateLoadChanged((ushort)_assets.Count);

            // Completion runs once per CreateAssets: FilesLogo gets a snapshot of the found logos
            // and the flag is cleared before AssetsLoaded is raised.
            if (_assets.Count == 0 && _assetsCreated)
            {
                FilesLogo = _filesLogoExist.ToArray();
                _assetsCreated = false;
                AssetsLoaded?.Invoke();
            }
        }

        public static bool IsFontsDownloaded()
        {
            // True once the 64-font setup in LoadSecondaryResource has run.
            return _fontLoaded;
        }

        /// <summary>
        /// Polls the mouse every 50 ms while assets remain queued. A jump of more than 200 pixels
        /// on either axis pauses loading for ten seconds.
        /// </summary>
        private static void CheckInputDevice(string threadName)
        {
            int lastX = 0;
            int lastY = 0;
            int countLoading = 0;

            try
            {
                Thread.CurrentThread.SetName(threadName + "/t_82");

                while (_assets.Count > 0)
                {
                    int x;
                    int y;
                    using (System.Diagnostics.Process process = new System.Diagnostics.Process())
                    {
                        process.StartInfo.FileName = "xdotool";
                        process.StartInfo.Arguments = "getmouselocation";
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.Start();
                        string output = process.StandardOutput.ReadLine();

                        // xdotool prints "x:<n> y:<n> ...", so the values after the colons in the
                        // first two fields are the coordinates.
                        string[] result = output.Trim().Split(' ');
                        x = Convert.ToInt32(result[0].Split(':')[1]);
                        y = Convert.ToInt32(result[1].Split(':')[1]);
                    }

                    // The first reading, or any while the baseline is still 0,0, only sets the
                    // baseline.
                    if (lastX == 0 && lastY == 0)
                    {
                        lastX = x;
                        lastY = y;
                    }
                    else if(Math.Abs(lastX - x) > 200 || Math.Abs(lastY - y) > 200)
                    {
                        lastX = x;
                        lastY = y;
                        _inputEvent = true;
                        Thread.Sleep(10000);
                        _inputEvent = false;

                        // countLoading starts at 0, so 6 < 0 is false and the loop breaks; polling
                        // therefore ends after the first pause.
                        if (!(6 < countLoading++)) break;
                    }
                    Thread.Sleep(50);
                }
            }
            catch {}
        }

        /// <summary>
        /// Synchronized on a static method locks on the type, so concurrent LoadImage calls run one
        /// at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static Texture2D LoadImage(string path) => _loader.LoadImage(path);

        public static void EmergencyStop()
        {
            // Clearing the queue makes the next LoadSecondaryResource return at its first check,
            // so no further load events fire, and it also ends the polling loop.
            AssetsLoaded = null;
            _assets.Clear();
        }

        private static void VerifyLogo(List<string> filesInDictionary, string[] filesInFS)
        {
            string[] logos = new string[filesInFS.Length];
            for (int i = 0; i < logos.Length; i++)
            {
                // "/c/Items1/A.xnb" becomes "A": the text after the last slash, up to its first
                // dot.
                logos[i] = filesInFS[i].Substring(filesInFS[i].LastIndexOf('/') + 1).Split('.')[0];
            }

            for (int i = 0; i < filesInDictionary.Count; i++)
            {
                // Names without a matching file are removed; i-- keeps the index on the element
                // that shifted into the freed slot.
                if(!logos.Contains(filesInDictionary[i])) filesInDictionary.RemoveAt(i--);
            }
        }

        public static void AddDelegateForLoadingLogo(string file, Action action)
        {
            // Callbacks for a file accumulate here until AddDownloadedFile receives a path ending
            // in that name.
            if (_delegatesForLoadingMissingLogo.ContainsKey(file)) _delegatesForLoadingMissingLogo[file].Add(action);
            else
            {
                List<Action> list = new List<Action>(1);
                list.Add(action);
                _delegatesForLoadingMissingLogo.Add(file, list);
            }
        }

        public static Texture2D GetTexture(string name)
        {
            try
            {
               return _listTextures[name];
            }
            catch (Exception)
            {
                // The warning is logged only when nothing is queued, since a texture may still
                // arrive from the queue; the exception is thrown in both cases.
                if (!_assets.Any()) Logs.AppError.Warning("Нет загружаемого контента: {0}", name);
                throw new Exception("Нет текстуры " + name);
            }
        }
        /// <summary>
        /// Returns the live dictionary, so later loads show up in it.
        /// </summary>
        public static Dictionary<string, Texture2D> GetListTextures() => _listTextures;

        /// <summary>
        /// Возвращает массив текстур из словаря _animations
        /// </summary>
        public static Texture2D[] GetAnimationTextures(string name)
        {
            // Returns a copy of the frame list, or null for an unknown animation.
            if (_animations.ContainsKey(name)) return _animations[name].ToArray();
            else return null;
        }

        /// <summary>
        /// Возвращает массив текстур для очередного состояния баннера
        /// </summary>
        public static Texture2D[] GetNextFrameBanner()
        {
            Texture2D[] arrayTextures;

            try
            {
                // Moving the front item to the back makes repeated calls cycle through the
                // banners; an empty queue throws and yields null.
                arrayTextures = _banner.Dequeue();
                _banner.Enqueue(arrayTextures);
            }
            catch (Exception)
            {
                Logs.AppError.Warning("Нет банера");
                return null;
            }

            return arrayTextures;
        }

        public static SpriteFont RequestFont(string name)
        {
            try
            {
                SpriteFont font = _listFonts[name];
                // Sets the fallback character on the shared font instance, so it applies to every
                // caller of that font.
                font.DefaultCharacter = '*';
                return font;
            }
            catch (Exception)
            {
                // An unknown name falls back to ComicSans, which throws if that font was not
                // loaded.
                return _listFonts["ComicSans"];
            }
        }
        public static Dictionary<string, SpriteFont> GetFonts() => _listFonts;

        public static Rectangle GetRectangle(string name)
        {
            try
            {
                return _rectangles[name];
            }
            catch (Exception)
            {
                Logs.AppError.Warning("Нет области для текстуры: {0}", name);
                // Missing names fall back to the RoundedRect25 region, which LoadPrimaryResource
                // also relies on.
                return _rectangles["RoundedRect25"];
            }
        }

        /// <summary>
        /// Get Effect from Effect dictionary by name
        /// </summary>
        public static Effect GetEffect(string name)
        {
            if (_listEffects.ContainsKey(name))
                return _listEffects[name];
            else
                throw new MissingMemberException("Єффект {0} отсутствует", name);
        }

        /// <summary>
        /// Lets callers check for a region before GetRectangle, avoiding its warning and fallback.
        /// </summary>
        public static bool ExistsRectangle(string name) => _rectangles.ContainsKey(name);
    }
}
