/*
 * Defines the payment terminal's waiting screen as a single instance that the screen manager
 * initializes, updates, draws and removes. Initialize reads a parameter dictionary for the title,
 * mode and optional timeout, sets the page and session countdowns, and in image mode loads three
 * provider textures, falling back to a placeholder rectangle. Update and Draw route input and
 * drawing only to the charge-amount message box while it is visible, otherwise to the title label
 * and the exact-amount calculator. The modal helpers ask about an exact amount, warn about a short
 * balance, or show a plain message, and switch pages or start the validator.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Logic.Payments;
using Terminal.Payment.UI.Panels;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using Rect = Microsoft.Xna.Framework.Rectangle;
using Vector2 = Microsoft.Xna.Framework.Vector2;
using Color = System.Drawing.Color;
using Terminal.Mediator;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Экран ожидания.
    /// </summary>
    internal class Waiting : Screen
    {
        #region Поля

        private Rect _noLogo;
        private Rect _rectDistWhiteBG;

        /// <summary>
        /// Positions for the logo parts; it holds three entries after CalcParts or one fallback
        /// entry when texture loading fails.
        /// </summary>
        private Vector2[] _vectorsDistLogo;

        private Texture2D _textureItem1;
        private Texture2D _textureItem2;
        private Texture2D _textureItem3;

        private List<Control> _controls = new List<Control>();
        private Label _labelTitle = new Label(30, 115, Theme.Instance.GetLabelColor(LabelPurpose.WFormTitle), Fonts.OpenSansBold26);
        private bool _needDrawImg;
        private Image _mace;
        private float _stepMoving;
        private float _stepRotating;
        /// <summary>
        /// Horizontal parameter of the mace's parabolic path; it runs from -1 and turns back at the
        /// screen edges.
        /// </summary>
        private double _x;
        private double _y;
        #endregion

        #region Свойства
        /// <summary>
        /// True only when Initialize chose the mode without an image.
        /// </summary>
        internal bool ForPay => !_needDrawImg;
        #endregion

        #region StaticConstructors

        static Waiting()
        {
            // If construction throws, the error is logged and rethrown, so the type initializer
            // fails and any later access to Instance throws as well.
            try { Instance = new Waiting(); }
            catch (Exception e)
            {
                Logs.AppError.Fatal(e.ToString());
                throw;
            }
        }

        internal static Waiting Instance { get; }

        private Waiting() : base(InterfacePage.Waiting)
        {
            _rectDistWhiteBG = new Rect(0, 0, 1280, 134);
        }
        #endregion

        /// <summary>Срабатывает при переходе на указанную страницу.</summary>
        internal override bool Initialize(object parameter)
        {
            if (!Preloader.Instance.Visibled) Preloader.Instance.Show();

            #region Инициализация переменных
            // Reset on every entry, because the singleton keeps values from the previous visit.
            _needDrawImg = false;

            var values = parameter as Dictionary<string, object>;
            var type = default(WaitingType);
            if (values.ContainsKey("waitingType"))
                type = (WaitingType)values["waitingType"];
            _labelTitle.SetText(values["title"].ToString());
            // Default countdown of 150; image mode with a timeout replaces it.
            Commons.CurentTime = 150;
            switch (type)
            { 
                case WaitingType.WithImage:
                    _needDrawImg = true;
                    if (values.ContainsKey("timeout"))
                    { 
                        // The timeout arrives in milliseconds and uses integer division: 60000
                        // gives 60 * 3 + 30 = 210 seconds, and 1500 gives only 1 * 3 + 30 = 33.
                        Commons.CurentTime = (int)values["timeout"] / 1000 * 3 + 30;
                        Logs.Main.Debug($"Страница Waiting на {Commons.CurentTime} сек.");
                    }
                    break;
                case WaitingType.WithoutImage:
                    break;
            }
            #endregion

            CalcExactlyAmount.ShownCalculator = false;

            if (_needDrawImg)
            {
                try
                {
                    _textureItem1 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 1);
                    _textureItem2 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 2);
                    _textureItem3 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 3);

                    _vectorsDistLogo = ProviderButton.CalcParts(1051, 3);
                }
                catch (Exception)
                {
                    _noLogo = LoaderTextureFont.GetRectangle("NoLogo");

                    _vectorsDistLogo = new Vector2[1];
                    _vectorsDistLogo[0] = new Vector2(1051, 5);
                }
            }

            _controls.Clear();
            _controls.Add(_labelTitle);

            if (PaymentLogicBasket.IsOpenedBasket || PersonalPaymentLogic.IsOpenedSession)
                Commons.SessionTime = Commons.CurentTime;
            // The mace animation is shown only within a fixed calendar window and only when its
            // atlas rectangle exists; otherwise it is cleared.
            if (DateTime.Now.Month == 10 && DateTime.Now.Day > 12 && DateTime.Now.Day < 15 && LoaderTextureFont.ExistsRectangle("Mace"))
            {
                if (_mace == null)
                {
                    _mace = new Image(0, 450, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("Mace"));
                    _stepMoving = 0.01f;
                    // With this step the angle grows by 360 every 55 frames, in whatever unit
                    // Image.Angle uses.
                    _stepRotating = 360f / 55;
                }
                else
                    _mace.Angle = 0;
                
                // Starting at x = -1 places the mace at the left edge and low, at X = 0 and Y =
                // 340 * 1 + 250 = 590.
                _x = -1;
                _y = 0;
            }
            else _mace = null;

            return true;
        }

        /// <summary>Срабатывает при уходе с указанной страницы.</summary>
        internal override void Remove(InterfacePage nextPage)
        {
            if (PaymentLogicBasket.IsOpenedBasket || PersonalPaymentLogic.IsOpenedSession)
                Commons.SessionTime = 40;
            // The preloader stays open when the next page is Waiting again, which matches the Show
            // check in Initialize.
            if (nextPage != InterfacePage.Waiting)
                Preloader.Instance.Close(false);
        }

        internal override void Update(GameTime gameTime)
        {
            // While this message box is visible it is the only element that receives input.
            if (MbAboutChargingAmount.Instance.Visibled)
            {
                MbAboutChargingAmount.Instance.ClickInControl();
                return;
            }

            for (int i = 0; i < _controls.Count; i++)
            {
                _controls[i].ClickInControl();
            }
            CalcExactlyAmount.Update();
        }
        /// <summary>Вызывается каждый кадр для отрисовки содержимого страницы.</summary>
        internal override void Draw(GameTime gameTime)
        {
            if (MbAboutChargingAmount.Instance.Visibled)
            {
                MbAboutChargingAmount.Instance.Draw();
                return;
            }

            PanelsHelper.Title.Draw(GraphicInstance.SpriteBatch);
            for (int i = 0; i < _controls.Count; i++)
            {
                _controls[i].Draw(GraphicInstance.SpriteBatch);
            }
            if (_mace != null)
            {
                _mace.Angle += _stepRotating;
                _x += _stepMoving;
                // y = x² traces a parabola: at x = 0 the mace is at (550, 250), its highest point,
                // and at x = ±1 it is back at Y = 590.
                _y = Math.Pow(_x, 2);
                _mace.SetPosition((int)(550 * _x + 550), (int)(340 * _y + 250));
                _mace.Draw(GraphicInstance.SpriteBatch);
                // Leaving 0..1100 reverses both the horizontal step and the rotation, so the mace
                // swings back along the same arc.
                if (_mace.Rect.X > 1100 || _mace.Rect.X < 0)
                {
                    _stepMoving *= -1;
                    _stepRotating *= -1;
                }
            }
            CalcExactlyAmount.Draw();
        }

        internal void AskAboutExactlyAmount()
        {
            // The callback starts the exact-amount flow for button index 0 and the validator for
            // any other index; the dialog is given a value of 10000.
            bool result = MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Вказати точну суму платежу?", MessageBoxButtons.OkCancel, (index) =>
             {
                 if (index == 0) NeedExactlyAmount();
                 else Next();
             }, 10000);

            // When ShowModal returns false, the validator is started here only if the screen is
            // still Waiting, no nominals are recorded and the calculator is not shown.
            if (!result)
            {
                if (InterfaceSettings.CurentPage == InterfacePage.Waiting && PaymentProvider.CurrentPayment.Nominals.Count == 0 && !CalcExactlyAmount.ShownCalculator)
                {
                    Commons.IsMoveBanknote = false;
                    Equipment.Instance.StartValidator();
                }
            }
        }

        internal void NotifyAboutMismatchedAmount()
        {
            MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Залишку коштів недостатньо для\nоплати вибраного сервісу.\nВиберіть інший сервіс для\nзарахування коштів", default(MessageBoxButtons), null, 6000);

            // The page switch follows the ShowModal call given a value of 6000 and no callback.
            InterfaceSettings.SetCurentPage(ScreenManager.ResidueMenu);
        }

        void NeedExactlyAmount()
        {
            InterfaceSettings.SetCurentPage(InterfacePage.ChoiceAmount);
            // Blocks the calling thread for 500 ms between the page switch and raising the
            // calculator flag.
            Thread.Sleep(500);
            CalcExactlyAmount.ShownCalculator = true;
        }
        void Next()
        {
            Equipment.Instance.StartValidator();
        }

        /// <summary>
        /// A message with default buttons and no callback, given a value of 10000; parameters are
        /// passed on to ShowModal for the text key.
        /// </summary>
        internal void ShowAnyModalMessageBox(string textKey, params object[] parameters) 
            => MessageBox.ShowModal(SharedElements.MessageBoxTitle, textKey, default(MessageBoxButtons), null, 10000, parameters);
    }
}
