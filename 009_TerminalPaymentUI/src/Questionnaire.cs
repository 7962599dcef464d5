/*
 * Shows questionnaire requests from the billing server one question at a time, records a one-byte
 * answer for each, then routes to the non-cash page (or waits for payment) and sends the answers
 * in the background. Requests and cheque ids arrive through the BillingProtocol event subscribed
 * in the constructor. Initialize resets state and calls Next to lay out the first question. Button
 * clicks record an answer or request the next question by storing Next in _changeDrawing, which
 * Draw runs after the frame's controls are drawn, so layout changes happen between frames. Remove
 * clears Requests, and that also clears ChequesId.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using XNA.Controls;
using Terminal.Entities;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Logic.Payments;
using Terminal.Logic.LifeCycle;
using Terminal.Providers.Storage;
using XNA.Themes;

namespace Terminal.Payment.UI
{
    internal class Questionnaire : Screen
    {
        private Label _labelText;
        private Panel _panel;
        private Button[] _buttons;
        private Color _textColor;
        private ButtonZoomable _buttonNext;
        /// <summary>
        /// Index of the question on screen; -1 before the first Next call, and Next advances it by
        /// one for each question shown.
        /// </summary>
        private sbyte _currentRequestsIndex;
        private List<QuestionnaireResponce> _responces;
        /// <summary>
        /// Deferred action that Draw runs at the end of a frame; set by the Next button and by
        /// PushChoice, cleared at the start of Next.
        /// </summary>
        private Action _changeDrawing;
        private QuestionnaireRequest[] _requests;
        /// <summary>
        /// Nine-slice pieces of the rounded frame sprite with a 10-pixel border; Draw uses the
        /// first seven entries of these and of _rectLabelDest.
        /// </summary>
        private Rectangle[] _rectLabelSource;
        private Rectangle[] _rectLabelDest;

        internal static Questionnaire Instance { get; }

        internal QuestionnaireRequest[] Requests
        {
            get => _requests;
            // Setting null also clears ChequesId, so cheque ids never outlive the questions they
            // came with.
            set
            {
                _requests = value;
                if (value == null) ChequesId = null;
            }
        }

        internal long[] ChequesId { get; private set; }

        /// <summary>
        /// A failure here is logged as fatal and rethrown, so any later use of the type throws
        /// TypeInitializationException.
        /// </summary>
        static Questionnaire()
        {
            try
            {
                Instance = new Questionnaire();
            }
            catch (Exception d)
            {
                Logs.AppError.Fatal(d.ToString());
                throw;
            }
        }

        private Questionnaire() : base(InterfacePage.Questionnaire)
        {
            _rectLabelSource = ControlHelper.SpliteRect313Source(LoaderTextureFont.GetRectangle("RoundedRect10"), 10);
            _textColor = Color.Black;
            _labelText = new Label(100, 250, _textColor, Fonts.OpenSansSemiBold47);
            _responces = new List<QuestionnaireResponce>();

            // The handler assigns Requests before ChequesId; assigning them the other way round
            // would let a null Requests wipe the ids just stored.
            if (ApplicationConfig.Instance.Point != null)
                BillingProtocol.OnServerRequestQuestionnaire += (obj, itemId) => { Requests = obj; ChequesId = itemId; };
        }

        /// <summary>
        /// The Next button only schedules Next through _changeDrawing instead of calling it, so the
        /// layout is rebuilt from Draw.
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            _responces.Clear();
            _currentRequestsIndex = -1;
            _changeDrawing = null;

            _buttonNext = new ButtonZoomable(930, 860, 320, 90, ButtonZoomableRadius.Radius20);
            _buttonNext.Unit = "Questionnaire";
            _buttonNext.Name = "Next";
            _buttonNext.OnClickAsync += (ctr) => _changeDrawing = new Action(Next);
            _buttonNext.Font = Fonts.OpenSansBold18;
            _buttonNext.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Success);
            _buttonNext.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Success);
            _buttonNext.SetText("~ДАЛІ");
            _buttonNext.HoldTimeBeforeNext = true;
            ScreenManager.TimeExpired += ScreenManager_TimeExpired;

            // Lays out the first question; if Requests is null, Next returns without building any
            // layout.
            Next();

            return true;
        }

        internal override void Remove(InterfacePage nextPage)
        {
            Requests = null;
            // Unsubscribing keeps the timeout handler from firing while other pages are shown.
            ScreenManager.TimeExpired -= ScreenManager_TimeExpired;
        }

        internal override void Update(Microsoft.Xna.Framework.GameTime gameTime)
        {
            for (byte i = 0; i < _buttons.Length; i++)
                _buttons[i].ClickInControl();

            _buttonNext.ClickInControl();
        }

        internal override void Draw(Microsoft.Xna.Framework.GameTime gameTime)
        {
            // Draw order sets layering: panel, question frame, label sprite, question text, answer
            // buttons, then the Next button.
            _panel.Draw(GraphicInstance.SpriteBatch);

            for (byte i = 0; i < 6 + 1; i++)
            {
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectLabelDest[i], _rectLabelSource[i], Color.White);
            }

            GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, new Vector2(624, 275), LoaderTextureFont.GetRectangle("Label"), Color.White);
            _labelText.Draw(GraphicInstance.SpriteBatch);

            for (byte i = 0; i < _buttons.Length; i++)
                _buttons[i].Draw(GraphicInstance.SpriteBatch);

            _buttonNext.Draw(GraphicInstance.SpriteBatch);

            if (_changeDrawing != null)
                _changeDrawing();
        }

        /// <summary>
        /// Waits three seconds, then acts only if this page is still current, using the same
        /// routing as the end of Next.
        /// </summary>
        private void ScreenManager_TimeExpired()
        {
            Thread.Sleep(3000);

            if (InterfaceSettings.CurentPage == InterfacePage.Questionnaire)
            {
                if (PaymentLogicBasket.IsBasketTransfered && PaymentProvider.PaymentLogic.IsPaymentClosed)
                {
                    if (PaymentLogicBasket.IsOpenedBasket)
                        InterfaceSettings.SetCurentPage(InterfacePage.NotCash, PaymentLogicBasket.GetBasket());
                    else InterfaceSettings.SetCurentPage(InterfacePage.NotCash);
                }
                else Commons.WaitPay(11);
            }
        }

        /// <summary>
        /// Finishes once the index reaches the last request; with an empty array the index -1 plus
        /// one equals length 0, so it finishes at once.
        /// </summary>
        private void Next()
        {
            _buttonNext.Enabled = true;
            _changeDrawing = null;

            if (Requests == null) return;

            Vector2 size = new Vector2();

            if (_currentRequestsIndex + 1 == Requests.Length)
            {
                if (PaymentLogicBasket.IsBasketTransfered && PaymentProvider.PaymentLogic.IsPaymentClosed)
                {
                    if (PaymentLogicBasket.IsOpenedBasket)
                        InterfaceSettings.SetCurentPage(InterfacePage.NotCash, PaymentLogicBasket.GetBasket());
                    else InterfaceSettings.SetCurentPage(InterfacePage.NotCash);
                }
                else Commons.WaitPay(11);

                // Answers are sent off the calling thread, and only if at least one was given; any
                // exception is logged as a warning.
                if (_responces.Count > 0)
                    Task.Run(() => { try { SendResult(); } catch (Exception d) { Logs.AppError.Warning(d.ToString()); } });
            }
            else
            {
                _currentRequestsIndex++;
                // The width measured in the 36-point font picks the layout: above 1500 the text is
                // wrapped to 1080 pixels in 22 point, above 700 wrapped in 26 point, otherwise one
                // 36-point line; a question measuring 900 gets 26 point.
                int dist = (int)Fonts.OpenSansSemiBold36.MeasureString(Requests[_currentRequestsIndex].Question).X;

                if (dist > 1500)
                {
                    _labelText = new Label(0, 315, _textColor, Fonts.OpenSansSemiBold22);
                    _labelText.SetText(ControlHelper.TextCentering(ControlHelper.TextBlockLeftAlign(Requests[_currentRequestsIndex].Question, 1080, Fonts.OpenSansSemiBold22), Fonts.OpenSansSemiBold22, out size));
                }
                else if (dist > 700)
                {
                    _labelText = new Label(0, 315, _textColor, Fonts.OpenSansSemiBold26);
                    _labelText.SetText(ControlHelper.TextCentering(ControlHelper.TextBlockLeftAlign(Requests[_currentRequestsIndex].Question, 1080, Fonts.OpenSansSemiBold26), Fonts.OpenSansSemiBold26, out size));
                }
                else
                {
                    _labelText = new Label((GraphicInstance.Window.Width - dist) / 2, 315, _textColor, Fonts.OpenSansSemiBold36);
                    _labelText.SetText(Requests[_currentRequestsIndex].Question);
                    size = _labelText.Font.MeasureString(Requests[_currentRequestsIndex].Question);
                }

                // The frame is 100 pixels wider and 50 taller than the text, centred horizontally
                // with its top at 290; in a 1920-pixel window, text 800 wide gives x = (1920 -
                // 900) / 2 = 510 and width 900.
                Rectangle rect = new Rectangle((GraphicInstance.Window.Width - (int)size.X - 100) / 2, 290, (int)size.X + 100, (int)size.Y + 50);

                // Centres the label horizontally in the window and vertically inside the frame.
                _labelText.SetPosition((GraphicInstance.Window.Width - _labelText.Rect.Width) / 2, (rect.Height - _labelText.Rect.Height) / 2 + rect.Y);
                _rectLabelDest = ControlHelper.SpliteRect313Destination(rect, 10);

                int id;

                // Answer buttons are 131 wide and 181 apart; for Valuation the row spans 4 * 181 +
                // 131 = 855, which the start x centres. Each button's Name is its index, which
                // PushChoice parses back as the answer, and each panel starts 50 pixels left of
                // the first button.
                switch (Requests[_currentRequestsIndex].Type)
                {
                    case QuestionnaireType.Valuation:

                        _buttons = new Button[5];
                        id = (GraphicInstance.Window.Width - 855) / 2;
                        for (byte i = 0; i < _buttons.Length; i++)
                        {
                            _buttons[i] = new Button(id + i * 181, 530, 131, 125, "QStarFrame");
                            _buttons[i].Unit = "Questionnaire";
                            _buttons[i].Name = i.ToString();
                            _buttons[i].OnClickAsync += PushChoice;
                        }

                        _panel = new Panel(id - 50, 480, 955, 225, PanelType.Two, ButtonZoomableRadius.Radius15);
                        _panel.Color = Color.FromNonPremultiplied(0, 0, 0, 50);
                        break;

                    case QuestionnaireType.Smile:

                        _buttons = new Button[3];
                        id = (GraphicInstance.Window.Width - 475) / 2;
                        _buttons[0] = new Button(id, 530, 131, 125, "QSmileGlad");
                        _buttons[1] = new Button(id + 181, 530, 131, 125, "QSmileNeutral");
                        _buttons[2] = new Button(id + 362, 530, 131, 125, "QSmileSad");

                        for (byte i = 0; i < _buttons.Length; i++)
                        {
                            _buttons[i].Unit = "Questionnaire";
                            _buttons[i].Name = i.ToString();
                            _buttons[i].OnClickAsync += PushChoice;
                        }

                        _panel = new Panel(id - 50, 480, 575, 225, PanelType.Two, ButtonZoomableRadius.Radius15);
                        _panel.Color = Color.FromNonPremultiplied(0, 0, 0, 50);
                        break;

                    case QuestionnaireType.Consent:

                        _buttons = new Button[2];
                        id = (GraphicInstance.Window.Width - 300) / 2;
                        _buttons[0] = new Button(id, 530, 131, 125, "QApply");
                        _buttons[1] = new Button(id + 181, 530, 131, 125, "QError");

                        for (byte i = 0; i < _buttons.Length; i++)
                        {
                            _buttons[i].Unit = "Questionnaire";
                            _buttons[i].Name = i.ToString();
                            _buttons[i].OnClickAsync += PushChoice;
                        }

                        _panel = new Panel(id - 50, 480, 400, 225, PanelType.Two, ButtonZoomableRadius.Radius15);
                        _panel.Color = Color.FromNonPremultiplied(0, 0, 0, 50);
                        break;
                }

                // Every answer button gets the same unit and hold setting, whatever the question
                // type.
                for (byte i = 0; i < _buttons.Length; i++)
                { _buttons[i].Unit = "Questionnaire"; _buttons[i].HoldTimeBeforeNext = true; }
            }
        }

        private void SendResult()
        {
            // If the direct send fails, a deposition task holding the _responces list is queued so
            // the answers can be sent later.
            if (!new BillingProtocol().SendQuestionnaireResult(_responces.ToArray()))
            {
                DepositionTask temp = DepositionTask.CreateObject<DepositedSending>(DepositedSending.Instance, "DepositedSendingQuestionnaire",
                    new object[] { _responces }, TaskType.Questionnaire, string.Empty);
                ExecuteDepositionTask.Instance.Enqueue(temp);
            }
        }

        /// <summary>
        /// Synchronized lets only one PushChoice run at a time on the instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void PushChoice(Control control)
        {
            // Detaching the handler from every button makes later taps ignored, so each question
            // takes one answer.
            for (byte i = 0; i < _buttons.Length; i++)
            {
                _buttons[i].OnClickAsync -= PushChoice;
            }

            byte curn = byte.Parse(control.Name);

            switch (Requests[_currentRequestsIndex].Type)
            {
                case QuestionnaireType.Valuation:
                    // Lights stars 0 through the chosen index; choosing button 2 lights three
                    // stars.
                    for (byte i = 0; i < curn + 1; i++)
                        _buttons[i].SetMainView("QStar");

                    break;

                case QuestionnaireType.Smile:

                    // The two smiles not chosen switch to their inactive views, leaving the chosen
                    // one unchanged.
                    switch (curn)
                    {
                        case 0:
                            _buttons[1].SetMainView("QSmileNeutralNotActived");
                            _buttons[2].SetMainView("QSmileSadNotActived");
                            break;
                        case 1:
                            _buttons[0].SetMainView("QSmileGladNotActived");
                            _buttons[2].SetMainView("QSmileSadNotActived");
                            break;
                        case 2:
                            _buttons[0].SetMainView("QSmileGladNotActived");
                            _buttons[1].SetMainView("QSmileNeutralNotActived");
                            break;
                    }

                    break;
                case QuestionnaireType.Consent:

                    // Only the option not chosen changes, to its frame view.
                    if (curn == 0)
                        _buttons[1].SetMainView("QErrorFrame");
                    else _buttons[0].SetMainView("QApplyFrame");

                    break;
            }

            // Next is disabled while the choice is shown, and the one-second pause keeps the
            // chosen view on screen before moving on; Next re-enables the button.
            _buttonNext.Enabled = false;

            Thread.Sleep(1000);

            // The answer stores the request Id and the button index, then Next is scheduled for
            // the following Draw.
            _responces.Add(new QuestionnaireResponce(Requests[_currentRequestsIndex].Id, curn));
            _changeDrawing = new Action(Next);
        }
    }
}
