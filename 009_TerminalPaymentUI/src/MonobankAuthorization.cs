/*
 * A singleton screen that waits for the payer to confirm the current payment in the monobank app,
 * showing a countdown and a looping frame animation. Initialize takes an Action<bool>
 * continuation, loads the item logos and starts a polling thread. That thread asks BillingProtocol
 * for the push status every five seconds for about 115 seconds. On success or refusal it updates
 * the current payment or shows a message and calls the continuation with false; on timeout it
 * calls it with true. The constructor separately starts a download of any missing animation
 * frames, and Draw derives the countdown from the start time that the polling thread records.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Terminal.Entities;
using Terminal.Providers;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Terminal.Payment.UI
{
    class MonobankAuthorization : Screen
    {
        /// <summary>
        /// Countdown value last written to the timer label; Draw rebuilds the label text only when
        /// Commons.CurentTime differs from it.
        /// </summary>
        int _lastTimerData;
        int _animationIndex;
        /// <summary>
        /// GraphicInstance.TotalMilliseconds at which the current 7500 ms animation cycle began.
        /// </summary>
        uint _startingTimeForAnimation = 0;
        Texture2D _textureItem1;
        Texture2D _textureItem2;
        Texture2D _textureItem3;
        /// <summary>
        /// Atlas source rectangle for the fallback logo, used when the item textures fail to load.
        /// </summary>
        Rectangle _noLogo;
        ButtonZoomable _buttonToBack, _buttonToPay;
        Label _labelTitle, _label1, _label2, _labelTimer;
        List<Control> _controls;
        /// <summary>
        /// Animation frames; download callbacks on another thread replace the whole array, and
        /// after the constructor it is never null.
        /// </summary>
        Texture2D[] _frames = null;
        Rectangle _animationPosition;
        bool _isImg;
        /// <summary>
        /// Set by the polling thread when it starts; both the poll time limit and the on-screen
        /// countdown count from it.
        /// </summary>
        DateTime _startingDateForRequesting;
        Thread _threadRequest;
        /// <summary>
        /// Created on first use in DownloadFile and used only by the frame download thread.
        /// </summary>
        Helper _helper;
        Action<bool> _actionNext;

        internal static MonobankAuthorization Instance { get; }

        static MonobankAuthorization()
        {
            Instance = new MonobankAuthorization();
        }

        MonobankAuthorization()
            : base(InterfacePage.MonobankAuthorization)
        {
            // The frame download thread lists this directory and saves files into it, so it must
            // exist before that thread starts.
            if (!Directory.Exists(ApplicationConfig.Instance.WorkDir + "/Content/Monobank"))
                Directory.CreateDirectory(ApplicationConfig.Instance.WorkDir + "/Content/Monobank");

            _controls = new List<Control>();

            this._labelTitle = new Label(30, 115, Theme.Instance.GetLabelColor(LabelPurpose.Title), Fonts.OpenSansBold26);
            this._labelTitle.SetText("~ПІДТВЕРДЖЕННЯ ПЛАТІЖНОЇ ОПЕРАЦІЇ");

            this._label1 = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.Information), Fonts.OpenSansSemiBold28);
            // Each formatter recentres its label within the 1280-pixel width every time text is
            // set, so the labels can be created at position 0,0.
            this._label1.SetSpecialFormatter(SpecialFormatterLabel1);
            this._label1.SetText("~Відкрийте застосунок monobank та підтвердіть\nоперацію поповнення карти");

            this._label2 = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.SupportPhoneNumbers), Fonts.OpenSansSemiBold22);
            this._label2.SetSpecialFormatter(SpecialFormatterLabel2);
            this._label2.SetText("~Очікуємо ваше підтвердження");

            this._labelTimer = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.Information), Fonts.OpenSansBold43);
            this._labelTimer.SetSpecialFormatter(SpecialFormatterLabelTimer);

            // The shared arrow is positioned, rotated and coloured here and becomes a child of the
            // back button; its colour is set inside the button initializer so that it matches the
            // button text.
            var arrow = SharedElements.Arrow;
            arrow.SetPosition(30, 30);
            arrow.Angle = 270f;

            this._buttonToBack = new ButtonZoomable(30, 860, 320, 90, ButtonZoomableRadius.RoundedRect20)
            {
                HoldTimeBeforeNext = true,
                Unit = "MonobankAuth",
                Name = "Back",
                PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Backward),
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Backward),
                PressedTextColor = arrow.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.Backward),
                UsualTextColor = arrow.Color,
                Font = Fonts.OpenSansBold18
            };
            this._buttonToBack.SetText("~НАЗАД");
            this._buttonToBack.Controls.Add(arrow);
            this._buttonToBack.OnClickSync += ButtonClick;

            this._buttonToPay = new ButtonZoomable(930, 860, 320, 90, ButtonZoomableRadius.RoundedRect20)
            {
                HoldTimeBeforeNext = true,
                Unit = "MonobankAuth",
                Name = "Pay",
                PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Forward),
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Forward),
                PressedTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Forward),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Forward),
                Font = Fonts.OpenSansBold18
            };
            this._buttonToPay.SetText("~ОБРАТИ ІНШИЙ\nСПОСІБ");
            this._buttonToPay.OnClickSync += ButtonClick;

            this._frames = LoaderTextureFont.GetAnimationTextures(@"Monobank");
            // GetAnimationTextures can return null; an empty array keeps the Any and Length checks
            // in Draw valid.
            if (_frames == null) _frames = new Texture2D[0];

            _animationPosition = new Rectangle(490, 370, 300, 300);

            // Fewer than 150 frames means some frame files are absent, so they are fetched in the
            // background while the frames already loaded keep playing.
            if (_frames.Length < 150)
            {
                new Thread(GetFullAnimation)
                {
                    IsBackground = true,
                    Name = Thread.CurrentThread?.ToString() + "/t_221"
                }.Start();
            }
        }

        /// <summary>
        /// Returns false and changes nothing when the parameter is not an Action&lt;bool&gt;;
        /// otherwise it resets the screen and starts a new polling thread on every call.
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            if (parameter is Action<bool> act)
                _actionNext = act;
            else
                return false;

            // The three logo names are the item image name followed by 1, 2 and 3. Any exception
            // switches the screen to the single fallback logo.
            try
            {
                _textureItem1 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 1.ToString());
                _textureItem2 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 2.ToString());
                _textureItem3 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 3.ToString());
                _isImg = true;
            }
            catch (Exception)
            {
                _isImg = false;
                _noLogo = LoaderTextureFont.GetRectangle("NoLogo");
            }

            // The list is rebuilt on each entry so that Update and Draw handle the controls in a
            // fixed order.
            _controls.Clear();
            _controls.Add(_labelTitle);
            _controls.Add(_label1);
            _controls.Add(_label2);
            _controls.Add(_labelTimer);
            _controls.Add(_buttonToBack);
            _controls.Add(_buttonToPay);

            // Draw refreshes the countdown only when this value differs from the last one shown,
            // so the reset forces a refresh unless 120 was already on screen.
            Commons.CurentTime = 120;
            _animationIndex = 0;

            _threadRequest = new Thread(() => {
                _startingDateForRequesting = DateTime.Now;
                try
                {
                    // The first poll comes five seconds after the start time is recorded.
                    Thread.Sleep(5000);
                    var stopwatch = new Stopwatch();

                    var bankProtocol = new BillingProtocol();

                    // Because of the initial sleep and the five-second pacing, this loop makes at
                    // most about 22 requests before it gives up.
                    while ((DateTime.Now - _startingDateForRequesting).TotalSeconds < 115d)
                    {
                        stopwatch.Restart();

                        try
                        {
                        // Statuses other than Success and IgnoreRequest fall through to the
                        // default case, and polling continues.
                        var responce = bankProtocol.GetMonoPushStatus(PaymentProvider.CurrentPayment.Cheque);

                        switch (responce.Result)
                        {
                            case Entities.PaymentStatus.Success:
                                // With fewer than 3 seconds left on screen, moving the start time
                                // 3 seconds later raises the computed countdown. For example, 2
                                // becomes 5.
                                if (Commons.CurentTime < 3)
                                    _startingDateForRequesting = _startingDateForRequesting.AddSeconds(3d);
                                // MaxPayAmount is stored as text in DisplayData, added on the
                                // first success and overwritten after that.
                                if (!PaymentProvider.CurrentPayment.DisplayData.ContainsKey("MaxPayAmount"))
                                    PaymentProvider.CurrentPayment.DisplayData.Add("MaxPayAmount", responce.MaxPayAmount.ToString());
                                else
                                    PaymentProvider.CurrentPayment.DisplayData["MaxPayAmount"] = responce.MaxPayAmount.ToString();
                                PaymentProvider.CurrentPayment.NeedAuth = false;
                                PaymentProvider.CurrentPayment.ConfirmCode = responce.ConfirmCode;
                                PaymentProvider.CurrentPayment.PayerIdent = PaymentProvider.CurrentPayment.UserPhoneNumber;
                                // The continuation runs only if this screen is still the current
                                // page, so a late result does not drive navigation after the user
                                // has left.
                                if (InterfaceSettings.IsCurrentPageTheSame(InterfacePage.MonobankAuthorization))
                                    _actionNext?.Invoke(false);
                                return;
                            case Entities.PaymentStatus.IgnoreRequest:
                                // The modal is shown from the polling thread, with the server's
                                // DisplayInfo when it has one and the default text otherwise,
                                // before the flow continues.
                                MessageBox.ShowModal(SharedElements.MessageBoxTitle, !string.IsNullOrEmpty(responce.DisplayInfo) ? responce.DisplayInfo : "~Очікування підтверждення завершилось відмовою", MessageBoxButtons.OK, null, 10000);
                                if (InterfaceSettings.IsCurrentPageTheSame(InterfacePage.MonobankAuthorization))
                                    _actionNext?.Invoke(false);
                                return;
                            default:
                                break;
                        }
                        }
                        catch (ThreadAbortException) { throw; }
                        catch (Exception ex)
                        {
                            Logs.AppError.Warning(ex.ToString());
                        }

                        // Pads each iteration to five seconds. For example, a 1200 ms request is
                        // followed by a 3800 ms sleep; a 4999 ms request passes the check and
                        // sleeps 1 ms.
                        if (stopwatch.ElapsedMilliseconds / 1000L < 5L)
                            Thread.Sleep(5000 - (int)stopwatch.ElapsedMilliseconds);
                    }

                    // Once the time runs out the continuation is called with true, without the
                    // current-page check used on the success path.
                    _actionNext?.Invoke(true);
                }
                catch (ThreadAbortException) { }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            }) { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_220" };

            _threadRequest.Start();

            return true;
        }

        /// <summary>
        /// Stops polling when the screen is left, so the thread cannot invoke the continuation
        /// afterwards.
        /// </summary>
        internal override void Remove(InterfacePage nextPage)
        {
            _threadRequest.Abort();
        }

        /// <summary>
        /// Back switches to the home screen and then calls the continuation with true. The other
        /// button first aborts polling so the thread cannot also call the continuation, and then
        /// calls it with false.
        /// </summary>
        void ButtonClick(Control control)
        {
            if (control == _buttonToBack)
            {
                InterfaceSettings.SetCurentPage(InterfacePage.HomeScreen, null);
                _actionNext?.Invoke(true);
            }
            else
            {
                _threadRequest.Abort();
                _actionNext?.Invoke(false);
            }
        }

        /// <summary>
        /// Both -1 and 100 count as success. Only 100 registers the file with the loader, under its
        /// path without the extension; for example, monobank_0007.xnb becomes
        /// /Content/Monobank/monobank_0007. Every other code means failure.
        /// </summary>
        bool DownloadFile(string nameFile)
        {
            if (_helper == null)
                _helper = new Helper(ApplicationConfig.Instance.IP, TypeProtocol.TCP, ApplicationConfig.Instance.NetworkSettings.UsedServer);

            int errorCodeDownload = _helper.GetFile(nameFile, ApplicationConfig.Instance.WorkDir + "/Content/Monobank", false, false);

            switch (errorCodeDownload)
            {
                case -1:
                    return true;
                case 100:
                    LoaderTextureFont.AddDownloadedFile("/Content/Monobank/" + nameFile.Split('.')[0], "Texture");
                    return true;
                default: return false;
            }
        }

        internal override void Update(GameTime gameTime)
        {
            // Each control checks for a click in list order.
            for (int i = 0; i < _controls.Count; i++)
            {
                _controls[i].ClickInControl();
            }
        }

        internal override void Draw(GameTime gameTime)
        {
            if (Commons.CurentTime != _lastTimerData)
            {
                // Remaining time is 120 minus the whole seconds since polling started. For
                // example, 47 s elapsed gives 73, which is shown as 1:13.
                Commons.CurentTime = 120 - (int)(DateTime.Now - _startingDateForRequesting).TotalSeconds;
                int minutes = Commons.CurentTime / 60;
                int seconds = Commons.CurentTime - minutes * 60;
                StringBuilder sb = new StringBuilder(5);
                sb.Append(minutes).Append(':');
                if (seconds < 10) sb.Append('0');
                sb.Append(seconds);
                _labelTimer.SetText(sb.ToString());
                _lastTimerData = Commons.CurentTime;
            }

            PanelsHelper.Title.Draw(GraphicInstance.SpriteBatch);
            PanelsHelper.Navigation.Draw(GraphicInstance.SpriteBatch);

            if (_isImg)
            {
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, SharedElements.LogoBackGroundDest, SharedElements.LogoBackGroundSource, Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem1, SharedElements.RectDestLogo[0], Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem2, SharedElements.RectDestLogo[1], Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem3, SharedElements.RectDestLogo[2], Color.White);
            }
            else
            {
                // The fallback logo is drawn from the atlas at the position of the first logo
                // slot.
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, new Vector2(SharedElements.RectDestLogo[0].X, SharedElements.RectDestLogo[0].Y), _noLogo, Color.White);
            }

            for (int i = 0; i < _controls.Count; i++)
            {
                _controls[i].Draw();
            }

            if (_frames.Any())
                GraphicInstance.SpriteBatch.Draw(_frames[_animationIndex], _animationPosition, Color.White);

            // The animation restarts every 7500 ms.
            if (GraphicInstance.TotalMilliseconds - _startingTimeForAnimation > 7500)
                _startingTimeForAnimation = GraphicInstance.TotalMilliseconds;

            // Each frame lasts 50 ms, so a 7500 ms cycle covers 150 frames. For example, 1234 ms
            // into the cycle gives 1234 / 50 = frame 24. The index is used on the next Draw.
            _animationIndex = (int)(GraphicInstance.TotalMilliseconds - _startingTimeForAnimation) % 7500 / 50;

            // While fewer frames are loaded, any index past the end resets to 0, so the first
            // frame holds for the rest of the cycle.
            if (_animationIndex > _frames.Length - 1) _animationIndex = 0;
        }

        string SpecialFormatterLabel1(string s)
        {
            // TextCentering lays out the multi-line text and returns its size, which is used to
            // centre the label horizontally at y = 220.
            var result = ControlHelper.TextCentering(s, _label1.Font, out var size);
            _label1.SetPosition((1280 - (int)size.X) / 2, 220);
            return result;
        }

        string SpecialFormatterLabel2(string s)
        {
            _label2.SetPosition((1280 - (int)_label2.Font.MeasureString(s).X) / 2, 780);
            return s;
        }

        string SpecialFormatterLabelTimer(string s)
        {
            _labelTimer.SetPosition((1280 - (int)_labelTimer.Font.MeasureString(s).X) / 2, 700);
            return s;
        }

        /// <summary>
        /// Expects frames named monobank_0001.xnb through monobank_0150.xnb. Each missing one is
        /// queued for download, and a loader callback is registered for it that reloads the whole
        /// frame set once that file is loaded.
        /// </summary>
        void GetFullAnimation()
        {
            try
            {
                var queueFilesNames = new Queue<string>(50);

                string prefix = "monobank_";

                var directoryInfo = new DirectoryInfo(ApplicationConfig.Instance.WorkDir + "/Content/Monobank");
                string[] exitstsFile = directoryInfo.GetFiles().Select(x => x.Name).ToArray();

                for (byte i = 1; i < 151; i++)
                {
                    // Zero-pads the number to four digits. For example, i = 7 gives "000", so the
                    // name is monobank_0007.
                    string appendZero = new string('0', 4 - i.ToString().Length);

                    if (!exitstsFile.Contains(prefix + appendZero + i.ToString() + ".xnb"))
                    {
                        queueFilesNames.Enqueue(prefix + appendZero + i.ToString() + ".xnb");

                        LoaderTextureFont.AddDelegateForLoadingLogo(prefix + appendZero + i.ToString(), () =>
                            {
                                _frames = LoaderTextureFont.GetAnimationTextures(@"Monobank");
                            });
                    }
                }

                int iter = 0;

                // A successful download pauses 3 s before the next one. A failure pauses 10 s, and
                // the file is requeued only while the failure count shared by all files stays
                // under 20; after that, failed files are dropped.
                while (queueFilesNames.Any())
                {
                    var name = queueFilesNames.Dequeue();

                    if (!DownloadFile(name))
                    {
                        if (++iter < 20)
                            queueFilesNames.Enqueue(name);
                        Thread.Sleep(10000);
                    }
                    else
                        Thread.Sleep(3000);
                }
            }
            catch (Exception ex)
            {
                // Any error, such as a failure to list the directory, is logged and ends the
                // download thread.
                Logs.AppError.Warning(ex.ToString());
            }
        }
    }
}
