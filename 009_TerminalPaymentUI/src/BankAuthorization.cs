/*
 * Shows a full-screen page that waits for the customer to confirm a payment by push request, with
 * a countdown, the item's logos, two buttons and an optional looping frame animation inside a
 * tinted circle. A single instance is built in the static constructor, and Initialize must get an
 * Action<bool> before Update and Draw run, because it picks the animation, restarts the countdown
 * and starts a background thread that polls the payment status. That callback gets false after a
 * NoFed or NoConfirmed status or the second button, and true when the polling window runs out or
 * the user goes back. Animation frames live in a shared per-provider dictionary filled by
 * LoadAnimations on its own thread, which also downloads missing frame files and swaps the new
 * frames into the running screen when they arrive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json.Linq;
using Terminal.Entities;
using Terminal.Providers;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;

namespace Terminal.Payment.UI
{
    class BankAuthorization : Screen
    {
        #region Поля

        /// <summary>
        /// Предыдущее полученое время для отображения оставшегося временого ожидания
        /// </summary>
        int _lastTimerData;

        //данные для анимации пуша
        uint _startingTimeForAnimation;
        /// <summary>
        /// Frame currently drawn; Draw recomputes it each frame from the time elapsed in the
        /// current loop.
        /// </summary>
        uint _animationIndex;
        /// <summary>
        /// Milliseconds per frame, 1000 / FPS, so 25 FPS gives 40.
        /// </summary>
        uint _animationSlideTime;
        /// <summary>
        /// Length of one animation loop in milliseconds, slide time times frame count, e.g. 40 × 30
        /// frames = 1200.
        /// </summary>
        uint _animationCycleTime;

        Texture2D _textureItem1;
        Texture2D _textureItem2;
        Texture2D _textureItem3;
        /// <summary>
        /// Atlas region drawn instead of the three logos when any logo texture fails to load.
        /// </summary>
        Rectangle _noLogo;

        Vector2 _circlePosition;
        Vector2 _animationPosition;
        /// <summary>
        /// Atlas region of the circle; its size is used to centre both the circle and the 256-pixel
        /// frames.
        /// </summary>
        Rectangle _circleRectSource;

        ButtonZoomable _buttonToBack;
        ButtonZoomable _buttonToPay;
        Label _labelTitle;
        Label _label1;
        Label _label2;
        Label _labelTimer;
        List<Control> _controls;
        /// <summary>
        /// True only when all three logo textures loaded; Draw uses it to choose between the logo
        /// row and the placeholder.
        /// </summary>
        bool _isImg;

        /// <summary>
        /// Set by the download thread while it runs, so a later LoadAnimations call returns early
        /// instead of starting a second download pass.
        /// </summary>
        bool _updatingIsExecuting;

        /// <summary>
        /// Start of the polling window, set when the polling thread starts; the poll loop runs 115
        /// seconds from it and Draw counts 120 seconds down from it.
        /// </summary>
        DateTime _startingDateForRequesting;

        //поток запрос данных по картам при запуске интерфейса
        Thread _threadRequest;


        #endregion


        #region Свойства

        /// <summary>
        /// The only instance, created once by the static constructor.
        /// </summary>
        internal static BankAuthorization Instance { get; }

        #endregion


        #region Конструкторы

        static BankAuthorization()
        {
            Instance = new BankAuthorization();
        }

        /// <summary>
        /// Авторизация банковской карты
        /// </summary>
        private BankAuthorization()
            : base(InterfacePage.BankAuthorization)
        {
            // Left empty here; Initialize refills it on every entry to the page.
            _controls = new List<Control>();

            _labelTitle = new Label(30, 115, Theme.Instance.GetLabelColor(LabelPurpose.Title), Fonts.OpenSansBold26);
            _labelTitle.SetText("~ПІДТВЕРДЖЕННЯ ПЛАТІЖНОЇ ОПЕРАЦІЇ");

            _label1 = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.NormalText), Fonts.OpenSansSemiBold28);
            // The formatter re-centres the label whenever its text is set: x = (1280 − measured
            // width) / 2, so 880-pixel text lands at x 200.
            _label1.SetSpecialFormatter((string s) =>
            {
                int textLengthInPixels = (int)_label1.Font.MeasureString(s).X;
                _label1.SetPosition((1280 - textLengthInPixels) / 2, 220);
                return s;
            });
            _label1.SetText("~Відкрийте застосунок monobank та підтвердіть\nоперацію поповнення карти");

            _label2 = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.Red), Fonts.OpenSansSemiBold22);
            _label2.SetSpecialFormatter((string s) =>
            {
                int textLengthInPixels = (int)_label2.Font.MeasureString(s).X;
                _label2.SetPosition((1280 - textLengthInPixels) / 2, 780);
                return s;
            });
            _label2.SetText("~Очікуємо ваше підтвердження");

            // The timer label gets no text here; Draw writes it once the countdown is computed.
            _labelTimer = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.NormalText), Fonts.OpenSansBold43);
            _labelTimer.SetSpecialFormatter((string s) =>
            {
                int textLengthInPixels = (int)_labelTimer.Font.MeasureString(s).X;
                _labelTimer.SetPosition((1280 - textLengthInPixels) / 2, 700);
                return s;
            });

            // The shared arrow is moved, rotated and recoloured here and then added as a child of
            // the back button.
            var arrow = SharedElements.Arrow;
            arrow.SetPosition(30, 30);
            arrow.Angle = 270;

            _buttonToBack = new ButtonZoomable(30, 860, 320, 90, ButtonZoomableRadius.Radius20)
            {
                Unit = "MonobankAuth",
                Name = "Back",
                HoldTimeBeforeNext = true,
                PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Grey),
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Grey),
                Font = Fonts.OpenSansBold18,
                PressedTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Grey),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Grey),
            };
            arrow.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.Grey);
            _buttonToBack.SetText("~НАЗАД");
            _buttonToBack.Controls.Add(arrow);
            // Both buttons use one handler, which tells them apart by reference.
            _buttonToBack.OnClickSync += ButtonClick;

            _buttonToPay = new ButtonZoomable(930, 860, 320, 90, ButtonZoomableRadius.Radius20)
            {
                Unit = "MonobankAuth",
                Name = "Pay",
                HoldTimeBeforeNext = true,
                PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Yellow),
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Yellow),
                Font = Fonts.OpenSansBold18,
                PressedTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Yellow),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Yellow),
            };
            _buttonToPay.SetText("~ОБРАТИ ІНШИЙ\nСПОСІБ");
            _buttonToPay.OnClickSync += ButtonClick;

            _circleRectSource = LoaderTextureFont.GetRectangle("CircleForPushAnimation");

            // Centres the circle horizontally, e.g. a 400-wide circle in a 1280 window sits at X
            // 440, and the 256-pixel frames go (400 − 256) / 2 = 72 pixels further in on each
            // axis.
            _circlePosition = new Vector2((GraphicInstance.Window.Width - _circleRectSource.Width) / 2, 370);
            _animationPosition = new Vector2(_circlePosition.X + (_circleRectSource.Width - 256) / 2, 370 + (_circleRectSource.Height - 256) / 2);

            _allFrames = new Dictionary<string, Texture2D[]>(10);

            LoadAnimations();
            // Running LoadAnimations again on this event reloads the info list and downloads
            // frames for any provider still short of slides.
            LoadHotlinksCommand.OnAnmationForPushAuthUpdated += LoadAnimations;
        }

        /// <summary>
        /// Инициализация интерфейса
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            // Any other parameter makes initialization fail and leaves the previous state as it
            // was.
            if (!(parameter is Action<bool>)) return false; _actionNext = parameter as Action<bool>;

            _curentProvider = PaymentProvider.CurrentPayment.PushProvider;
            // A null provider turns off the circle and animation in Draw; it is chosen when frames
            // or settings for the payment's push provider are missing.
            if (!_allFrames.ContainsKey(_curentProvider) || !_animationInfos.Any(x => x.PushProvider == _curentProvider)) _curentProvider = null;
            else
            {
                _currentFrames = _allFrames[_curentProvider];
                try
                {
                    var info = _animationInfos.First(x => x.PushProvider == _curentProvider);
                    if (info == null) _curentProvider = null;
                    else
                    {
                        // The colour is read as a leading character followed by three two-digit
                        // hex pairs, e.g. "#1A2B3C" gives 26, 43, 60; a shorter string makes
                        // Substring throw, which the catch below turns into no animation.
                        var _culture = ApplicationConfig.Instance.Culture;                      
                        if (!byte.TryParse(info.Color.Substring(1, 2), NumberStyles.HexNumber, _culture, out byte r)
                            || !byte.TryParse(info.Color.Substring(3, 2), NumberStyles.HexNumber, _culture, out byte g)
                            || !byte.TryParse(info.Color.Substring(5, 2), NumberStyles.HexNumber, _culture, out byte b))
                            _curentProvider = null;
                        else
                        {
                            _circleColor = new Color(r, g, b);
                            // An FPS of zero throws DivideByZeroException here, which also ends in
                            // no animation.
                            _animationSlideTime = 1000u / info.FPS;
                            _animationCycleTime = _animationSlideTime * (uint)_currentFrames.Length;
                        }
                    }                
                }
                catch (Exception e)
                {
                    _curentProvider = null;
                    NetworkCommons.SendBug(e, true, "Помилка підготування даних ля пуш авторизації");
                }
            }

            try
            {
                // Logos are three textures named by the item image with the suffixes 1, 2 and 3;
                // if any one fails, the placeholder is used instead of all three.
                _textureItem1 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 1);
                _textureItem2 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 2);
                _textureItem3 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 3);
                _isImg = true;
            }
            catch (Exception)
            {
                _isImg = false;
                _noLogo = LoaderTextureFont.GetRectangle("NoLogo");
            }

            // Rebuilt in a fixed order on each entry; this list order is both the input order in
            // Update and the drawing order in Draw.
            _controls.Clear();
            _controls.Add(_labelTitle);
            _controls.Add(_label1);
            _controls.Add(_label2);
            _controls.Add(_labelTimer);
            _controls.Add(_buttonToBack);
            _controls.Add(_buttonToPay);

            // Restarts the countdown at 120 so that Draw's comparison with the last shown value
            // fires and recomputes it from the start time.
            Commons.CurentTime = 120;
            _animationIndex = 0;

            _threadRequest = new Thread(() =>
            {
                // The start time is taken on the polling thread, so the window and the countdown
                // both begin when polling begins.
                _startingDateForRequesting = DateTime.Now;
                try
                {
                    // The first status request goes out only after five seconds.
                    Thread.Sleep(5000);
                    var sw = new Stopwatch();
                    BillingProtocol m_Bp = new BillingProtocol();
                    // Polling stops after 115 seconds, slightly before the 120-second countdown
                    // shown in Draw reaches zero.
                    while ((DateTime.Now - _startingDateForRequesting).TotalSeconds < 115)
                    {
                        sw.Start();
                        try
                        {
                        var provider = m_Bp.GetMonoPushStatus(PaymentProvider.CurrentPayment.Cheque);
                        switch (provider.Result)
                        {
                            // NoFed copies the maximum amount, confirm code and phone number into
                            // the current payment, clears NeedAuth, calls the callback with false
                            // and ends the thread.
                            case PaymentStatus.NoFed:
                                if (Commons.CurentTime < 3) _startingDateForRequesting = _startingDateForRequesting.AddSeconds(3);
                                // Adds the key or overwrites it, so a payment that already holds a
                                // value does not throw on Add.
                                if (!PaymentProvider.CurrentPayment.DisplayData.ContainsKey("MaxPayAmount"))
                                    PaymentProvider.CurrentPayment.DisplayData.Add("MaxPayAmount", provider.MaxPayAmount.ToCurrencyString());
                                else PaymentProvider.CurrentPayment.DisplayData["MaxPayAmount"] = provider.MaxPayAmount.ToCurrencyString();
                                PaymentProvider.CurrentPayment.NeedAuth = false;
                                PaymentProvider.CurrentPayment.ConfirmCode = provider.ConfirmCode;
                                PaymentProvider.CurrentPayment.PayerIdent = PaymentProvider.CurrentPayment.UserPhoneNumber;
                                // The page check keeps a late status from acting on a page the
                                // user has already left.
                                if (InterfaceSettings.IsCurrentPageTheSame(InterfacePage.BankAuthorization))
                                    _actionNext?.Invoke(false);
                                return;
                            case PaymentStatus.NoConfirmed:
                                // NoConfirmed shows the returned text, or a default message when
                                // it is empty, then ends the same way as NoFed.
                                MessageBox.ShowModal(SharedElements.MessageBoxTitle, !string.IsNullOrEmpty(provider.DisplayInfo) ? provider.DisplayInfo : "~Очікування підтверждення завершилось відмовою", MessageBoxButtons.Yes, null, 10000);
                                if (InterfaceSettings.IsCurrentPageTheSame(InterfacePage.BankAuthorization))
                                    _actionNext?.Invoke(false);
                                return;
                            // Any other status keeps polling.
                            default:
                                break;
                        }
                        }
                        catch (ThreadAbortException) { throw; }
                        catch (ThreadInterruptedException) { throw; }
                        catch (Exception ex)
                        {
                            Logs.AppError.Warning(ex.ToString());
                        }
                        sw.Stop();
                        // Keeps requests at least five seconds apart: a request that took 1200 ms
                        // is followed by a 3800 ms sleep, and a slower one by none.
                        if (sw.ElapsedMilliseconds / 1000 < 5) Thread.Sleep((int)(5000 - sw.ElapsedMilliseconds));
                        sw.Reset();
                    }
                    // Reached only when the window expires without a NoFed or NoConfirmed status.
                    _actionNext?.Invoke(true);
                }
                catch (ThreadAbortException) { }
                catch (ThreadInterruptedException) { }
                catch (Exception exp)
                {
                    Logs.AppError.Warning(exp.ToString());
                }
            })
            { IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_220" };
            _threadRequest.Start();
            return true;
        }

        /// <summary>
        /// Вызывается когда пользователь покидает этот интерфейс
        /// </summary>
        internal override void Remove(InterfacePage nextPage)
        {
            // Stops polling when leaving the page (Thread.Abort is gone on .NET: the next sleep ends it).
            _threadRequest.Interrupt();
        }

        #endregion


        #region Методы-обработчики событий

        /// <summary>
        /// Back switches to the home page before calling back with true; the other button first
        /// interrupts polling so that the thread cannot also call back, then calls back with false.
        /// </summary>
        private void ButtonClick(Control control)
        {
            if (control == _buttonToBack)
            {
                InterfaceSettings.SetCurentPage(InterfacePage.HomePage);
                _actionNext?.Invoke(true);
            }
            else
            {
                _threadRequest.Interrupt();
                _actionNext?.Invoke(false);
            }
        }

        #endregion


        /// <summary>
        /// Returns true when the helper returns -1 or 100, and only on 100 registers the texture
        /// under Animations/provider/name-without-extension; any other result counts as a failure
        /// for the retry loop. The helper is created once on first use and reused.
        /// </summary>
        bool DownloadFile(string providerName, string nameFile)
        {
            if (_helper == null) _helper = new Helper(ApplicationConfig.Instance.IP, ApplicationConfig.Instance.NetworkSettings.UsedServer);
            var result = _helper.GetFile(nameFile, ApplicationConfig.Instance.WorkDir + "/Content/Animations/" + providerName, false, false);
            switch (result)
            {
                case -1:
                    return true;
                case 100:
                    LoaderTextureFont.AddDownloadedFile($"Animations/{providerName}/{nameFile.Split('.')[0]}", "Texture");
                    return true;
                default:
                    return false;
            }
        }

        #region Методы обновления

        /// <summary>
        /// Обновление
        /// </summary>
        internal override void Update(GameTime gameTime)
        {
            // Passes input to each control in list order.
            for (int i = 0; i < _controls.Count; i++)
            {
                _controls[i].ClickInControl();
            }
        }

        Helper _helper;
        /// <summary>
        /// Loaded from settings storage by LoadAnimations; a failed load keeps the previous list.
        /// </summary>
        AnimationInfoForPushAuth[] _animationInfos;
        /// <summary>
        /// Frame arrays by provider name; LoadAnimations and the download callbacks replace whole
        /// arrays rather than editing them.
        /// </summary>
        Dictionary<string, Texture2D[]> _allFrames;
        /// <summary>
        /// Frames for the provider shown on this page; Draw indexes into it.
        /// </summary>
        Texture2D[] _currentFrames;
        string _curentProvider;
        Action<bool> _actionNext;
        Color _circleColor;

        /// <summary>
        /// Отрисовка
        /// </summary>
        internal override void Draw(GameTime gameTime)
        {
            // The countdown is recomputed only when Commons.CurentTime differs from the last shown
            // value: remaining = 120 − whole seconds since the start, e.g. 68 s gives 52 and
            // "0:52", 8 s gives 112 and "1:52", 55 s gives 65 and "1:05" because seconds under 10
            // get a leading zero.
            if (Commons.CurentTime != _lastTimerData)
            {
                Commons.CurentTime = 120 - (int)(DateTime.Now - _startingDateForRequesting).TotalSeconds;
                int min = Commons.CurentTime / 60, sec = Commons.CurentTime - min * 60;
                StringBuilder stringBuilder = new StringBuilder(5);
                stringBuilder.Append(min).Append(':');

                if (sec < 10) stringBuilder.Append('0');
                stringBuilder.Append(sec);
                _labelTimer.SetText(stringBuilder.ToString());

                _lastTimerData = Commons.CurentTime;
            }

            PanelsHelper.Title.Draw(GraphicInstance.SpriteBatch);
            PanelsHelper.Navigation.Draw(GraphicInstance.SpriteBatch);

            if (_isImg)
            {
                // Logo background first, then the three logos in the shared slots.
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, SharedElements.LogoBackGroundDest, SharedElements.LogoBackGroundSource,
                    Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem1, SharedElements.RectDestLogo[0], Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem2, SharedElements.RectDestLogo[1], Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem3, SharedElements.RectDestLogo[2], Color.White);
            }
            else
            {
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, new Vector2(SharedElements.RectDestLogo[0].X,
                    SharedElements.RectDestLogo[0].Y), _noLogo, Color.White);
            }

            for(int i = 0; i < _controls.Count; i++)
            {
                _controls[i].Draw();
            }

            // Without a chosen provider only the logos and controls are drawn.
            if (_curentProvider == null) return;

            // The frame is drawn first and the tinted circle over it; an empty frame array still
            // shows the circle.
            if (_currentFrames.Length > 0) GraphicInstance.SpriteBatch.Draw(_currentFrames[_animationIndex], _animationPosition, Color.White);
            GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _circlePosition, _circleRectSource, _circleColor);

            // Once the time since the loop start passes the cycle length, the loop restarts at the
            // current time.
            if (GraphicInstance.TotalMilliseconds - _startingTimeForAnimation > _animationCycleTime) _startingTimeForAnimation = GraphicInstance.TotalMilliseconds;
            _animationIndex = (GraphicInstance.TotalMilliseconds - _startingTimeForAnimation) / _animationSlideTime;
            // Wraps an index equal to the frame count back to 0, e.g. exactly 1200 ms into a 30 ×
            // 40 ms loop gives 30, which becomes 0; it also covers frames replaced by a shorter
            // array.
            if (_animationIndex > _currentFrames.Length - 1) _animationIndex = 0;
        }

        #endregion

        void LoadAnimations()
        {
            // An ObjectNotFoundException returns without changes and keeps any earlier info list.
            try
            {
                _animationInfos = TotalStorage.Instance.SettingsData.Load<AnimationInfoForPushAuth[]>();
            }
            catch (ObjectNotFoundException)
            {
                return;
            }
            // Nothing to do without infos or while a download pass is running.
            if (_animationInfos == null || _updatingIsExecuting) return;

            new Thread(() =>
            {
                try
                {
                    _updatingIsExecuting = true;
                    foreach (var animationInfo in _animationInfos)
                    {
                        var pushBank = animationInfo.PushProvider;
                        var desPaht = ApplicationConfig.Instance.WorkDir + "/Content/Animations/" + pushBank;
                        if (!Directory.Exists(desPaht)) Directory.CreateDirectory(desPaht);
                        var textures = LoaderTextureFont.GetAnimationTextures(pushBank);
                        // A null result becomes an empty array so the slide count comparison below
                        // still works.
                        if (textures == null) textures = new Texture2D[0];

                        if (!_allFrames.ContainsKey(pushBank)) _allFrames.Add(pushBank, textures);
                        else _allFrames[pushBank] = textures;

                        // Downloads only for providers with fewer loaded textures than
                        // SlidesCount.
                        if (_allFrames[pushBank].Length < animationInfo.SlidesCount)
                        {
                            var fileForDownload = new Queue<string>(60);
                            var dir = new System.IO.DirectoryInfo(desPaht);
                            var patterns = pushBank.ToLower() + "_";
                            var files = dir.GetFiles().Select(x => x.Name).ToArray();
                            for (byte i = 1; i <= animationInfo.SlidesCount; i++)
                            {
                                // Pads the index to four digits, so for provider "Bank" slide 7 is
                                // "bank_0007.xnb" and slide 12 is "bank_0012.xnb".
                                string nulls = new string('0', 4 - i.ToString().Length);
                                //выгрузка несуществующих иконок банков
                                if (!files.Contains(patterns + nulls + i + ".xnb"))
                                {
                                    fileForDownload.Enqueue(patterns + nulls + i + ".xnb");
                                    // When a missing frame finishes loading, all of the provider's
                                    // textures are reloaded; if this page is showing that
                                    // provider, its frames and cycle length are swapped in at
                                    // once.
                                    LoaderTextureFont.AddDelegateForLoadingLogo(patterns + nulls + i, () =>
                                    {
                                        _allFrames[pushBank] = LoaderTextureFont.GetAnimationTextures(pushBank);
                                        if (InterfaceSettings.CurentPage == InterfacePage.BankAuthorization && _curentProvider == pushBank)
                                        {
                                            _currentFrames = _allFrames[pushBank];
                                            _animationCycleTime = _animationSlideTime * (uint)_currentFrames.Length;
                                        }
                                            
                                    });
                                }
                            }

                            // The failure counter covers all files of this provider: a failed file
                            // is queued again only while there have been fewer than 20 failures,
                            // with a 10-second pause, and a success is followed by 3 seconds.
                            int fileAddAttemptCount = 0;
                            while (fileForDownload.Any())
                            {
                                var tempStrPath = fileForDownload.Dequeue();
                                if (!DownloadFile(pushBank, tempStrPath))
                                {
                                    if (++fileAddAttemptCount < 20) fileForDownload.Enqueue(tempStrPath);
                                    Thread.Sleep(10000);
                                }
                                else Thread.Sleep(3000);
                            }
                        }                        
                    }
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }
                finally
                {
                    // Cleared even after an error, so the next LoadAnimations call can start a new
                    // pass.
                    _updatingIsExecuting = false;
                }
            })
            { IsBackground = true, Name = Thread.CurrentThread?.ToString() + "/t_221" }.Start();
        }
    }
}
