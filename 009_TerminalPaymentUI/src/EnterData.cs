/*
 * Runs the payment-details screen, where the user fills in the selected item's input fields one at
 * a time. Initialize builds the controls for the field at CurrentRequisite, Update sends clicks to
 * the topmost visible overlay or else to the screen controls, and Draw renders them in layers. In
 * single-field mode, keystrokes, NFC card reads and dictionary or suggestion choices go into
 * Commons.Details[CurrentRequisite] and the display, and CheckNumber turns the pay button on or
 * off. On Pay, ButtonClick stores the value in AdditionalIdents and may search for the recipient;
 * Next then reopens this same screen for the next non-skipped field or starts the contract check.
 * One shared instance keeps its recipient cache, its stack of earlier payments and its skip data
 * across these reopenings, so Initialize must reset whatever should not carry over.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.Logic.Payments;
using Terminal.ManagerApplication;
using Terminal.Mediator;
using Terminal.Providers;
using Terminal.Providers.Hardware.BillValidator.VirtualValidator;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using Point = Microsoft.Xna.Framework.Point;
using Keys = Microsoft.Xna.Framework.Input.Keys;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// A single instance is reused for every requisite: moving between fields calls
    /// SetCurentPage(EnterData) again, so fields keep their values between visits. Initialize
    /// decides what is rebuilt and what carries over.
    /// </summary>
    internal class EnterData : Screen
    {
        /// <summary>
        /// Width of the instruction and fee panels in the numeric layout, where the left half of
        /// the screen is free.
        /// </summary>
        private const int BIG_PANEL_WIDTH = 700;
        /// <summary>
        /// Width used for the same panels when a full graphical keyboard takes up the lower screen
        /// (_bigInputDevice).
        /// </summary>
        private const int SMALL_PANEL_WIDTH = 600;

        /// <summary>
        /// True only when all three logo parts of the item loaded. Draw then paints the three-part
        /// logo; otherwise it paints the NoLogo atlas region held in _noLogo.
        /// </summary>
        private bool _isImg;
        /// <summary>
        /// Set by SetPersonalPayment(string[]). While set, Pay keeps the later idents after a new
        /// recipient search and does not prefill from the search's accounts. Typing on an
        /// Entering_if_change_is_not_sufficient field clears it, and so does a return to Menu while
        /// a package6 snapshot is held.
        /// </summary>
        private bool _fromPersonalCabinet;
        /// <summary>
        /// True when the current single field uses a full or half graphical keyboard. It decides
        /// where the agreement checkbox, the fee panel and the suggestion list go, and whether caps
        /// lock is switched back on after deleting to empty.
        /// </summary>
        private bool _bigInputDevice;
        /// <summary>
        /// While true, Update ignores the screen controls and NfcReader_OnCardReceived ignores
        /// reads. Initialize sets it to false on every visit.
        /// </summary>
        private bool _autoNext;
        private Rectangle _noLogo;
        /// <summary>
        /// The text box that receives keystrokes. In extended mode it is replaced by whichever
        /// sub-field display the user clicked last.
        /// </summary>
        private Display _display;
        /// <summary>
        /// Holds the display's hidden-value mask while ShowDetails shows the real value. Back and
        /// Pay put it back before reading the text.
        /// </summary>
        private string _hiddenDetail;
        /// <summary>
        /// Mask of the field being edited. Both '*' and '?' mark input slots and are shown as '*'
        /// while empty; '?' slots are also hidden behind _display.Mask once filled.
        /// </summary>
        private string _mask;
        private InputBoard _keyboard;
        private Panel _panelInstruction;
        private Panel _panelPermanentFee;
        private Panel _listPanel;
        private Panel _panelMonobankOffer;
        /// <summary>
        /// Deferred NFC subscription set up by CreateKeyboard for single card fields. The next Draw
        /// runs it once and then clears it.
        /// </summary>
        private Action _switchOnNfcReader;
        /// <summary>
        /// Controls rebuilt on every Initialize. The order they are added in is both the click
        /// order in Update and the paint order in Draw.
        /// </summary>
        private readonly List<Control> _controls;
        private readonly ButtonZoomable _buttonToPay;
        private readonly ButtonZoomable _buttonToBack;
        private readonly ButtonZoomable _buttonShowDetails;
        private readonly ExtendedCheckBox _checkBoxAgreement;
        private readonly ExtendedCheckBox _checkBox;
        private ButtonZoomable _buttonDiia;
        private InputField _currentInputField;
        /// <summary>
        /// The three logo parts of the item, loaded as textures named Image+"1", Image+"2" and
        /// Image+"3".
        /// </summary>
        private Texture2D _textureItem1, _textureItem2, _textureItem3;
        private PanelRecipientInfo _panelRecipientInfo;

        private QrPanel _qrPanel;
        private ChoicePayPanel _choicePay;

        /// <summary>
        /// Cache of successful recipient searches, keyed by item id and the joined idents up to the
        /// searched field. Pay removes the oldest entry once it holds more than 100.
        /// </summary>
        private readonly List<FindRecipientInfoResponce> _recipientInfo;
        /// <summary>
        /// Result of the latest recipient search. Pay uses its DisableSearchFields to decide
        /// whether a field triggers a new search.
        /// </summary>
        private FindRecipientInfoResponce _currentRecipient;
        /// <summary>
        /// Recipient whose RecipientInfoId is sent with CheckContract.SendData. 0 is sent when this
        /// is null.
        /// </summary>
        private FindRecipientInfoResponce _lastRecipient;
        /// <summary>
        /// Snapshots pushed by ClearCurrentRecipient as {item id, idents, details, requisite index}
        /// and popped by ToPreviousPayment, which gives the Back button its "previous payment"
        /// path.
        /// </summary>
        private readonly Stack<object[]> _previousDetails;
        /// <summary>
        /// One panel per extended sub-field, in the same order as ExtendedFields. CheckNumber and
        /// FillRequisite index this list and ExtendedFields in parallel.
        /// </summary>
        private List<Control> _extendedControls;
        /// <summary>
        /// Copy of the current payment's idents, accounts and item id, taken by RunCheckContract
        /// for PersonalCabinetMobile items. Initialize makes it the current payment again when the
        /// screen is reopened without SkipAndVariantsAccount.
        /// </summary>
        private Entities.Payment _package6Payment;
        /// <summary>
        /// Worker started by Window_TextInput that presses Pay after a one-second delay. Update
        /// ignores the screen controls while it is alive.
        /// </summary>
        private Thread _typingThread;

        /// <summary>
        /// Index shared by Item.InputFields, Commons.Details and AdditionalIdents. It is signed so
        /// that the Back loop can step to -1 before it is clamped to 0.
        /// </summary>
        internal sbyte CurrentRequisite { get; set; }
        /// <summary>
        /// Skip list of requisite indices and per-requisite candidate accounts from the last
        /// successful recipient search. Next, Back and RunCheckContract step over skipped indices,
        /// and KeyBoard_OnClick offers the accounts as suggestions.
        /// </summary>
        internal SkipAndAccountsVariants SkipAndVariantsAccount { get; set; }
        internal static EnterData Instance { get; }

        /// <summary>
        /// Logs a failed construction as fatal and rethrows, so the failure reaches the first code
        /// that touches EnterData.
        /// </summary>
        static EnterData()
        {
            try
            {
                Instance = new EnterData();
            }
            catch (Exception ex)
            {
                Logs.AppError.Fatal(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Builds only the controls that live across visits: Back, Pay, the show-details button and
        /// both checkboxes. Per-field controls are made in Initialize and CreateKeyboard.
        /// </summary>
        private EnterData() : base(InterfacePage.EnterData)
        {
            _controls = new List<Control>();

            var arrow = SharedElements.Arrow;
            // The back arrow sits at the left of its button, rotated 270 degrees. The pay arrow
            // below sits at x 258 on the right side, rotated 90 degrees.
            arrow.SetPosition(30, 30);
            arrow.Angle = 270f;
            arrow.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.Cancel);

            var arrow2 = SharedElements.Arrow;
            arrow2.SetPosition(258, 30);
            arrow2.Angle = 90f;
            arrow2.Color = Theme.Instance.GetUsualButtonText();

            _buttonToBack = new ButtonZoomable(30, 860, 320, 90, ButtonZoomableRadius.R20)
            {
                HoldTimeBeforeNext = true,
                Unit = nameof(EnterData),
                Name = "Back",
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Cancel),
                PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Cancel),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Cancel),
                PressedTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Cancel),
                Font = Fonts.OpenSansBold18
            };
            _buttonToBack.SetText("~НАЗАД");
            _buttonToBack.Controls.Add(arrow);
            // Back and Pay both call ButtonClick, which switches on Name. The names "Back", "Pay",
            // "ShowDetails" and "Diia" must stay in step with the cases there.
            _buttonToBack.OnClickSync += ButtonClick;

            _buttonToPay = new ButtonZoomable(930, 860, 320, 90, ButtonZoomableRadius.R20)
            {
                HoldTimeBeforeNext = true,
                Unit = nameof(EnterData),
                Name = "Pay",
                UsualBackColor = Theme.Instance.GetUsualButtonBg(),
                PressedBackColor = Theme.Instance.GetUsualButtonBg(),
                UsualTextColor = Theme.Instance.GetUsualButtonText(),
                PressedTextColor = Theme.Instance.GetUsualButtonText(),
                Font = Fonts.OpenSansBold18
            };
            _buttonToPay.Controls.Add(arrow2);
            _buttonToPay.OnClickSync += ButtonClick;

            #region cheak

            var imgEye = new Image(23, 32, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconEye"));

            // Drawn and polled only when the mask has '?' slots and the display has a hidden-value
            // Mask. It sits to the right of the numeric display.
            _buttonShowDetails = new ButtonZoomable(648, 220, 100, 100, ButtonZoomableRadius.R20)
            {
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Show),
                PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Show),
                Unit = nameof(EnterData),
                Name = "ShowDetails",
            };
            _buttonShowDetails.Controls.Add(imgEye);
            // ButtonClick's ShowDetails case sleeps ten seconds while the value is shown, and this
            // button is wired with OnClickAsync instead of OnClickSync.
            _buttonShowDetails.OnClickAsync += ButtonClick;

            #endregion

            #region chek personal cabine

            // The "add to personal cabinet" option. Its Checked value is passed to
            // Commons.SetIdent, and it is shown only for phone fields with a number pad outside a
            // personal session.
            _checkBox = new ExtendedCheckBox(10, 30, false);
            _checkBox.TextColor = Theme.Instance.GetLabelColor(LabelPurpose.Details);
            _checkBox.SetText("~Додати реквізити платежу до особистого кабінету");

            #endregion

            #region checkAgreement

            // When unchecked, CheckNumber turns Pay off; every change re-runs CheckNumber.
            // Initialize re-checks it on every visit.
            _checkBoxAgreement = new ExtendedCheckBox(30, 710, true);
            _checkBoxAgreement.Font = Fonts.OpenSans10;
            _checkBoxAgreement.TextColor = Theme.Instance.GetLabelColor(LabelPurpose.Details);
            _checkBoxAgreement.SetText("~Ознайомлений і безумовно погоджуюсь з умовами публічного договору\nпро надання платіжних послуг (Офертою), з отриманням квитанції на\nелектронну пошту або шляхом її фотографування з екрану. Надаю згоду\n(дозвіл) на прийняття платіжної інструкції і виконання платіжної\nоперації та обробку, передачу таємниці надавача платіжних послуг і\nособистих персональних даних");
            _checkBoxAgreement.OnCheckChanged += (_) => CheckNumber();

            #endregion
            // Both collections are created once and survive every Initialize; only
            // ClearAllRecipient empties them.
            _recipientInfo = new List<FindRecipientInfoResponce>(3);
            _previousDetails = new Stack<object[]>(3);
        }

        /// <summary>
        /// Returns false when the screen cannot be built, that is, when the requisite index is out
        /// of range or FillRequisite fails. In those cases the code has already moved to Menu,
        /// except for the second out-of-range check.
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            // These per-visit values must be cleared here because the instance is reused; a
            // leftover list panel or recipient panel would otherwise capture clicks on the next
            // field.
            _switchOnNfcReader = null;
            _listPanel = null;
            _typingThread = null;
            _panelRecipientInfo = null;
            _autoNext = false;
            _checkBoxAgreement.Checked = true;

            CalcExactlyAmount.Reset();
            // Restores the package6 snapshot while keeping the PayerIdent and ConfirmCode of the
            // payment it replaces. It also reloads Item from the snapshot's ItemId and drops the
            // snapshot, so the restore happens only once.
            if (_package6Payment != null && SkipAndVariantsAccount == null)
            {
                var startIdent = PaymentProvider.CurrentPayment.PayerIdent;
                var phone = PaymentProvider.CurrentPayment.ConfirmCode;
                PaymentProvider.CurrentPayment = _package6Payment;
                PaymentProvider.CurrentPayment.PayerIdent = startIdent;
                PaymentProvider.CurrentPayment.ConfirmCode = phone;
                PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(PaymentProvider.CurrentPayment.ItemId);
                _package6Payment = null;
            }

            _checkBox.Checked = true;
            _buttonToBack.Enabled = true;
            _buttonShowDetails.Enabled = true;

            try
            {
                // If any of the three textures fails to load, the screen falls back to the NoLogo
                // region. Parts loaded before the failure stay in the fields, but Draw does not
                // use them.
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

            _controls.Clear();

            // An empty Cheque means the payment has not been checked yet. Only then are the
            // commissions recalculated and the old instruction and fee panels disposed.
            if (string.IsNullOrEmpty(PaymentProvider.CurrentPayment.Cheque))
            {
                Entities.CommissionsLogic.Instance.SetActualCommissions(PaymentLogic.GetPaymentType(), null, null, Commons.IsEmoneyFundsType, PaymentProvider.CurrentPayment.ItemId);
                ClearPanels();
                SharedElements.ResetFeeText();
            }

            // With no idents stored yet, entry always starts at the first field. Otherwise an
            // index past the item's field count sends the user to Menu.
            if (PaymentProvider.CurrentPayment.AdditionalIdents.Count == 0)
                CurrentRequisite = 0;
            else if (PaymentProvider.Item.InputFields.Count() <= CurrentRequisite)
            {
                InterfaceSettings.SetCurentPage(InterfacePage.Menu, null);
                Logs.AppError.Warning("Щось пішло не так з номером (індексом) реквізиту " + Environment.StackTrace);
                return false;
            }

            _mask = PaymentProvider.Item.InputFields.ElementAt(CurrentRequisite).Mask;

            // Adds one Details slot when a field is first reached, pre-filled as the mask with '?'
            // turned into '*'. For example, "(???)***" becomes "(***)***". Because only one
            // element is added, Details.Count must already equal CurrentRequisite.
            if (Commons.Details.Count < CurrentRequisite + 1)
                Commons.Details.Add(string.IsNullOrEmpty(_mask) ? string.Empty : _mask.Replace('?', '*'));

            PaymentProvider.CurrentPayment.Status = PaymentStatus.NotPayment;
            SharedElements.UpdateLabelProviderDescription();

            if (PaymentProvider.Item.InputFields.Count() <= CurrentRequisite)
            {
                CurrentRequisite = 0;
                return false;
            }

            _currentInputField = PaymentProvider.Item.InputFields.ElementAt(CurrentRequisite);

            // CreateKeyboard must come first: it sets _bigInputDevice and may add _checkBox to
            // _controls. CreateInstruction and CreatePermanentPanelFee use both for layout.
            CreateKeyboard();
            if (_currentInputField.ExtendedFields == null)
            {
                // The Monobank offer panel appears only with an NFC reader, for items listed in
                // Commons.Monobank, on a Card field.
                if (Equipment.Instance.NfcReader != null && Commons.Monobank.Contains(PaymentProvider.Item.Id) && _currentInputField.FieldType == DetailType.Card)
                    CreateMonobankOffer();
                // The instruction panel must exist before the fee panel, which places itself below
                // the instruction's bottom edge.
                CreateInstruction();
                CreatePermanentPanelFee();
            }

            _choicePay = null;
            // FillRequisite restores the value entered earlier for this field. False means it
            // failed and has already switched to Menu.
            if (FillRequisite() == false) return false;

            // The Diia button is added when the item supports Diia and no Diia session id is held
            // yet.
            if (PaymentProvider.Item.Diia > 0 && BillingProtocol.DiiaId == 0)
            {
                _buttonDiia = SharedElements.GetButtonForDiia(ButtonClick);
                _controls.Add(_buttonDiia);
            }

            //Устанавливаем размер и местонахождение кнопок для оплаты в зависимости от раскладки
            if (PaymentProvider.Item.InputFields.Count() > CurrentRequisite + 1)
            {
                // When more fields follow, Pay only advances, so its label reads "next" instead of
                // "to payment".
                _buttonToPay.SetText("~ДАЛІ");
                _buttonToPay.SetSecondaryText("~До наступного реквізиту");
            }
            else
            {
                // On the last field the agreement checkbox is added: at (30,710) in the numeric
                // layout, or next to Back at y 860 with a full keyboard. In the latter case it is
                // left out when the Diia button is present, and CheckNumber still reads the
                // Checked value set earlier.
                if (!_bigInputDevice)
                {
                    _checkBoxAgreement.SetPosition(30, 710);
                    _checkBoxAgreement.Font = Fonts.OpenSans12;
                    _controls.Add(_checkBoxAgreement);
                }
                else if (!_controls.Contains(_buttonDiia))
                {
                    _checkBoxAgreement.SetPosition(_buttonToBack.Rect.Right + 30, 860);
                    _checkBoxAgreement.Font = Fonts.OpenSans10;
                    _controls.Add(_checkBoxAgreement);
                }

                // An item can override the pay label with a Buttons entry of type "pay". Its names
                // are registered under the language key "~~ItemButtons_<id>_pay". Without one, the
                // label depends on whether a basket is open.
                if (PaymentProvider.Item.Buttons == null || PaymentProvider.Item.Buttons.FirstOrDefault(x => x.Type == "pay") == null)
                {
                    if (PaymentLogicBasket.IsOpenedBasket)
                    {
                        _buttonToPay.SetText("~ДАЛІ");
                        _buttonToPay.SetSecondaryText("~Перевірити реквізити");
                    }
                    else
                    {
                        _buttonToPay.SetText("~ДО СПЛАТИ");
                        _buttonToPay.SetSecondaryText("~До внесення грошей");
                    }
                }
                else
                {
                    var buttonOverride = PaymentProvider.Item.Buttons.FirstOrDefault(x => x.Type == "pay");
                    string key = "~~ItemButtons_" + PaymentProvider.Item.Id + "_pay";
                    Commons.TryAddToLang(key, buttonOverride.ButtonNames);
                    _buttonToPay.SetText(key);
                    _buttonToPay.SetSecondaryText("");
                }
            }

            //Устанавливаем дополнительный текст и функцию для кнопки "назад" в зависимости от индекса и нахождения в корзине
            if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count == 0 && !string.IsNullOrEmpty(PaymentProvider.CurrentPayment.Cheque))
                _buttonToBack.SetSecondaryText("~До кошика платежів");
            else
            {
                // A "§" in the previous ident marks a field filled as a placeholder from the
                // personal-cabinet menu, so going back from here leads to the operator list.
                if (CurrentRequisite != 0 && PaymentProvider.CurrentPayment.AdditionalIdents[CurrentRequisite - 1] != "§")
                {
                    if (SkipAndVariantsAccount != null && SkipAndVariantsAccount.Skip != null && SkipAndVariantsAccount.Skip.Length > 0)
                    {
                        // exist becomes true when some index below CurrentRequisite-1, among the
                        // first Skip.Length indices, is not skipped. If none is and an earlier
                        // payment is stacked, Back leads to that payment.
                        bool exist = false;
                        for (byte i = 0; i < SkipAndVariantsAccount.Skip.Length && i < CurrentRequisite - 1; i++)
                        {
                            if (!SkipAndVariantsAccount.Skip.Contains(i))
                            {
                                exist = true;
                                break;
                            }
                        }
                        if (!exist && _previousDetails.Count > 0)
                            _buttonToBack.SetSecondaryText("~До попередн. платежу");
                        else
                        {
                            // Walks down past skipped indices. For example, with CurrentRequisite
                            // 3 and Skip {0,1,2}, current ends at -1, so the label reads "to the
                            // operator list".
                            var current = CurrentRequisite;

                            while (--current >= 0)
                            {
                                if (SkipAndVariantsAccount != null && SkipAndVariantsAccount.Skip != null && SkipAndVariantsAccount.Skip.Length > 0 && SkipAndVariantsAccount.Skip.Contains(current))
                                    continue;
                                else
                                    break;
                            }

                            _buttonToBack.SetSecondaryText(current >= 0 ? ("~До попередн. реквізиту") : "~До списку операторів");
                        }
                    }
                    else
                        _buttonToBack.SetSecondaryText("~До попередн. реквізиту");
                }
                else
                    _buttonToBack.SetSecondaryText("~До списку операторів");
            }

            // The keyboard is added before the buttons and shared labels, so it is clicked and
            // drawn before them.
            if (_keyboard != null)
                _controls.Add(_keyboard);

            _controls.AddRange(new Control[]{ _buttonToBack,
                _buttonToPay,
                SharedElements.LabelSelectedProviderTitle,
                SharedElements.LabelSelectedProviderDescription });

            // Sets the initial enabled state of Pay from the restored value and the agreement
            // checkbox.
            CheckNumber();

            var threadName = Thread.CurrentThread.Name;
            // Stops ExecuteDepositionTask on a pool thread and logs failures only as warnings. The
            // thread name gets the suffix "/t_98" so its log lines can be told apart.
            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(threadName + "/t_98");
                    ExecuteDepositionTask.Instance.Stop();
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            });

            if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count > 0)
                Commons.CurentTime = 41;

            // The Monobank NFC overlay is hidden on any field that is not a Card field.
            if (_currentInputField.FieldType != DetailType.Card)
                MonobankNfc.Instance.Visibled = false;

            return true;
        }

        /// <summary>
        /// Closes the QR and payment-choice overlays and unsubscribes the NFC handlers. The reader
        /// is disposed unless the next page is EnterData again from a Card or InternalCard field,
        /// which keeps it running between card requisites.
        /// </summary>
        internal override void Remove(InterfacePage nextPage)
        {
            _qrPanel?.Close();
            _choicePay?.Close();

            if (Equipment.Instance.NfcReader != null)
            {
                Equipment.Instance.NfcReader.OnBeginRead -= NfcReader_OnBeginRead;
                Equipment.Instance.NfcReader.OnCardReceived -= NfcReader_OnCardReceived;
                if (nextPage != InterfacePage.EnterData || (_currentInputField.FieldType != DetailType.Card && _currentInputField.FieldType != DetailType.InternalCard))
                    Equipment.Instance.NfcReader.Dispose();
            }
            XNA.Controls.Control.FocusedTextEditor = null;
        }

        internal override void Update(GameTime gameTime)
        {
            // Only the topmost overlay gets clicks, in this priority: Monobank, QR, payment
            // choice, recipient panel. The recipient panel blocks the screen for as long as the
            // field is non-null.
            if (MonobankNfc.Instance.Visibled)
            {
                MonobankNfc.Instance.ClickInControl();
            }
            else if (_qrPanel != null && _qrPanel.Visibled)
            {
                _qrPanel.ClickInControl();
            }
            else if (_choicePay != null && _choicePay.Visibled)
            {
                _choicePay.ClickInControl();
            }
            else if (_panelRecipientInfo != null)
            {
                _panelRecipientInfo.ClickInControl();
            }
            else
            {
                // No input is taken while a delayed auto-pay is pending, so nothing can change the
                // value before ButtonClick reads it.
                if (_autoNext || (_typingThread != null && _typingThread.IsAlive))
                    return;

                for (int i = 0; i < _controls.Count; i++)
                    _controls[i].ClickInControl();

                // A single field has one display. In extended mode each sub-field panel handles
                // its own display.
                if (_currentInputField.ExtendedFields == null)
                    _display.ClickInControl();
                else
                {
                    for (byte i = 0; i < _extendedControls.Count; i++)
                        _extendedControls[i].ClickInControl();
                }

                _listPanel?.ClickInControl();

                try
                {
                    // Same condition as the Draw check, so the button is clickable only when it is
                    // visible. Any exception in the check is swallowed, and the button is then not
                    // polled that frame.
                    if (CurrentRequisite < PaymentProvider.Item.InputFields.Count() && _mask.Contains('?') && !string.IsNullOrEmpty(_display.Mask))
                        _buttonShowDetails.ClickInControl();
                }
                catch (Exception) { }

                // Only with the virtual validator, the V key fills in a test account.
                var cr = Keyboard.GetState();
                if (Equipment.Instance.Validator is VirtualValidator && cr.IsKeyDown(Keys.V))
                    _display.Text = "UA000000000000000000000000000";
            }
        }

        /// <summary>
        /// Paints in layers: header, logo, screen controls, suggestion list, display, show-details
        /// button, then the overlays, with the Monobank overlay last so it is on top.
        /// </summary>
        internal override void Draw(GameTime gameTime)
        {
            PanelsHelper.Title.Draw(GraphicInstance.SpriteBatch);
            PanelsHelper.Navigation.Draw(GraphicInstance.SpriteBatch);

            // The logo background and the three item parts go into the SharedElements logo
            // rectangles. Without them, only the NoLogo region is drawn at the first rectangle's
            // corner.
            if (_isImg)
            {
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas,
                    SharedElements.LogoBackGroundDest,
                    SharedElements.LogoBackGroundSource,
                    Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem1, SharedElements.RectDestLogo[0], Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem2, SharedElements.RectDestLogo[1], Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem3, SharedElements.RectDestLogo[2], Color.White);
            }
            else
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, new Vector2(SharedElements.RectDestLogo[0].X, SharedElements.RectDestLogo[0].Y), _noLogo, Color.White);

            for (int i = 0; i < _controls.Count; i++)
                _controls[i].Draw(GraphicInstance.SpriteBatch);
            _listPanel?.Draw(GraphicInstance.SpriteBatch);

            if (_currentInputField.ExtendedFields == null)
                _display.Draw(GraphicInstance.SpriteBatch);
            else
            {
                for (byte i = 0; i < _extendedControls.Count; i++)
                    _extendedControls[i].Draw();
            }

            try
            {
                if (!string.IsNullOrEmpty(_mask) && CurrentRequisite < PaymentProvider.Item.InputFields.Count() && _mask.Contains('?') && !string.IsNullOrEmpty(_display.Mask))
                    _buttonShowDetails.Draw(GraphicInstance.SpriteBatch);
            }
            catch (Exception) { }

            _choicePay?.Draw(GraphicInstance.SpriteBatch);
            _panelRecipientInfo?.Draw();
            _qrPanel?.Draw(GraphicInstance.SpriteBatch);

            // Starts the NFC subscription from the draw loop, only once per set-up, after the
            // screen's first frame has been drawn.
            if (_switchOnNfcReader != null)
            {
                _switchOnNfcReader();
                _switchOnNfcReader = null;
            }
            MonobankNfc.Instance.Draw(GraphicInstance.SpriteBatch);
        }

        internal void ShowMonobankOffer()
        {
            // Shows the offer overlay only when the item is in the Monobank list and an NFC reader
            // exists; otherwise it hides it.
            MonobankNfc.Instance.Visibled = Commons.Monobank.Contains(PaymentProvider.Item.Id) && Equipment.Instance.NfcReader != null;
        }

        /// <summary>
        /// Saves the current payment so that Back can return to it after another payment is
        /// started. New lists are copied because ToPreviousPayment later installs them as the live
        /// lists.
        /// </summary>
        internal void ClearCurrentRecipient()
        {
            List<string> idents = new List<string>(PaymentProvider.CurrentPayment.AdditionalIdents.Count);
            List<string> details = new List<string>(PaymentProvider.CurrentPayment.AdditionalIdents.Count);

            idents.AddRange(PaymentProvider.CurrentPayment.AdditionalIdents);
            details.AddRange(Commons.Details);

            // The recipient is moved to _lastRecipient, so the next CheckContract still sends its
            // RecipientInfoId.
            _lastRecipient = _currentRecipient;
            _currentRecipient = null;

            // ToPreviousPayment unboxes values[0] as UInt16 and values[3] as sbyte, so the boxed
            // types pushed here must match exactly or the casts throw.
            _previousDetails.Push(new object[] { PaymentProvider.Item.Id, idents, details, CurrentRequisite });
        }

        /// <summary>
        /// Forgets all recipient state: the cache, the stacked payments and the skip and account
        /// variants.
        /// </summary>
        internal void ClearAllRecipient()
        {
            _recipientInfo.Clear();
            _previousDetails.Clear();
            _currentRecipient = _lastRecipient = null;

            SkipAndVariantsAccount = null;
        }

        #region private functions

        #region keyboard logic

        /// <summary>
        /// Handles a pick from the suggestion list built by FillListBox. A string Tag means the
        /// label shows a partly starred value and the Tag holds the full account.
        /// </summary>
        private void ListBox_OnCnahgeSelectedItem(object item, int arg2)
        {
            _listPanel.Visibled = false;
            var label = item as Label;

            string tagString;
            if (label.Tag != null && label.Tag is string)
            {
                tagString = label.Tag as string;
                // For a hidden-value mask, the display keeps the covered text as its Mask while
                // the real value goes into Text.
                _display.Mask = Commons.CoverByMask(label.GetTextValue(), _mask);
            }
            else
                tagString = label.GetTextValue();

            if (string.IsNullOrEmpty(_mask))
                _display.Text = tagString;
            else
                _display.Text = Commons.CoverByMask(tagString, _mask);

            // The chosen value is written to Details so that Pay and Back read the same value the
            // display shows.
            Commons.Details[CurrentRequisite] = _display.Text;
            CheckNumber();
        }

        /// <summary>
        /// Rebuilds Details and appends idents from saved personal-cabinet requisites. While on
        /// Menu, fields with Order -1 get an empty detail and a "§" ident and do not use up a
        /// requisite. For example, fields [order -1, B, C] with ["x","y"] give idents ["§","x","y"]
        /// and CurrentRequisite 1.
        /// </summary>
        internal void SetPersonalPayment(string[] requisites)
        {
            CurrentRequisite = 0;
            Commons.Details.Clear();
            try
            {
                // i walks the item's fields and j walks the supplied values. The loop stops when
                // either runs out, so extra values are ignored.
                for (byte i = 0, j = 0; i < PaymentProvider.Item.InputFields.Count() && j < requisites.Length; i++)
                {
                    var field = PaymentProvider.Item.InputFields.ElementAt(i);
                    if (InterfaceSettings.CurentPage == InterfacePage.Menu && field.Order == -1)
                    {
                        Commons.Details.Add(string.Empty);
                        PaymentProvider.CurrentPayment.AdditionalIdents.Add("§");
                        CurrentRequisite++;
                    }
                    else
                    {
                        PaymentProvider.CurrentPayment.AdditionalIdents.Add(requisites[j]);
                        Commons.Details.Add(!string.IsNullOrEmpty(field.Mask) ? Commons.CoverByMask(requisites[j], field.Mask) : requisites[j]);
                        j++;
                    }
                }
            }
            catch (IndexOutOfRangeException ex)
            {
                Logs.AppError.Warning(ex.ToString());
                Commons.Details.Clear();
                return;
            }
            catch (Exception ex)
            {
                NetworkCommons.SendBug(ex);
                Commons.Details.Clear();
                return;
            }

            _fromPersonalCabinet = true;
            // Coming from the basket marks the payment as an edit, which makes Next skip the
            // duplicate-in-basket check.
            if (InterfaceSettings.CurentPage == InterfacePage.Basket)
                Commons.ForEditRequisites = true;
        }

        /// <summary>
        /// Prefills from a recipient search's Accounts, where each entry lists the candidate values
        /// for one field. Only an entry holding exactly one non-empty value is filled in; fields
        /// with several candidates stay empty and get suggestions instead.
        /// </summary>
        internal void SetPersonalPayment(string[][] requisites)
        {
            if (requisites == null || requisites.Length == 0) return;
            var detailsForPersonalCabinet = PaymentProvider.Item.InputFields;
            var list = detailsForPersonalCabinet as InputField[] ?? detailsForPersonalCabinet.ToArray();
            // Pads Details with blank mask placeholders up to the number of account entries. The
            // list index assumes that number does not exceed the item's field count, which the
            // caller ensures by matching the lengths.
            for (int i = Commons.Details.Count; i < requisites.Length; i++)
            {
                var mask = list.ElementAt(i).Mask;
                Commons.Details.Add(string.IsNullOrEmpty(mask) ? string.Empty : mask.Replace('?', '*'));
            }

            for (byte i = 0; i < list.Count(); i++)
            {
                // An ident slot is appended for every field not yet present. For example, with
                // idents ["123"] and accounts [["123"],["a","b"]], index 0 is overwritten with
                // "123" and index 1 gets an empty ident.
                if (PaymentProvider.CurrentPayment.AdditionalIdents.Count <= i && (requisites[i].Length != 1 || string.IsNullOrEmpty(requisites[i][0])))
                {
                    PaymentProvider.CurrentPayment.AdditionalIdents.Add("");
                    continue;
                }
                else if (PaymentProvider.CurrentPayment.AdditionalIdents.Count <= i)
                    PaymentProvider.CurrentPayment.AdditionalIdents.Add(string.Empty);

                var field = list.ElementAt(i);
                if (requisites[i].Length == 1 && !string.IsNullOrEmpty(requisites[i][0]))
                {
                    if (!string.IsNullOrEmpty(field.Mask))
                    {
                        PaymentProvider.CurrentPayment.AdditionalIdents[i] = requisites[i][0];
                        Commons.Details[i] = Commons.CoverByMask(requisites[i][0], field.Mask);
                    }
                    else
                    {
                        PaymentProvider.CurrentPayment.AdditionalIdents[i] = requisites[i][0];
                        Commons.Details[i] = requisites[i][0];
                    }
                }
            }
        }

        /// <summary>
        /// Prefills from a card number. Each field before the first Card field gets an empty detail
        /// and ident, the Card field gets the number masked in Details and raw in idents, and later
        /// fields get nothing.
        /// </summary>
        internal void SetCardNumber(string cardNumber)
        {
            Commons.Details.Clear();
            foreach (var field in PaymentProvider.Item.InputFields)
            {
                if (field.FieldType == DetailType.Card)
                {
                    var mask = field.Mask;
                    Commons.Details.Add(!string.IsNullOrEmpty(mask) ? Commons.CoverByMask(cardNumber, mask) : cardNumber);
                    PaymentProvider.CurrentPayment.AdditionalIdents.Add(cardNumber);
                    break;
                }
                else
                {
                    Commons.Details.Add("");
                    PaymentProvider.CurrentPayment.AdditionalIdents.Add("");
                }
            }

            // A new Identification replaces any earlier one, so the payment is tied to this PAN
            // only.
            PaymentProvider.CurrentPayment.ClientIdentification = new Identification();
            PaymentProvider.CurrentPayment.ClientIdentification.AddPan(cardNumber);
        }

        private void KeyBoard_OnClick(string unit, string symbol)
        {
            // On a Card field whose value still equals the NFC-read card, keys are ignored.
            // ExtractDetail also writes the unmasked display text into Details here.
            if (_currentInputField.FieldType == DetailType.Card && PaymentProvider.CurrentPayment.ClientIdentification != null &&
                PaymentProvider.CurrentPayment.ClientIdentification.NFC != null && PaymentProvider.CurrentPayment.ClientIdentification.NFC.Card == ExtractDetail())
            {
                return;
            }

            if (_currentInputField.ExtendedFields == null)
            {
                switch (symbol)
                {
                    // Clearing a change-type field drops the personal-cabinet flag and hides the
                    // suggestion list.
                    case "reset":
                        ResetSymbols(null);
                        if (_currentInputField.FieldType == DetailType.Entering_if_change_is_not_sufficient)
                            _fromPersonalCabinet = false;
                        if (_listPanel != null)
                            _listPanel.Visibled = false;
                        break;
                    // Without a mask this is an ordinary backspace. With a mask, a hidden value is
                    // wiped as a whole; otherwise the last filled slot is turned back into '*'.
                    case "del":
                        try
                        {
                            if (string.IsNullOrEmpty(_mask))
                            {
                                if (_display.Text.Length > 0)
                                    _display.Backspace();
                                else if (_listPanel != null)
                                    _listPanel.Visibled = false;

                                Commons.Details[CurrentRequisite] = _display.Text;
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(_display.Mask))
                                {
                                    _display.Text = _mask.Replace('?', '*');
                                    _display.Mask = null;
                                    Commons.Details[CurrentRequisite] = _display.Text;
                                }
                                else
                                {
                                    // An already empty masked value is left as it is, so delete
                                    // does nothing.
                                    if (_display.Text == _mask.Replace('?', '*'))
                                        return;

                                    // In a personal session, hidden ('?') values cannot be edited
                                    // piece by piece; delete wipes the whole field.
                                    if (PersonalPaymentLogic.IsOpenedSession && _mask.Contains('?'))
                                    {
                                        _display.Text = _mask.Replace('?', '*');
                                        Commons.Details[CurrentRequisite] = _display.Text;
                                        return;
                                    }

                                    // Scans right to left, passing empty slots and literal
                                    // characters, and clears the first filled slot. For example,
                                    // with mask "(***)" and Details "(12*)", ')' and '*' are
                                    // passed and '2' becomes '*', giving "(1**)".
                                    for (var i = _mask.Length - 1; i >= 0; i--)
                                    {
                                        if (Commons.Details[CurrentRequisite][i] == '*')
                                            continue;
                                        else if (_mask[i] == '*' || _mask[i] == '?')
                                        {
                                            Commons.Details[CurrentRequisite] = Commons.Details[CurrentRequisite].Remove(i, 1).Insert(i, "*");
                                            _display.Text = _display.Text.Remove(i, 1).Insert(i, "*");
                                            break;
                                        }
                                    }

                                    // Details is compared with the raw mask, which matches an
                                    // empty value only when the mask has no '?'. In that case the
                                    // stale suggestion list is hidden.
                                    if (Commons.Details[CurrentRequisite] == _mask && _listPanel != null)
                                        _listPanel.Visibled = false;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure while editing resets the field to its blank form instead
                            // of leaving Details and the display out of step.
                            _display.Text = !string.IsNullOrEmpty(_mask) ? _mask.Replace('?', '*') : string.Empty;
                            Commons.Details[CurrentRequisite] = _display.Text;
                            Logs.AppError.Debug(ex.Message + " -> " + ex.StackTrace);
                        }

                        // After deleting a manual-style full-keyboard field down to empty, caps
                        // lock is switched on again, so the next letter starts in capitals.
                        if (string.IsNullOrEmpty(_display.Text) && _bigInputDevice
                            && (PaymentProvider.Item.InputFields.ElementAt(CurrentRequisite)).TypingStyle == TypingStyles.Manual)
                        {
                            if (_keyboard is KeyboardBig)
                                (_keyboard as KeyboardBig).CapsLock = KeyboardCapsLock.Caps;
                            else
                                (_keyboard as KeyboardFull).CapsLock = KeyboardCapsLock.Caps;
                        }

                        if (_currentInputField.FieldType == DetailType.Entering_if_change_is_not_sufficient)
                            _fromPersonalCabinet = false;
                        break;
                    default:
                        // Unmasked text goes in at the cursor; masked text fills the next '*' slot
                        // through AddSymbol.
                        if (string.IsNullOrEmpty(_mask))
                            _display.InsertText(symbol);
                        else
                            AddSymbol(symbol);

                        if (_currentInputField.FieldType == DetailType.Entering_if_change_is_not_sufficient)
                            _fromPersonalCabinet = false;
                        break;
                }

                // Offers suggestions when the recipient search returned more than one candidate
                // for this field. Unmasked, any typed text triggers them. Masked, they appear once
                // the first empty slot lies past the mask's first input slot: with mask "***",
                // typing "1" gives "1**", and IndexOf('*') = 1 > 0.
                if (SkipAndVariantsAccount != null
                    && SkipAndVariantsAccount.Accounts != null
                    && SkipAndVariantsAccount.Accounts.Length > CurrentRequisite
                    && SkipAndVariantsAccount.Accounts[CurrentRequisite].Length > 1)
                {
                    if (string.IsNullOrEmpty(_mask))
                    {
                        if (_display.Text.Length > 0) FillListBox();
                    }
                    else
                    {
                        int numberIdex = _mask.IndexOf('?');
                        int symbolIdex = _mask.IndexOf('*');

                        // 1000 stands in for "no such slot", so the smaller index picks whichever
                        // slot kind actually exists.
                        if (symbolIdex < 0) symbolIdex = 1000;
                        if (numberIdex < 0) numberIdex = 1000;

                        int index = symbolIdex < numberIdex ? symbolIdex : numberIdex;

                        if (index < Commons.Details[CurrentRequisite].IndexOf('*')) FillListBox();
                    }
                }
            }
            else
            {
                // Extended sub-fields edit only the active display. Their combined value reaches
                // Details in ButtonClick, and they get no suggestion list.
                switch (symbol)
                {
                    case "reset":
                        ResetSymbols(null);
                        break;
                    case "del":
                        try
                        {
                            if (string.IsNullOrEmpty(_mask))
                            {
                                if (_display.Text.Length > 0)
                                    _display.Backspace();
                            }
                            else
                            {
                                if (_display.Text == _mask.Replace('?', '*'))
                                    return;

                                if (PersonalPaymentLogic.IsOpenedSession && _mask.Contains('?'))
                                {
                                    _display.Text = _mask.Replace('?', '*');
                                    return;
                                }

                                for (var i = _mask.Length - 1; i >= 0; i--)
                                {
                                    // Same right-to-left slot clearing as in single-field mode,
                                    // but it reads the display text because Details holds the
                                    // combined value.
                                    if (_display.Text[i] == '*')
                                        continue;
                                    else if (_mask[i] == '*' || _mask[i] == '?')
                                    {
                                        _display.Text = _display.Text.Remove(i, 1).Insert(i, "*");
                                        break;
                                    }
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            if (!string.IsNullOrEmpty(_mask))
                                _display.Text = _mask.Replace('?', '*');
                            else
                                _display.Text = string.Empty;

                            Logs.AppError.Debug(ex.Message + " -> " + ex.StackTrace);
                        }

                        if (string.IsNullOrEmpty(_display.Text) && _bigInputDevice
                            && (PaymentProvider.Item.InputFields.ElementAt(CurrentRequisite)).TypingStyle == TypingStyles.Manual)
                        {
                            if (_keyboard is KeyboardBig)
                                (_keyboard as KeyboardBig).CapsLock = KeyboardCapsLock.Caps;
                            else
                                (_keyboard as KeyboardFull).CapsLock = KeyboardCapsLock.Caps;
                        }
                        break;
                    default:
                        if (string.IsNullOrEmpty(_mask))
                            _display.InsertText(symbol);
                        else
                            AddSymbol(symbol);
                        break;
                }
            }
        }

        private void DisplayClear(Control control)
        {
            // The display's reset button goes through the keyboard handler, so it has the same
            // side effects as the keyboard's reset key.
            KeyBoard_OnClick("display", "reset");
        }

        private void ResetSymbols(Control control)
        {
            // Dropping the hidden-value Mask stops the old hidden value from covering the cleared
            // field.
            _display.Mask = null;
            if (!string.IsNullOrEmpty(_mask))
                _display.Text = _mask.Replace('?', '*');
            else
                _display.Text = "";

            // Only single-field mode syncs Details here; in extended mode the slot holds the
            // combined value of all sub-fields.
            if (_currentInputField.ExtendedFields == null)
                Commons.Details[CurrentRequisite] = _display.Text;
        }
        #endregion

        /// <summary>
        /// Turns Pay off and sends the entered idents for checking. The check can instead be sent
        /// by WayPayVerification or left to the payment-choice panel.
        /// </summary>
        internal void RunCheckContract()
        {
            _buttonToPay.Enabled = false;
            Logs.Payments.Info("Проверяем реквизиты {0}", string.Join(";", PaymentProvider.CurrentPayment.AdditionalIdents));
            // For PersonalCabinetMobile items the idents are snapshotted and a screen-change
            // handler is registered, so a return to Menu discards the snapshot. AdditionalIdents
            // is assigned by reference, so later changes to that list show in the snapshot.
            if (PaymentProvider.Item.Types.Contains((short)PaymentType.PersonalCabinetMobile))
            {
                _package6Payment = new Entities.Payment();
                _package6Payment.AdditionalIdents = PaymentProvider.CurrentPayment.AdditionalIdents;
                _package6Payment.AdditionalAccounts = PaymentProvider.CurrentPayment.AdditionalAccounts;
                _package6Payment.ItemId = PaymentProvider.CurrentPayment.ItemId;
                InterfaceSettings.OnChangeScreen += InterfaceSettings_OnChangeScreen;
            }

            ErrorVerify.Instance.PreviousPage = InterfacePage.EnterData;

            // For items that ask for a payment method, true from WayPayVerification means the
            // check was already sent or will be sent from the choice panel.
            if (PaymentProvider.Item.AskPaymentMethod > 0)
            {
                if (WayPayVerification()) return;
            }

            // When the current index is a skipped one, it is moved down to the nearest earlier
            // index that is not skipped.
            if (SkipAndVariantsAccount != null && SkipAndVariantsAccount.Skip != null &&
                SkipAndVariantsAccount.Skip.Length > 0 && SkipAndVariantsAccount.Skip.Contains(CurrentRequisite))
            {
                while (SkipAndVariantsAccount != null && SkipAndVariantsAccount.Skip != null &&
                SkipAndVariantsAccount.Skip.Length > 0 && SkipAndVariantsAccount.Skip.Contains(CurrentRequisite))
                    CurrentRequisite--;
            }

            // The check carries the last recipient's info id, or 0 when no search has matched.
            if (_lastRecipient != null)
                new CheckContract().SendData(_lastRecipient.RecipientInfoId);
            else
                new CheckContract().SendData(0);
        }

        /// <returns>Если true то вызывается окно выбора способа оплаты, если false то отправляем запрос на чек</returns>
        private bool WayPayVerification()
        {
            // With a basket whose payment method is fixed, FundsType follows the basket ("cash",
            // otherwise "pos") and the check is sent at once. True is returned so the caller does
            // not send it a second time.
            if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().PayMethodAvailable != PayType.doesntmatter && PaymentLogicBasket.GetBasket().PayMethodAvailable != PayType.none)
            {
                Commons.FundsType = PaymentLogicBasket.GetBasket().PayMethodAvailable == PayType.cash ? "cash" : "pos";
                if (_lastRecipient != null) new CheckContract().SendData(_lastRecipient.RecipientInfoId);
                else new CheckContract().SendData(0);
                return true;
            }
            else
            {
                // Cash always counts as one method. POS counts when a POS terminal exists, the
                // item has Pos and Mcc set, and a POS merchant is configured for that MCC; eMoney
                // and MasterPass count from item flags. For example, POS plus MasterPass gives 3,
                // which opens the choice panel; cash alone gives 1 and returns false.
                bool posIsMerchant = false;
                bool eMoney = PaymentProvider.Item.EMoney > 0;
                bool masterPass = PaymentProvider.Item.MasterPass > 0;

                if (Equipment.Instance.PosTerminal != null && PaymentProvider.Item.Pos != 0 && PaymentProvider.Item.Mcc != 0
                    && ApplicationConfig.Instance.PosMerchants.FirstOrDefault(x => x.Mcc == PaymentProvider.Item.Mcc) != null)
                    posIsMerchant = true;

                byte paymentMethodsCount = 1;
                if (posIsMerchant) paymentMethodsCount++;
                if (eMoney) paymentMethodsCount++;
                if (masterPass) paymentMethodsCount++;

                if (paymentMethodsCount > 1)
                {
                    _choicePay = new ChoicePayPanel(posIsMerchant, eMoney, masterPass);
                    // An empty choice keeps the FundsType already set. Choosing "pos" also records
                    // the item's MCC for the POS route.
                    _choicePay.OnConfirm += (str) =>
                    {

                        if (!string.IsNullOrEmpty(str))
                        {
                            Commons.FundsType = str;
                            if (str == "pos")
                                Commons.MccForPayWayViaPos = PaymentProvider.Item.Mcc;
                        }
                        if (_lastRecipient != null)
                        {
                            new CheckContract().SendData(_lastRecipient.RecipientInfoId);
                        }
                        else
                        {
                            new CheckContract().SendData(0);
                        }
                    };
                    // Closing the panel without confirming turns Pay and Back on again, since
                    // RunCheckContract turned Pay off.
                    _choicePay.OnClosed += () =>
                    {
                        _buttonToPay.Enabled = _buttonToBack.Enabled = true;
                    };

                    // Returns true whether the panel is shown or the basket branch of
                    // AskPaymentMethodMode sends the check directly.
                    AskPaymentMethodMode();
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Registered by RunCheckContract. Leaving for Menu drops the package6 snapshot and the
        /// personal-cabinet flag.
        /// </summary>
        private void InterfaceSettings_OnChangeScreen(InterfacePage page, object parameter)
        {
            if (page == InterfacePage.Menu)
            {
                ClearPaymentType6();
                _fromPersonalCabinet = false;
            }

        }

        /// <summary>
        /// Unsubscribes only when a snapshot exists, matching the subscription made together with
        /// the snapshot.
        /// </summary>
        internal void ClearPaymentType6()
        {
            if (_package6Payment != null)
            {
                InterfaceSettings.OnChangeScreen -= InterfaceSettings_OnChangeScreen;
                _package6Payment = null;
            }
        }

        private void CreateMessageBox()
        {
            // Asks before adding a duplicate to the basket. Choosing the first button runs the
            // check anyway, and the box closes by itself after the 8000 timeout.
            MessageBox.Show(SharedElements.MessageBoxTitle,
          "~Платіж с ідентичними реквізитами\nвже доданий до кошика платежів.\n\nВи все одно хочете додати цей платіж?",
          MessageBoxButtons.YesNo, (index) =>
          {
              if (index == 0)
              {
                  RunCheckContract();
              }
          }, 8000);
        }

        private void CreatePermanentPanelFee()
        {
            string strValue;
            // Item 2931 always shows the "after the provider is found" text. The point setting
            // HideCommissionsOn602 or an item of type 15 defers the fee rules until the requisite
            // is checked.
            if (PaymentProvider.Item.Id == 2931)
                strValue = "~Правила комісії дивіться після\nвизначення провайдера";
            else if (ApplicationConfig.Instance.Point.HideCommissionsOn602 || PaymentProvider.Item.Types.Contains((short)15))
                strValue = "~Умови комісії дивіться після\nперевірки введеного реквізиту";
            else
            {
                var all = Entities.CommissionsLogic.Instance.ActualCommissions;
                // With no actual commissions, the text depends on whether the basket already holds
                // nominals. Otherwise the rules are built into the "~~feeRules" language key.
                if (all == null || all.Count() == 0)
                {
                    if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count > 0)
                        strValue = "~На будь - яку суму 10 %";
                    else
                        strValue = "~За дану послугу комісія не стягується";
                }
                else
                {
                    SharedElements.BuildFeeTextForPanel();
                    strValue = "~~feeRules";
                }
            }

            // With a full keyboard the fee panel sits at (650,210), to the right of the smaller
            // instruction panel.
            if (_bigInputDevice)
            {
                _panelPermanentFee = PanelsHelper.CreatePanel("~КОМІСІЯ", strValue
                    , PanelBackground.Dark, PanelIcon.Percent, Fonts.OpenSansBold16
                    , Fonts.OpenSansBold14, SMALL_PANEL_WIDTH, 120);
                _panelPermanentFee.SetPosition(650, 210);
            }
            else
            {
                int iconYFormPanel;
                // In the numeric layout the fee panel fills the space below the instruction, down
                // to the first control found from the Monobank offer, the phone checkbox and the
                // agreement checkbox, or down to y 810. For example, instruction bottom 520 and
                // offer at 695 give height 695-520-60 = 115 at y 550.
                if (_controls.Contains(_panelMonobankOffer))
                    iconYFormPanel = _panelMonobankOffer.Rect.Y;
                else if (_controls.Contains(_checkBox))
                    iconYFormPanel = _checkBox.Rect.Y;
                else
                    iconYFormPanel = _controls.Contains(_checkBoxAgreement) ? _checkBoxAgreement.Rect.Y : 810;

                _panelPermanentFee = PanelsHelper.CreatePanel("~КОМІСІЯ", strValue
                   , PanelBackground.Dark, PanelIcon.Percent, Fonts.OpenSansBold16
                   , Fonts.OpenSansBold14, BIG_PANEL_WIDTH, iconYFormPanel - _panelInstruction.Rect.Bottom - 60);
                _panelPermanentFee.SetPosition(30, _panelInstruction.Rect.Bottom + 30);
            }

            _panelPermanentFee.WithShadow = true;
            _controls.Add(_panelPermanentFee);
        }

        /// <summary>
        /// Compares only the time of day, strictly inside the bounds. A range that crosses
        /// midnight, where from is later than to, never returns true.
        /// </summary>
        private bool IsBetween(DateTime from, DateTime to)
        {
            if (DateTime.Now.TimeOfDay.Ticks > from.TimeOfDay.Ticks && DateTime.Now.TimeOfDay.Ticks < to.TimeOfDay.Ticks)
                return true;
            return false;
        }

        private void CreateInstruction()
        {
            // The instruction text comes from the language key "~~InputFieldsInstruction_<item
            // id>_<field order>". The panel is small with a full keyboard and tall in the numeric
            // layout.
            _panelInstruction = PanelsHelper.CreatePanel("~ІНСТРУКЦІЯ", "~~InputFieldsInstruction_" + PaymentProvider.Item.Id + "_" + _currentInputField.Order,
                PanelBackground.Default, PanelIcon.Default, Fonts.OpenSansBold16, Fonts.OpenSansBold14,
                _bigInputDevice ? SMALL_PANEL_WIDTH : BIG_PANEL_WIDTH, _bigInputDevice ? 120 : 300);
            _panelInstruction.WithShadow = true;
            _panelInstruction.SetPosition(30, _bigInputDevice ? 210 : 220);
            _controls.Add(_panelInstruction);
        }

        private void CreateMonobankOffer()
        {
            _panelMonobankOffer = PanelsHelper.CreatePanel("~ПРИКЛАДІТЬ КАРТКУ ЧИ\nТЕЛЕФОН З GOOGLE/APPLE PAY\nТА СПЛАЧУЙТЕ ДО 29999ГРН", string.Empty, PanelBackground.Dark, PanelIcon.Hrivna, Fonts.OpenSansBold14,
                Fonts.OpenSansBold14, BIG_PANEL_WIDTH, 120);
            _panelMonobankOffer.WithShadow = true;
            // Placed at y 695 when more fields follow; on the last field it goes 140 px above the
            // agreement checkbox's current position.
            _panelMonobankOffer.SetPosition(30, PaymentProvider.Item.InputFields.Count() > CurrentRequisite + 1 ? 695 : _checkBoxAgreement.Rect.Y - 140);
            _controls.Add(_panelMonobankOffer);
        }

        /// <summary>
        /// Создает клавиатуру в соотвествии с задаными настройками для строки ввода
        /// </summary>
        private void CreateKeyboard()
        {
            // Cleared first so that a field type with no keyboard case does not keep the previous
            // field's keyboard.
            _keyboard = null;

            if (_currentInputField.ExtendedFields != null) //В случае если у с строки ввода есть дополнительные поля для ввода
            {
                // In extended mode the NFC handlers are attached at once, not deferred to Draw as
                // in single-field mode.
                if ((_currentInputField.ExtendedFields.FirstOrDefault(x => x.FieldType == DetailType.Card) != null ||
                    _currentInputField.ExtendedFields.FirstOrDefault(x => x.FieldType == DetailType.InternalCard) != null)
                    && Equipment.Instance.NfcReader != null)
                {
                    Equipment.Instance.NfcReader.OnBeginRead += NfcReader_OnBeginRead;
                    Equipment.Instance.NfcReader.OnCardReceived += NfcReader_OnCardReceived;
                    Commons.StartNfcReader(_currentInputField.FieldType);
                }

                // Pay starts enabled only for optional fields; CheckNumber updates it as soon as
                // text changes.
                _buttonToPay.Enabled = !_currentInputField.IsRequired;

                // Sub-field panels are laid out two per row, 110 px high, with rows starting at y
                // 190.
                _extendedControls = new List<Control>();

                //Как будут выстраиваться в ряд штурочки с расщирениями для строки ввода:

                int marginX = 30; //X-отступ от верхней левой точки окна до верхней левой точки первого элемента в горизонтальном ряду, Доступен к изменению для тонкой настройки выравнивания
                int marginInner = 15; //внутренний горизонтальный отступ между элементами, Доступен к изменению для тонкой настройки выравнивания
                int panelHeight = 60; //Высота элементов, Доступен к изменению для тонкой настройки выравнивания

                Panel keyboardPanel = null; //панель на которой будут все разместены eкстра штирочки ввода

                // Focus is cleared so that only the first graphical display, set below, takes
                // keyboard focus.
                XNA.Controls.Control.FocusedTextEditor = null;

                for (byte i = 0; i < _currentInputField.ExtendedFields.Count; i++)
                {
                    InputField inputField = _currentInputField.ExtendedFields[i];

                    int maxLength;
                    // The mask length is the field width when a mask exists; a zero MaxLength then
                    // defaults to 55.
                    if (!string.IsNullOrEmpty(_currentInputField.ExtendedFields[i].Mask))
                        maxLength = _currentInputField.ExtendedFields[i].Mask.Length;
                    else
                        maxLength = _currentInputField.ExtendedFields[i].MaxLength;

                    if (_currentInputField.Dictionary == null)
                    {
                        int keyboardPanelX;
                        int keyboardPanelWeight;

                        if (maxLength == 0) maxLength = 55;

                        int keyboardPanelHeight = 110; // высота панели на которой будет 1 штурочка ввода и её название

                        Display display = null;
                        // An even index starts a row. When a partner follows, the row's free width
                        // W-90 is split in proportion to the two lengths: lengths 10 and 30 give
                        // the first panel a quarter of W-90. A partner with MaxLength below 1
                        // counts as 55.
                        if (i % 2 == 0) //элемент в роду которого будет 2 элемента
                        {
                            keyboardPanelX = marginX;
                            if (_currentInputField.ExtendedFields.Count > i + 1)
                            {
                                float secondFieldFakeMaxLength = _currentInputField.ExtendedFields[i + 1].MaxLength;
                                if (secondFieldFakeMaxLength < 1)
                                    secondFieldFakeMaxLength = 55;
                                keyboardPanelWeight = (int)((GraphicInstance.Window.Width - (marginX * 3)) * (maxLength / (maxLength + secondFieldFakeMaxLength)));
                            }
                            else
                                keyboardPanelWeight = GraphicInstance.Window.Width - (marginX * 2);
                        }
                        else // элемент 2-ой в роду
                        {
                            // The second panel of a row starts one margin after its partner and
                            // takes the rest of the window width.
                            keyboardPanelX = _extendedControls[i - 1].Rect.Right + marginX;
                            keyboardPanelWeight = GraphicInstance.Window.Width - keyboardPanelX - marginX;
                        }

                        // Integer division pairs indices into rows 120 px apart: i = 3 is row 1,
                        // at y 310.
                        int keyboardPanelY = (10 + keyboardPanelHeight) * (i / 2) + 190;

                        keyboardPanel = new Panel(keyboardPanelX, keyboardPanelY, keyboardPanelWeight, keyboardPanelHeight, PanelType.BackColor,
                            ButtonZoomableRadius.R15)
                        {
                            Color = Theme.Instance.BgColorBottomLayer
                        };

                        var label = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.Information), Fonts.OpenSans16);

                        // The label recentres itself from the measured text width every time its
                        // text is formatted, so translations of any length stay centred in the
                        // panel.
                        label.SetSpecialFormatter((arg) =>
                        {
                            var centeredText = ControlHelper.TextCentering(arg, Fonts.OpenSans16, out Vector2 size);
                            label.SetPosition(keyboardPanelX + ((keyboardPanelWeight - (int)size.X) / 2), keyboardPanelY + marginInner / 4);
                            return centeredText;
                        });

                        label.SetText("~~InputFieldsName_" + PaymentProvider.Item.Id + "_" + _currentInputField.Order + "_ExtendedFields_" + inputField.Order);

                        switch (_currentInputField.KeyboardType)
                        {
                            case InputType.HalfGrafical:
                            case InputType.Grafical:
                                display = new Display(marginInner / 2, keyboardPanelHeight - marginInner / 2 - panelHeight, keyboardPanelWeight - marginInner, panelHeight, (ushort)maxLength, (LoaderTextureFont.RoundedRect313Radius10))
                                {
                                    Font = Fonts.OpenSansBold18,
                                    UseCursor = string.IsNullOrEmpty(inputField.Mask)
                                };
                                display.Tag = inputField;
                                // Clicking a sub-field display makes it the target of keystrokes
                                // and switches _mask to that sub-field's mask.
                                display.OnClickSync += (control) =>
                                {
                                    _mask = inputField.Mask;
                                    _display = control as Display;
                                };

                                // The keyboard is created once, for the first sub-field display,
                                // and that display starts out focused and active.
                                if (_keyboard == null)
                                {
                                    if (_currentInputField.KeyboardType == InputType.HalfGrafical || _currentInputField.KeyboardType == InputType.Grafical)
                                    {
                                        if (_currentInputField.KeyboardType == InputType.HalfGrafical)
                                        {
                                            _keyboard = new KeyboardFull(410, "")
                                            {
                                                InputType = KeyboardInputType.HalfGrafical
                                            };
                                            _keyboard.Language = (KeyboardLanguage)_currentInputField.InputLang;
                                            _keyboard.OnClick += KeyBoard_OnClick;

                                            (_keyboard as KeyboardFull).CapsLock = (KeyboardCapsLock)_currentInputField.TypingStyle;
                                            if (_currentInputField.AdditionalChars != null && _currentInputField.AdditionalChars.Length > 0)
                                                (_keyboard as KeyboardFull).AdditionalSymbol = _currentInputField.AdditionalChars[0];
                                        }
                                        else
                                        {
                                            _keyboard = new KeyboardBig(430);
                                            _keyboard.Language = (KeyboardLanguage)_currentInputField.InputLang;
                                            _keyboard.OnClick += KeyBoard_OnClick;
                                            (_keyboard as KeyboardBig).CapsLock = (KeyboardCapsLock)_currentInputField.TypingStyle;
                                        }
                                    }
                                    else if (_currentInputField.KeyboardType == InputType.Number)
                                    {
                                        _keyboard = new NumPad((GraphicInstance.Window.Width - 485) / 2, 460, false, _currentInputField.AdditionalChars);
                                        _keyboard.OnClick += KeyBoard_OnClick;
                                    }

                                    _display = display;
                                    XNA.Controls.Control.FocusedTextEditor = display;
                                }

                                keyboardPanel.Controls.Add(label);
                                keyboardPanel.Controls.Add(display);
                                break;
                            // A stepper field uses the Spin control as its keyboard, and Spin's
                            // own display becomes the active display.
                            case InputType.StepperValue:
                                if (maxLength == 0) maxLength = 64000;
                                _keyboard = new Spin(765, 220, new Point(485, 140), new Point(205, 100), (int)_currentInputField.MinLength, _currentInputField.MaxLength, Fonts.OpenSansBold39);
                                _display = (_keyboard as Spin).GetDisplay();
                                break;
                        }
                        // Every text change in a sub-field re-runs CheckNumber.
                        if (display != null)
                            display.TextOnChanged += Display_OnTextChanged;
                    }
                    else
                    {
                        // Online dictionaries load on a pool thread under a preloader, with at
                        // most three attempts. The load stops at the first non-empty result, and
                        // exceptions inside an attempt are ignored.
                        if (_currentInputField.Dictionary.IsOnline)
                        {
                            var threadName = Thread.CurrentThread.Name;
                            Task.Run(() =>
                            {
                                AdditionalDictionaryWhole additionalDictionary = null;

                                try
                                {
                                    Thread.CurrentThread.SetName(threadName + "/t_99");
                                    Preloader.Instance.Show("~ЗАВАНТАЖЕННЯ ДОВІДНИКІВ...");

                                    byte count = 0;
                                    while (count < 3)
                                    {
                                        try
                                        {
                                            additionalDictionary = new BillingProtocol().LoadAdditionalDictionary(_currentInputField.Dictionary.DictionaryId);
                                            if (additionalDictionary != null && additionalDictionary.Fields.Any())
                                            {
                                                break; // то прерываем.
                                            }
                                        }
                                        catch (Exception) { }

                                        count++;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    NetworkCommons.SendBug(ex);
                                }
                                finally
                                {
                                    Preloader.Instance.Close(false);
                                }

                                // A dictionary still empty after the attempts ends the entry: a
                                // modal message is shown and the screen goes to Menu.
                                if (additionalDictionary == null || !additionalDictionary.Fields.Any())
                                {
                                    MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Не завантажили довідник");
                                    InterfaceSettings.SetCurentPage(InterfacePage.Menu, null);
                                }
                                else
                                    UseDictionary(additionalDictionary, (ushort)maxLength);
                            });
                        }
                        else
                        {
                            // Offline dictionaries are read from local storage and used straight
                            // away on the calling thread.
                            var additionalDictionary = TotalStorage.Instance.AdditionalDictionariesData.GetDictionary(_currentInputField.Dictionary.DictionaryId);
                            UseDictionary(additionalDictionary, (ushort)maxLength);
                        }

                    }

                    _extendedControls.Add(keyboardPanel);
                }

                return;
            }
            else //В случае если у строки ввода нет подстроек
            {
                // Reset here and set again only by the graphical keyboard cases, so a numeric or
                // stepper field never keeps a full-keyboard layout.
                _bigInputDevice = false;

                // For card fields the NFC start is deferred to Draw through _switchOnNfcReader.
                if ((_currentInputField.FieldType == DetailType.Card || _currentInputField.FieldType == DetailType.InternalCard)
                    && Equipment.Instance.NfcReader != null)
                {
                    _switchOnNfcReader = () =>
                    {
                        Equipment.Instance.NfcReader.OnBeginRead += NfcReader_OnBeginRead;
                        Equipment.Instance.NfcReader.OnCardReceived += NfcReader_OnCardReceived;
                        Commons.StartNfcReader(_currentInputField.FieldType);
                    };
                }

                ushort maxLength;
                if (!string.IsNullOrEmpty(_currentInputField.Mask))
                    maxLength = (byte)_currentInputField.Mask.Length;
                else
                    maxLength = _currentInputField.MaxLength;

                _buttonToPay.Enabled = !_currentInputField.IsRequired;

                if (_currentInputField.Dictionary == null)
                {
                    switch (_currentInputField.KeyboardType)
                    {
                        case InputType.HalfGrafical:
                        case InputType.Grafical:
                            // Default lengths when a field gives none: 100 for graphical
                            // keyboards, 55 for the number pad, 64000 for the stepper, and 255 in
                            // UseDictionary.
                            if (maxLength == 0) maxLength = 100;
                            _display = new Display(30, 340, 1220, 60, maxLength, null)
                            {
                                Font = Fonts.OpenSansBold20
                            };
                            _display.UseResetButton = true;
                            _display.OnClickReset += DisplayClear;

                            if (_currentInputField.KeyboardType == InputType.HalfGrafical)
                            {
                                _keyboard = new KeyboardFull(410, "")
                                {
                                    InputType = KeyboardInputType.HalfGrafical
                                };
                                _keyboard.OnClick += KeyBoard_OnClick;
                                _keyboard.Language = (KeyboardLanguage)_currentInputField.InputLang;

                                (_keyboard as KeyboardFull).CapsLock = (KeyboardCapsLock)_currentInputField.TypingStyle;
                                if (_currentInputField.AdditionalChars != null && _currentInputField.AdditionalChars.Length > 0)
                                    (_keyboard as KeyboardFull).AdditionalSymbol = _currentInputField.AdditionalChars[0];
                            }
                            else
                            {
                                _keyboard = new KeyboardBig(430);
                                _keyboard.OnClick += KeyBoard_OnClick;
                                _keyboard.Language = (KeyboardLanguage)_currentInputField.InputLang;
                                (_keyboard as KeyboardBig).CapsLock = (KeyboardCapsLock)_currentInputField.TypingStyle;
                            }

                            // A cursor and free cursor movement are allowed only without a mask,
                            // because masked entry fills fixed slots through AddSymbol.
                            _display.EnableMoving = _display.UseCursor = string.IsNullOrEmpty(_mask);
                            _bigInputDevice = true;
                            break;
                        case InputType.Number:
                            if (!PersonalPaymentLogic.IsOpenedSession && _currentInputField.FieldType == DetailType.Phone)
                            {
                                // The personal-cabinet checkbox goes to y 650 on the last field,
                                // above the agreement checkbox at 710, and to y 710 otherwise.
                                _checkBox.SetPosition(30, PaymentProvider.Item.InputFields.Count() <= CurrentRequisite + 1 ? 650 : 710);
                                _controls.Add(_checkBox);
                            }

                            if (maxLength == 0) maxLength = 55;
                            _display = new Display(765, 220, 485, 100, maxLength, null)
                            {
                                Font = Fonts.OpenSansBold39
                            };
                            var numPad = new NumPad(765, 355, false, _currentInputField.AdditionalChars);
                            numPad.OnClick += KeyBoard_OnClick;
                            _keyboard = numPad;
                            _display.EnableMoving = _display.UseCursor = string.IsNullOrEmpty(_mask);
                            break;
                        case InputType.StepperValue:
                            if (maxLength == 0) maxLength = 64000;
                            _keyboard = new Spin(765, 220, new Point(485, 140), new Point(205, 100), (int)_currentInputField.MinLength, _currentInputField.MaxLength, Fonts.OpenSansBold39);
                            _display = (_keyboard as Spin).GetDisplay();
                            break;
                    }
                    // Every keyboard case above assigns _display, so each change of the entered
                    // text re-runs CheckNumber.
                    _display.TextOnChanged += Display_OnTextChanged;

                    XNA.Controls.Control.FocusedTextEditor = _display;
                }
                else
                {
                    // Same three-attempt online load and Menu fallback as in extended mode, using
                    // this field's dictionary.
                    if (_currentInputField.Dictionary.IsOnline)
                    {
                        var threadName = Thread.CurrentThread.Name;
                        Task.Run(() =>
                        {
                            AdditionalDictionaryWhole additionalDictionary = null;
                            try
                            {
                                Thread.CurrentThread.SetName(threadName + "/t_99");
                                Preloader.Instance.Show("~ЗАВАНТАЖЕННЯ ДОВІДНИКІВ...");
                                byte count = 0;
                                while (count < 3)
                                {
                                    try
                                    {
                                        additionalDictionary = new BillingProtocol().LoadAdditionalDictionary(_currentInputField.Dictionary.DictionaryId);
                                        if (additionalDictionary != null && additionalDictionary.Fields.Any())
                                        {
                                            break; // то прерываем.
                                        }
                                    }
                                    catch (Exception) { }

                                    count++;
                                }
                            }
                            catch (Exception ex)
                            {
                                NetworkCommons.SendBug(ex);
                            }
                            finally
                            {
                                Preloader.Instance.Close(false);
                            }

                            if (additionalDictionary == null || !additionalDictionary.Fields.Any())
                            {
                                MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Не завантажили довідник");
                                InterfaceSettings.SetCurentPage(InterfacePage.Menu, null);
                            }
                            else
                                UseDictionary(additionalDictionary, maxLength);
                        });
                    }
                    else
                    {
                        var additionalDictionary = TotalStorage.Instance.AdditionalDictionariesData.GetDictionary(_currentInputField.Dictionary.DictionaryId);
                        UseDictionary(additionalDictionary, maxLength);
                    }
                }
            }
        }

        private void Display_OnTextChanged(Control control)
        {
            CheckNumber();
        }

        /// <summary>
        /// Builds the input for a dictionary-backed field. Method 0 opens the global full keyboard
        /// with the dictionary; method 1 shows every record in a list; any other value sends the
        /// user to Menu.
        /// </summary>
        private void UseDictionary(AdditionalDictionaryWhole dictionary, UInt16 maxLength)
        {
            if (maxLength == 0) maxLength = 255;

            switch (dictionary.DisplayMethod)
            {
                case 0:
                    _display = new Display(30, 360, 1220, 60, maxLength)
                    {
                        Font = Fonts.OpenSansBold20
                    };
                    _display.UseResetButton = true;
                    _display.OnClickReset += DisplayClear;

                    // The full-keyboard dialog starts from the saved detail and calls back with a
                    // record key. SelectElementFromDictionary turns that key into the value text
                    // for the current language.
                    GlobalInputWithDisplay.ActivateFullKeyboard((obj) =>
                    {
                        SelectElementFromDictionary((string)obj, dictionary);
                    }, Commons.Details[CurrentRequisite], _currentInputField.Mask,
                    "~~InputFieldsName_" + PaymentProvider.Item.Id + "_" + _currentInputField.Order, _currentInputField.KeyboardType, _currentInputField.TypingStyle,
                    _currentInputField.InputLang,
                    dictionary);
                    break;

                case 1:
                    // For list mode the display stays hidden and only carries the chosen record's
                    // key as its text, which Pay then reads.
                    _display = new Display(30, 360, 1220, 60, maxLength);
                    _display.Visibled = false;

                    ListBoxUniversal listBox;
                    // More than 10 records use a fixed 650 px scrolling box. Fewer are centred
                    // vertically: 4 records give height 260 and y = (654-260)/2+185 = 382.
                    if (dictionary.Fields.Length > 10)
                        listBox = new ListBoxUniversal(660, 220, 590, 650, 65);
                    else
                        listBox = new ListBoxUniversal(660, (654 - dictionary.Fields.Length * 65) / 2 + 185, 590, dictionary.Fields.Length * 65, 65);

                    listBox.Selectable = true;
                    // Picking a record puts its key into the display and turns Pay on without
                    // going through CheckNumber.
                    listBox.IndexOnChanged += (object control, int index) =>
                    {
                        _display.Text = listBox.SelectedItem.Tag as string;
                        _buttonToPay.Enabled = true;
                    };

                    for (ushort i = 0; i < dictionary.Fields.Length; i++)
                    {
                        var panel = new Panel(0, 0, 590, 65, PanelType.Margin,
                        ButtonZoomableRadius.R15)
                        {
                            Color = Color.Transparent
                        };

                        Label label;
                        string key = "~~DictionaryRecord_" + dictionary.Fields[i].ParentDictionaryKey + "_" + dictionary.Fields[i].Key;
                        Commons.TryAddToLang(key, dictionary.Fields[i].Values);
                        bool longStr = false;
                        // If any language's text is wider than 570 px in the large font, the
                        // record uses the smaller font wrapped to 570, so every translation fits
                        // its row.
                        foreach (var local in ControlUtils.GetAllValuesByKey(key))
                        {
                            if (Fonts.OpenSansBold20.MeasureString(local).X > 570)
                            {
                                longStr = true;
                                break;
                            }
                        }

                        if (longStr)
                        {
                            label = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.Label), Fonts.OpenSansBold14);
                            label.SetSpecialFormatter((arg) =>
                            {
                                return XNA.Controls.ControlHelper.TextBlockLeftAlign(arg, 570, label.Font);
                            });
                        }
                        else
                            label = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.Label), Fonts.OpenSansBold20);

                        label.SetText(key);

                        label.SetPosition(10, (65 - label.MaxRect.Height) / 2);

                        panel.Controls.Add(label);
                        panel.Tag = dictionary.Fields[i].Key;
                        listBox.Add(panel);

                        // Preselects the record whose key equals the saved detail for this field.
                        if (Commons.Details.Count > CurrentRequisite && dictionary.Fields[i].Key == Commons.Details[CurrentRequisite])
                            listBox.SelectedIndex = i;
                    }

                    _controls.Add(listBox);
                    break;
                default:
                    Logs.AppError.Warning("Неподдерживаемый тип отображения справочника");
                    InterfaceSettings.SetCurentPage(InterfacePage.Menu, null);
                    break;
            }
        }

        private void SelectElementFromDictionary(string selectedKey, AdditionalDictionaryWhole selectedDictionary)
        {
            // First throws when the key or the current-language value is missing.
            _display.Text = selectedDictionary.Fields.First(x => x.Key == selectedKey).Values.First(x => x.Language == ControlUtils.GlobalLang).Value;
        }

        private void NfcReader_OnBeginRead()
        {
            // A card placed on the reader hides the Monobank offer.
            MonobankNfc.Instance.Visibled = false;

            // Only Card fields are cleared and show the reading preloader; InternalCard values are
            // replaced when the read completes.
            if (_currentInputField.FieldType == DetailType.Card)
            {
                try
                {
                    KeyBoard_OnClick("keyboard", "reset");
                    Preloader.Instance.Show("~ЗЧИТУВАННЯ КАРТКИ");
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            }
        }

        private void NfcReader_OnCardReceived(string pan, bool isCard)
        {
            // Reads are accepted only on this screen, outside auto-advance, on a Card or
            // InternalCard field.
            if (!_autoNext && InterfaceSettings.CurentPage == InterfacePage.EnterData &&
           (_currentInputField.FieldType == DetailType.Card || _currentInputField.FieldType == DetailType.InternalCard))
            {
                try
                {
                    Preloader.Instance.Close();

                    if (_currentInputField.FieldType == DetailType.Card)
                    {
                        EmvTokenToPanResponce cardToPan = null;
                        Item findItem = null;

                        Preloader.Instance.Show("~ОТРИМАННЯ ДАНИХ З СЕРВЕРУ...");
                        // The token is turned into a PAN by the billing server, with at most three
                        // attempts and no pause between them. An exception here goes to the outer
                        // catch.
                        for (byte attempt = 0; attempt < 3; attempt++)
                        {
                            cardToPan = new BillingProtocol().ConvertTokenToPan(PaymentProvider.PaymentLogic.CurrentMoneyEncashment.Uid, pan);
                            if (cardToPan != null && !string.IsNullOrEmpty(cardToPan.Pan))
                                break;
                        }

                        if (cardToPan == null || string.IsNullOrEmpty(cardToPan.Pan))
                        {
                            MessageBox.Show(SharedElements.MessageBoxTitle, "~Не вдалося отримати дані з сервера", MessageBoxButtons.Ok, null, 10000);
                            return;
                        }

                        pan = cardToPan.Pan;
                        findItem = ApplicationConfig.Instance.Dictionaries.GetItem(cardToPan.ItemId);
                        if (findItem == null)
                        {
                            Logs.Payments.Warning("Потрібний елемент сервісу, до якого відноситься відсканована карта, відсутній в довіднику");
                            return;
                        }

                        // The card's service item must be the current item unless the current item
                        // id is 775. A mismatch shows a modal message and returns to Menu.
                        if (PaymentProvider.Item.Id != 775 && !(findItem.Id == PaymentProvider.Item.Id))
                        {
                            MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Ваша карта не відноситься до обраного банку. Прикладіть карту в головному меню", MessageBoxButtons.Ok, null, 10000);
                            InterfaceSettings.SetCurentPage(InterfacePage.Menu, null);
                            return;
                        }
                    }

                    // For a single field, the session timer is reset, and the masked PAN goes into
                    // Details and the display before CheckNumber runs.
                    if (_currentInputField.ExtendedFields == null)
                    {
                        ClientMQ.Instance.Send(EventCreator.UI, MQEvents.SESSION_RESET_TIMER);
                        Commons.CurentTime = Commons.MaxTime;

                        if (!string.IsNullOrEmpty(_currentInputField.Mask))
                            Commons.Details[CurrentRequisite] = Commons.CoverByMask(pan, _currentInputField.Mask);
                        else
                            Commons.Details[CurrentRequisite] = pan;
                        _display.Text = Commons.Details[CurrentRequisite];
                        CheckNumber();

                        // An InternalCard read presses Pay automatically after a short pause. A
                        // Card read only adds the PAN to the payment's identification, creating it
                        // if needed.
                        if (_currentInputField.FieldType == DetailType.InternalCard)
                        {
                            Thread.Sleep(500); //Это для того что бы была отрисовка в графического обозревателя
                            ButtonClick(_buttonToPay);
                        }
                        else
                        {
                            if (PaymentProvider.CurrentPayment.ClientIdentification == null)
                                PaymentProvider.CurrentPayment.ClientIdentification = new Identification();
                            PaymentProvider.CurrentPayment.ClientIdentification.AddPan(pan);
                            Thread.Sleep(1000); //Это для того что бы была отрисовка в графического обозревателя
                        }
                    }
                    else
                        Commons.Details[CurrentRequisite] = pan;
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
                finally
                {
                    // The preloader is closed on every exit path, including the early returns for
                    // server and item failures.
                    Preloader.Instance.Close();
                }
            }
        }

        /// <summary>
        /// Decides whether Pay is enabled. A missing agreement always turns it off; an incomplete
        /// or empty required value turns it off; anything else turns it on.
        /// </summary>
        private void CheckNumber()
        {
            if (!_checkBoxAgreement.Checked)
                _buttonToPay.Enabled = false;
            else
            {
                PaymentProvider.CurrentPayment.DisplayData.Clear();
                string tmp = "";
                if (_currentInputField.ExtendedFields == null)
                {
                    // Typing the point's admin code opens the password page. The restart and
                    // reboot codes call Manager directly.
                    if (_display.Text.Equals(ApplicationConfig.Instance.Point.EnterAdmin))
                        InterfaceSettings.SetCurentPage(InterfacePage.EnterPassword2, null);

                    if (_display.Text.Equals("<SERVICE_CODE>@restart"))
                    {
                        Manager.Restart(0);
                    }
                    if (_display.Text.Equals("<SERVICE_CODE>@reboot"))
                    {
                        Manager.Reboot();
                    }


                    if (!string.IsNullOrEmpty(_currentInputField.Mask) || (_currentInputField.Prefixes != null && _currentInputField.Prefixes.Any()))
                    {
                        // A missing Details slot for this field means the entry state is broken,
                        // so the screen returns to Menu.
                        if (!(Commons.Details.Count > CurrentRequisite))
                        {
                            InterfaceSettings.SetCurentPage(InterfacePage.Menu, null);
                            Logs.AppError.Warning("Щось пішло не так з реквізитами записаними в Commons.Details " + Environment.StackTrace);
                            return;
                        }

                        // Brackets and dashes are stripped before BlockKeys, so prefixes are
                        // matched on digits only.
                        tmp = _display.Text.Replace("(", "");
                        tmp = tmp.Replace(")", "");
                        tmp = tmp.Replace("-", "");

                        BlockKeys(tmp);
                    }
                    else
                        tmp = _display.Text;

                    bool inputNumberExist = false;
                    if (!string.IsNullOrEmpty(_currentInputField.Mask))
                    {
                        string mask = _currentInputField.Mask;
                        // A '*' where the mask has no '?' is an unfilled slot; '?' slots do not
                        // count. With mask "***-**" and text "12*-**", position 2 marks the value
                        // as incomplete.
                        for (byte i = 0; i < _display.Text.Length; i++)
                        {
                            if (_display.Text[i] == '*' && mask[i] != '?')
                            {
                                inputNumberExist = true;
                                break;
                            }
                        }
                    }

                    // An incomplete or empty value leaves Pay enabled only for optional fields.
                    if (inputNumberExist || _display.Text.Length == 0)
                    {
                        _buttonToPay.Enabled = !_currentInputField.IsRequired;
                        return;
                    }
                }
                else
                {
                    // Sub-fields are checked in order, and the first incomplete or empty one
                    // decides the result using its own IsRequired.
                    for (byte i = 0; i < _currentInputField.ExtendedFields.Count; i++)
                    {
                        var inputField = _currentInputField.ExtendedFields[i];
                        Display display = _extendedControls[i].Controls.First(x => x is Display) as Display;

                        if (!string.IsNullOrEmpty(inputField.Mask) || (inputField.Prefixes != null && inputField.Prefixes.Any()))
                        {
                            tmp = display.Text.Replace("(", "");
                            tmp = tmp.Replace(")", "");
                            tmp = tmp.Replace("-", "");

                            BlockKeys(tmp);
                        }
                        else
                            tmp = display.Text;

                        bool inputNumberExist = false;
                        if (!string.IsNullOrEmpty(inputField.Mask))
                        {
                            string mask = inputField.Mask;
                            for (byte j = 0; j < display.Text.Length; j++)
                            {
                                if (display.Text[j] == '*' && mask[j] != '?')
                                {
                                    inputNumberExist = true;
                                    break;
                                }
                            }
                        }

                        if (inputNumberExist || display.Text.Length == 0)
                        {
                            _buttonToPay.Enabled = !inputField.IsRequired;
                            return;
                        }
                    }
                }
                _buttonToPay.Enabled = true;
            }
        }

        /// <summary>
        /// Replaces the first '*' slot with the typed symbol. The index comes from Details in
        /// single-field mode and is applied to the display text too, so the two strings must line
        /// up character by character.
        /// </summary>
        private void AddSymbol(string symbol)
        {
            sbyte index;
            if (_currentInputField.ExtendedFields == null)
                index = (sbyte)Commons.Details[CurrentRequisite].IndexOf('*');
            else
                index = (sbyte)_display.Text.IndexOf('*');

            // A value with no free slot ignores further symbols.
            if (index == -1)
                return;
            if (_currentInputField.ExtendedFields == null)
                Commons.Details[CurrentRequisite] = Commons.Details[CurrentRequisite].Remove(index, 1).Insert(index, symbol);

            string temp = _display.Text.Remove(index, 1);
            _display.Text = temp.Insert(index, symbol);
        }

        /// <summary>
        /// Limits the keys to those that can continue a valid prefix, passing lower-cased
        /// characters to EnableKeys; null turns every key on. Fields with neither prefixes nor a
        /// "380" pattern leave the keyboard as it is.
        /// </summary>
        private void BlockKeys(string number)
        {
            string pattern = _currentInputField.Pattern.Replace("\\b", "");

            if (_currentInputField.Prefixes != null && _currentInputField.Prefixes.Any())
            {
                if (!string.IsNullOrEmpty(_mask))
                {
                    // Empty prefixes are dropped. Once the stripped Details value starts with any
                    // prefix, all keys are enabled again.
                    var prefixes = _currentInputField.Prefixes.Where(x => !string.IsNullOrEmpty(x)).ToArray();
                    string necessaryNumber = Commons.Details[CurrentRequisite].Replace("(", "").Replace(")", "").Replace("-", "");
                    for (byte i = 0; i < prefixes.Length; i++)
                    {
                        if (necessaryNumber.StartsWith(prefixes[i]))
                        {
                            _keyboard?.EnableKeys(null);
                            return;
                        }
                    }


                    int index = number.IndexOf('*');
                    if (index < 0)
                    {
                        _keyboard?.EnableKeys(null);
                        return;
                    }

                    // The typed part ends at the first '*'. With prefixes ["067","050"] and typed
                    // "0", index 1 unlocks "6" and "5".
                    number = number.Substring(0, index);

                    List<string> unblock = new List<string>();

                    for (byte i = 0; i < prefixes.Length; i++)
                    {
                        if (prefixes[i].StartsWith(number) && !unblock.Contains(prefixes[i].Substring(index, 1)))
                        {
                            unblock.Add(prefixes[i].Substring(index, 1).ToLower());
                        }
                    }

                    _keyboard?.EnableKeys(unblock.ToArray());
                }
                else
                {
                    // Without a mask the position is the current text length. Only prefixes longer
                    // than the text supply a next character; for example, prefix "UA" with typed
                    // "U" unlocks "a".
                    int necessaryLenghtStr = number.Length;

                    string[] prefixes = _currentInputField.Prefixes.ToArray();

                    for (byte i = 0; i < prefixes.Length; i++)
                    {
                        if (number.StartsWith(prefixes[i]))
                        {
                            _keyboard?.EnableKeys(null);
                            return;
                        }
                    }

                    number = number.Substring(0, necessaryLenghtStr);

                    List<string> unblock = new List<string>();

                    for (byte i = 0; i < prefixes.Length; i++)
                    {
                        if (prefixes[i].StartsWith(number) && prefixes[i].Length > _display.Text.Length && !unblock.Contains(prefixes[i].Substring(necessaryLenghtStr, 1)))
                            unblock.Add(prefixes[i].Substring(necessaryLenghtStr, 1).ToLower());
                    }

                    _keyboard?.EnableKeys(unblock.ToArray());
                }
            }
            else if (pattern.StartsWith("380"))
            {

                // Phone patterns of the form "380…|380…" are restricted only while the first empty
                // slot is within the first five characters. With "38067|38050" and "380" typed,
                // "6" and "5" stay enabled.
                int index = number.IndexOf('*');
                if (index > 4 || index < 0)
                {
                    _keyboard?.EnableKeys(null);
                    return;
                }

                number = number.Substring(0, index);

                string[] nessecaryNumbers = pattern.Split('|');
                List<string> unblock = new List<string>();
                for (byte i = 0; i < nessecaryNumbers.Length; i++)
                {
                    if (nessecaryNumbers[i].StartsWith(number) && !unblock.Contains(nessecaryNumbers[i].Substring(index, 1)))
                        unblock.Add(nessecaryNumbers[i].Substring(index, 1).ToLower());
                }

                _keyboard?.EnableKeys(unblock.ToArray());
            }
        }

        /// <summary>
        /// Restores the value entered earlier into the display or displays. Returns false after
        /// logging and switching to Menu if that fails.
        /// </summary>
        private bool FillRequisite()
        {
            try
            {
                if (_currentInputField.ExtendedFields == null)
                {
                    if (Commons.Details.Count > CurrentRequisite && !string.IsNullOrEmpty(Commons.Details[CurrentRequisite]))
                    {
                        _display.Text = Commons.Details[CurrentRequisite];

                        // A complete value (no '*') in a mask with '?' slots gets a covered copy
                        // as display.Mask. For example, mask "****??" and value "123456" give the
                        // Mask "1234**".
                        if (!string.IsNullOrEmpty(_mask) && _mask.Contains('?') && _display.Text != _mask && !_display.Text.Contains("*"))
                        {
                            string clearStr = _display.Text;
                            for (byte i = 0; i < _mask.Length; i++)
                            {
                                if (_mask[i] == '?')
                                    clearStr = clearStr.Remove(i, 1).Insert(i, "*");
                            }
                            _display.Mask = clearStr;
                        }
                    }

                    else if (_keyboard != null && !(_keyboard is Spin))
                    {
                        if (!string.IsNullOrEmpty(_mask))
                            _display.Text = _mask.Replace('?', '*');
                        else
                            _display.Text = "";
                    }
                }
                else
                {
                    if (PaymentProvider.CurrentPayment.AdditionalIdents.Count > CurrentRequisite && !string.IsNullOrEmpty(PaymentProvider.CurrentPayment.AdditionalIdents[CurrentRequisite]))
                    {
                        // The saved combined value is split on '§', one part per sub-field
                        // display, in panel order.
                        string[] exId = Commons.Details[CurrentRequisite].Split('§');

                        for (byte i = 0; i < _extendedControls.Count; i++)
                        {
                            Display display = _extendedControls[i].Controls.FirstOrDefault(x => x is Display) as Display;
                            if (display != null)
                            {
                                InputField field = display.Tag as InputField;

                                display.Text = exId[i];

                                if (!string.IsNullOrEmpty(field.Mask) && field.Mask.Contains('?'))
                                {
                                    string clearStr = display.Text;
                                    for (byte j = 0; j < field.Mask.Length; j++)
                                    {
                                        if (field.Mask[j] == '?')
                                            clearStr = clearStr.Remove(j, 1).Insert(j, "*");
                                    }
                                    display.Mask = clearStr;
                                }
                            }
                        }
                    }
                    else if (_keyboard != null && !(_keyboard is Spin))
                    {
                        for (byte i = 0; i < _extendedControls.Count; i++)
                        {
                            Display display = _extendedControls[i].Controls.FirstOrDefault(x => x is Display) as Display;
                            if (display != null)
                            {
                                var field = display.Tag as InputField;
                                if (!string.IsNullOrEmpty(field.Mask))
                                    display.Text = field.Mask.Replace('?', '*');
                                else
                                    display.Text = "";
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
                InterfaceSettings.SetCurentPage(InterfacePage.Menu, null);
                return false;
            }
        }

        /// <summary>
        /// Builds the suggestion list from the recipient's candidate accounts for this field.
        /// Unmasked values match anywhere; masked values match the typed digits before the first
        /// '*' as a prefix.
        /// </summary>
        private void FillListBox()
        {
            bool isBusy;
            List<string> sortedValues = new List<string>(5);
            string tmp = string.IsNullOrEmpty(_mask) ? Commons.Details[CurrentRequisite] : Commons.Details[CurrentRequisite].Substring(0, Commons.Details[CurrentRequisite].IndexOf('*')).Replace("-", "").Replace("(", "").Replace(")", "");

            for (int i = 0; i < SkipAndVariantsAccount.Accounts[CurrentRequisite].Length; i++)
            {
                if ((string.IsNullOrEmpty(_mask) && SkipAndVariantsAccount.Accounts[CurrentRequisite][i].IndexOf(tmp) >= 0) || (!string.IsNullOrEmpty(_mask) && SkipAndVariantsAccount.Accounts[CurrentRequisite][i].IndexOf(tmp) == 0))
                    sortedValues.Add(SkipAndVariantsAccount.Accounts[CurrentRequisite][i]);
            }

            if (sortedValues.Count == 0)
            {
                if (_listPanel != null)
                    _listPanel.Visibled = false;
                return;
            }

            // Bubble-sorts candidates by where the typed text occurs, earlier first, with
            // non-matching entries treated as position 1000. Masked matches all sit at 0, so their
            // order is kept.
            if (sortedValues.Count > 1)
                do
                {
                    isBusy = false;
                    for (int i = 1; i < sortedValues.Count; i++)
                    {
                        int index1 = sortedValues[i - 1].IndexOf(tmp);
                        int index2 = sortedValues[i].IndexOf(tmp);
                        if (index1 < 0 && index2 < 0)
                            continue;

                        if (index1 < 0)
                            index1 = 1000;
                        if (index2 < 0)
                            index2 = 1000;

                        if (index1 > index2)
                        {
                            string temp = sortedValues[i - 1];
                            sortedValues[i - 1] = sortedValues[i];
                            sortedValues[i] = temp;
                            isBusy = true;
                        }
                    }
                } while (isBusy);


            // The panel sits above the display, 165 px high for several candidates and 115 px for
            // one, placed slightly higher with a full keyboard.
            int posX = _display.Rect.X;
            int posy;
            int height;
            if (_bigInputDevice)
            {
                if (sortedValues.Count > 1)
                {
                    posy = _display.Rect.Y - 139;
                    height = 165;
                }
                else
                {
                    posy = _display.Rect.Y - 80;
                    height = 115;
                }
            }
            else
            {
                if (sortedValues.Count > 1)
                {
                    posy = _display.Rect.Y - 123;
                    height = 165;
                }
                else
                {
                    posy = _display.Rect.Y - 70;
                    height = 115;
                }
            }

            ListBoxUniversal listBox = new ListBoxUniversal(15, 10, _display.Rect.Width - 30, height - 65, 50)
            {
                BackColor = Color.Transparent,
                SeparatorColor = Theme.Instance.ListBoxSeparatorColor
            };

            // A pick goes to ListBox_OnCnahgeSelectedItem, which fills the display and Details.
            listBox.IndexOnChanged += ListBox_OnCnahgeSelectedItem;

            Panel panel = new Panel(posX, posy, _display.Rect.Width, height, PanelType.BackColor, ButtonZoomableRadius.R15)
            {
                Color = Color.FromNonPremultiplied(Theme.Instance.ListBoxBackColor.R, Theme.Instance.ListBoxBackColor.G, Theme.Instance.ListBoxBackColor.B, 200)
            };
            _listPanel = panel;
            _listPanel.Controls.Add(listBox);

            SpriteFont font = Fonts.OpenSans16;
            int fontHeight = (int)font.MeasureString("A").Y;

            foreach (var str in sortedValues)
            {
                Label detailText = new Label(20, (60 - fontHeight) / 2, Theme.Instance.GetLabelColor(LabelPurpose.Label), font);
                if (string.IsNullOrEmpty(_mask) || !_mask.Contains("?"))
                    detailText.SetText(str);
                else
                {
                    // When the mask has '?' slots and its stripped length equals the candidate
                    // length, those positions are starred and the full value goes into Tag. For
                    // example, mask "(???)***-**-**" and "0671234567" show "***1234567".
                    var tempMask = _mask.Replace("(", "").Replace(")", "").Replace("-", "");
                    if (tempMask.Length != str.Length)
                        detailText.SetText(str);
                    else if (!tempMask.Contains("?"))
                        detailText.SetText(str);
                    else
                    {
                        StringBuilder beautifulStr = new StringBuilder(str);

                        while (tempMask.Contains("?"))
                        {
                            int index = tempMask.IndexOf("?");
                            beautifulStr.Remove(index, 1).Insert(index, '*');
                            tempMask = tempMask.Remove(index, 1).Insert(index, "*");
                        }

                        detailText.SetText(beautifulStr.ToString());
                        detailText.Tag = str;
                    }
                }
                listBox.Add(detailText);
            }
            listBox.MoveThumb(0);
        }

        /// <summary>
        /// Typed text input resets the session timer. On an InternalCard field, the first input
        /// clears the field and starts a thread that presses Pay after one second; input during
        /// that second starts nothing new.
        /// </summary>
        internal void Window_TextInput()
        {
            Commons.CurentTime = Commons.MaxTime;

            if (InterfaceSettings.CurentPage == InterfacePage.EnterData && _currentInputField.FieldType == DetailType.InternalCard)
            {
                if (_typingThread == null || !_typingThread.IsAlive)
                {
                    ResetSymbols(null);

                    _typingThread = new Thread(() =>
                    {
                        try
                        {
                            Thread.Sleep(1000);
                            ButtonClick(_buttonToPay);
                        }
                        catch (Exception ex)
                        {
                            Logs.AppError.Warning(ex.ToString());
                        }
                    });

                    _typingThread.IsBackground = true;
                    _typingThread.Name = Thread.CurrentThread.Name + "/t_100";
                    _typingThread.Start();
                }
            }
        }

        private void ButtonClick(Control control)
        {
            // Dispatches on the control's Name, so the names set in the constructor and by
            // GetButtonForDiia must match these cases.
            switch (control.Name)
            {
                case "Diia":
                    try
                    {
                        var diyaData = Commons.GetDiiaLink(null);
                        DiiaStatus diiaStatus = null;
                        // Only a redirect result with a deeplink opens the QR flow; any other
                        // result shows its description, if present.
                        if (diyaData != null && diyaData.Result == PaymentStatus.ErrorRedirect && !string.IsNullOrEmpty(diyaData.Deeplink))
                        {
                            // The session timer and any running SessionTime are stretched to the
                            // Diia session lifetime plus 20.
                            Commons.CurentTime = diyaData.SessionLifetime + 20;

                            if (Commons.SessionTime > 0)
                                Commons.SessionTime = diyaData.SessionLifetime + 20;

                            Thread thread = null;
                            _qrPanel = SharedElements.CreateQrCodePanel(diyaData.Description);
                            // closing the panel ends the polling in its wait (Thread.Abort throws on .NET); the
                            // poll clears thread when it ends, so a pool thread that has moved on is not interrupted
                            _qrPanel.OnClosed += () =>
                            {
                                if (thread != null && thread.IsAlive)
                                    thread.Interrupt();

                                if (Commons.SessionTime > 0)
                                    Commons.SessionTime = 45;
                            };

                            _qrPanel.Show(diyaData.Deeplink, diyaData.SessionLifetime * 1000);
                            Preloader.Instance.Close();
                            var threadName = Thread.CurrentThread.Name;
                            // Waits five seconds, then polls the document transfer for the session
                            // lifetime. On a result it closes the QR panel, applies the result,
                            // and hides the Diia button once Paid.
                            Task.Run(() =>
                            {
                                thread = Thread.CurrentThread;
                                try
                                {
                                    Thread.CurrentThread.SetName(threadName + "/t_101");
                                    Thread.Sleep(5000);
                                    diiaStatus = new DiyaActions().GetStatusDocumentsTransfer(diyaData.SessionLifetime, diyaData.DiiaId);
                                    Commons.CurentTime = 60;
                                    _qrPanel.Close();
                                    Commons.DiiaStatusResultWorker(diiaStatus);
                                    if (diiaStatus.Result == PaymentStatus.Paid)
                                        _buttonDiia.Visibled = false;
                                }
                                catch (ThreadAbortException)
                                { }
                                catch (Exception ex)
                                {
                                    Logs.AppError.Warning(ex.ToString());
                                }
                                thread = null;
                            });
                        }
                        else if (diyaData != null && !string.IsNullOrEmpty(diyaData.Description))
                            MessageBox.Show(SharedElements.MessageBoxTitle, diyaData.Description, MessageBoxButtons.Ok, null, 6000);
                    }
                    finally
                    {
                        // The preloader is closed whichever way the Diia step ends.
                        Preloader.Instance.Close();
                    }
                    break;
                case "ShowDetails":
                    // Shows the real value for ten seconds by removing the covering Mask, then
                    // puts it back; the button stays off meanwhile.
                    _buttonShowDetails.Enabled = false;
                    _hiddenDetail = _display.Mask;
                    _display.Mask = null;
                    Thread.Sleep(10000);
                    _display.Mask = _hiddenDetail;
                    _hiddenDetail = null;
                    _buttonShowDetails.Enabled = true;
                    break;
                case "Back":
                case "Pay":

                    // Puts back any value shown by ShowDetails and saves the display text before
                    // the detail is extracted, so both buttons read the same Details.
                    _display.Mask = _hiddenDetail;
                    _hiddenDetail = null;
                    if (_display.Text == null)
                        _display.Text = "";
                    Commons.Details[CurrentRequisite] = _display.Text;

                    string tag = ExtractDetail();

                    switch (control.Name)
                    {
                        case "Back":
                            _buttonToPay.Enabled = false;
                            _buttonToBack.Enabled = false;
                            sbyte tempCurrent = CurrentRequisite;
                            switch (tempCurrent)
                            {
                                // Back on the first field goes to the residue menu when the basket
                                // holds nominals, then to a stacked earlier payment, then to the
                                // basket when editing a checked payment, and otherwise to Menu.
                                case 0:
                                    if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count > 0)
                                        InterfaceSettings.SetCurentPage(ScreenManager.ResidueMenu, null);
                                    else
                                    {
                                        if (_previousDetails.Any())
                                            ToPreviousPayment();
                                        else if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count == 0 && !string.IsNullOrEmpty(PaymentProvider.CurrentPayment.Cheque))
                                            InterfaceSettings.SetCurentPage(InterfacePage.Basket, null);
                                        else
                                            InterfaceSettings.SetCurentPage(InterfacePage.Menu, null);
                                    }
                                    break;
                                default:
                                    // The current value is saved before stepping back, so
                                    // returning to this field finds it again.
                                    if (PaymentProvider.CurrentPayment.AdditionalIdents.Count < CurrentRequisite + 1)
                                        PaymentProvider.CurrentPayment.AdditionalIdents.Add(tag);
                                    else
                                        PaymentProvider.CurrentPayment.AdditionalIdents[CurrentRequisite] = tag;

                                    if (_currentInputField.ExtendedFields == null)
                                        Commons.SetIdent(_currentInputField, _checkBox.Checked, tag);

                                    // Steps back past skipped indices and "§" placeholders. For
                                    // example, with CurrentRequisite 2 and Skip {1}, it lands on 0
                                    // and reopens the screen there.
                                    do
                                        CurrentRequisite--;
                                    while (CurrentRequisite >= 0 &&
                                        ((SkipAndVariantsAccount != null && SkipAndVariantsAccount.Skip != null && SkipAndVariantsAccount.Skip.Length > 0 && SkipAndVariantsAccount.Skip.Contains(CurrentRequisite))
                                        || PaymentProvider.CurrentPayment.AdditionalIdents[CurrentRequisite] == "§"));

                                    // Below zero, the index is clamped to 0. A skipped first field
                                    // leads to the previous payment, and a "§" first field leaves
                                    // for the basket or Menu.
                                    if (CurrentRequisite < 0)
                                    {
                                        CurrentRequisite = 0;
                                        if (SkipAndVariantsAccount != null && SkipAndVariantsAccount.Skip != null && SkipAndVariantsAccount.Skip.Contains(CurrentRequisite))
                                            ToPreviousPayment();
                                        else
                                        {
                                            if (PaymentProvider.CurrentPayment.AdditionalIdents[CurrentRequisite] == "§")
                                            {
                                                if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count == 0 && !string.IsNullOrEmpty(PaymentProvider.CurrentPayment.Cheque))
                                                    InterfaceSettings.SetCurentPage(InterfacePage.Basket, null);
                                                else
                                                    InterfaceSettings.SetCurentPage(InterfacePage.Menu, null);
                                            }
                                            else
                                                InterfaceSettings.SetCurentPage(InterfacePage.EnterData, null);
                                        }
                                    }
                                    else
                                    {
                                        if (PaymentProvider.CurrentPayment.AdditionalIdents[CurrentRequisite] == "§")
                                        {
                                            if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count == 0 && !string.IsNullOrEmpty(PaymentProvider.CurrentPayment.Cheque))
                                                InterfaceSettings.SetCurentPage(InterfacePage.Basket, null);
                                            else
                                                InterfaceSettings.SetCurentPage(InterfacePage.Menu, null);
                                        }
                                        else
                                            InterfaceSettings.SetCurentPage(InterfacePage.EnterData, null);
                                    }
                                    break;
                            }
                            break;
                        case "Pay":
                            _buttonToPay.Enabled = _buttonToBack.Enabled = false;
                            // The rest of Pay runs on a background thread, since the recipient
                            // search and modal dialogs wait for answers; every early exit turns
                            // the buttons back on.
                            new Thread(() =>
                            {
                                try
                                {
                                    if (_currentInputField.MinLength > 0 && _currentInputField.MinLength > tag.Length)
                                    {
                                        // A value shorter than MinLength blocks a required field.
                                        // For an optional field, the modal lets the user continue
                                        // with an empty value or go back and change it.
                                        if (_currentInputField.IsRequired)
                                        {
                                            SharedElements.ShowMessageBoxAboutMinCharCountInputField(_currentInputField.MinLength);
                                            _buttonToPay.Enabled = _buttonToBack.Enabled = true;
                                            return;
                                        }
                                        else
                                        {
                                            bool toContinue = false;
                                            MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Кількість символів для даного реквізиту не менше {0}.\nВведіть повний реквізит інакше реквізит не буде врахований",
                                                new[] { "~Змінити", "~Продовжити" }, (index) =>
                                                {
                                                    if (index == 1) toContinue = true;
                                                }, 10000, _currentInputField.MinLength);
                                            if (!toContinue)
                                            {
                                                _buttonToPay.Enabled = _buttonToBack.Enabled = true;
                                                return;
                                            }
                                            else
                                                tag = string.Empty;
                                        }
                                    }

                                    // Masked values drop their '*' placeholders, so "067***" is
                                    // stored as "067".
                                    if (!string.IsNullOrEmpty(_currentInputField.Mask)
                                        && tag.Contains('*'))
                                        tag = tag.Replace("*", "");

                                    if (PaymentProvider.CurrentPayment.AdditionalIdents.Count < CurrentRequisite + 1)
                                    {
                                        PaymentProvider.CurrentPayment.AdditionalIdents.Add(tag);
                                    }
                                    else
                                    {
                                        PaymentProvider.CurrentPayment.AdditionalIdents[CurrentRequisite] = tag;
                                    }

                                    Commons.SetIdent(_currentInputField, _checkBox.Checked, tag);

                                    // Editing a card field away from the NFC-read number drops the
                                    // card identification.
                                    if (_currentInputField.FieldType == DetailType.Card && PaymentProvider.CurrentPayment.ClientIdentification != null)
                                    {
                                        if (tag != PaymentProvider.CurrentPayment.ClientIdentification.NFC.Card)
                                            PaymentProvider.CurrentPayment.ClientIdentification = null;
                                    }

                                    // Change-type fields search for the recipient unless the
                                    // current recipient disables search at this index. The cache
                                    // key joins the idents up to here: ["A","B"] at index 1 gives
                                    // "A|B".
                                    if (_currentInputField.FieldType == DetailType.Entering_if_change_is_not_sufficient &&
                                        (_currentRecipient == null || _currentRecipient.DisableSearchFields == null || !_currentRecipient.DisableSearchFields.Contains((ushort)CurrentRequisite)))
                                    {
                                        if (_recipientInfo.Count > 0)
                                        {
                                            string detailForSearching = string.Join("|", PaymentProvider.CurrentPayment.AdditionalIdents.ToArray(), 0, CurrentRequisite + 1);
                                            _currentRecipient = _recipientInfo.FirstOrDefault(x => x.ItemIdForSearching == PaymentProvider.Item.Id && x.DetailForSerching == detailForSearching);
                                        }

                                        if (_currentRecipient == null)
                                        {
                                            // A fresh search drops later idents that belonged to
                                            // the old recipient, unless they came from the
                                            // personal cabinet.
                                            if (CurrentRequisite + 1 < PaymentProvider.CurrentPayment.AdditionalIdents.Count && !_fromPersonalCabinet)
                                                PaymentProvider.CurrentPayment.AdditionalIdents.RemoveRange(CurrentRequisite + 1,
                                                    PaymentProvider.CurrentPayment.AdditionalIdents.Count - CurrentRequisite - 1);

                                            _currentRecipient = new CheckContract().SearchByDetail(PaymentProvider.Item.Id, tag, _lastRecipient != null ? _lastRecipient.RecipientInfoId : 0, _currentInputField.Order);
                                            // Only successful results are cached, and the oldest
                                            // entry is removed once the cache holds more than 100.
                                            switch (_currentRecipient.Result)
                                            {
                                                case PaymentStatus.Paid:
                                                case PaymentStatus.ProviderChanged:
                                                case PaymentStatus.ProvidersChanged:
                                                    _currentRecipient.DetailForSerching = string.Join("|", PaymentProvider.CurrentPayment.AdditionalIdents.ToArray(), 0, CurrentRequisite + 1);
                                                    _recipientInfo.Add(_currentRecipient);
                                                    if (_recipientInfo.Count > 100)
                                                        _recipientInfo.RemoveAt(0);
                                                    break;
                                            }
                                        }

                                        if (_currentRecipient != null)
                                        {
                                            switch (_currentRecipient.Result)
                                            {
                                                // Rejections show the server message, registered
                                                // under a hash-based language key, and stay on the
                                                // field with the buttons enabled.
                                                case PaymentStatus.RecipientNotFound:
                                                case PaymentStatus.DetailRejected:
                                                case PaymentStatus.DetailNotAllowed:
                                                    string message = "~~" + Commons.GenerateHash(_currentRecipient.Message);
                                                    Commons.TryAddToLang(message, _currentRecipient.Message, true);
                                                    MessageBox.Show(SharedElements.MessageBoxTitle, message, MessageBoxButtons.Ok, null, 20000);
                                                    _currentRecipient = null;
                                                    _buttonToPay.Enabled = _buttonToBack.Enabled = true;
                                                    return;
                                                // A multiple-provider answer switches to the first
                                                // service found, through Commons.SelectFoundService.
                                                case PaymentStatus.ProvidersChanged:
                                                    Commons.SelectFoundService(_currentRecipient.AccountsReceived[0]);
                                                    _buttonToPay.Enabled = _buttonToBack.Enabled = true;
                                                    return;
                                                // Server errors go to the report page with
                                                // ErrorCheck and EnterData as the page to return to.
                                                case PaymentStatus.Error:
                                                case PaymentStatus.ServerError:
                                                    ErrorVerify.Instance.PreviousPage = InterfacePage.EnterData;
                                                    ErrorVerify.Instance.AnswerMessage = PaymentProvider.CurrentPayment.AnswerMessage;
                                                    var parameter = new Dictionary<string, object>(1);
                                                    parameter.Add("status", PaymentStatus.ErrorCheck);
                                                    InterfaceSettings.SetCurentPage(InterfacePage.ReportPage, parameter);
                                                    return;
                                                // Any other result advances at once without changing
                                                // the recipient state.
                                                default:
                                                    Next();
                                                    return;
                                                // A match becomes the last recipient, and its skip
                                                // list and accounts apply to this payment. Accounts
                                                // covering every field prefill them, unless the
                                                // values came from the personal cabinet.
                                                case PaymentStatus.Paid:
                                                case PaymentStatus.ProviderChanged:
                                                    _lastRecipient = _currentRecipient;
                                                    SkipAndVariantsAccount = new SkipAndAccountsVariants()
                                                    {
                                                        Skip = _currentRecipient.Skip,
                                                        Accounts = _currentRecipient.Accounts
                                                    };

                                                    PaymentProvider.CurrentPayment.SkipAndVariantsAccount = SkipAndVariantsAccount;

                                                    if (_currentRecipient.Accounts != null)
                                                    {
                                                        if (_currentRecipient.Accounts.Length == PaymentProvider.Item.InputFields.Count() && !_fromPersonalCabinet)
                                                            SetPersonalPayment(_currentRecipient.Accounts);
                                                        else
                                                            _currentRecipient.Accounts = null;
                                                    }

                                                    if (_currentRecipient.Items != null && _currentRecipient.Items.Length > 0)
                                                    {
                                                        try
                                                        {
                                                            // When the recipient lists items, a panel shows
                                                            // them. Closing it applies the recipient's item id
                                                            // and commissions and then advances, so this branch
                                                            // returns without calling Next.
                                                            _panelRecipientInfo = new PanelRecipientInfo(_currentRecipient);
                                                            _panelRecipientInfo.OnClosed += (Control obj) =>
                                                            {
                                                                if (_currentRecipient.ItemId > 0)
                                                                {
                                                                    PaymentProvider.CurrentPayment.ItemId = (int)_currentRecipient.ItemId;
                                                                    Entities.CommissionsLogic.Instance.SetActualCommissions(PaymentLogic.GetPaymentType(),
                                                       null, null, Commons.IsEmoneyFundsType, (int)_currentRecipient.ItemId);
                                                                }
                                                                Next();
                                                            };
                                                            _buttonToPay.Enabled = _buttonToBack.Enabled = true;
                                                            return;
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // If the panel cannot be built, the recipient state
                                                            // stays and the flow falls through to Next.
                                                            _panelRecipientInfo = null;
                                                            Logs.AppError.Warning(ex.ToString());
                                                        }
                                                    }
                                                    else if (_currentRecipient.ItemId > 0 && _currentRecipient.ItemId != PaymentProvider.CurrentPayment.ItemId)
                                                    {
                                                        PaymentProvider.CurrentPayment.ItemId = (int)_currentRecipient.ItemId;
                                                        Entities.CommissionsLogic.Instance.SetActualCommissions(PaymentLogic.GetPaymentType(),
                                           null, null, Commons.IsEmoneyFundsType, (int)_currentRecipient.ItemId);
                                                    }
                                                    break;
                                            }
                                        }
                                    }

                                    Next();
                                }
                                catch (Exception ex)
                                {
                                    Logs.AppError.Warning(ex.ToString());
                                }
                            })
                            { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_102" }.Start();

                            break;
                    }

                    break;
            }
        }
        /// <summary>
        /// Извлекает данные из строки ввода или дополнительных строк ввода
        /// </summary>
        /// <returns>Если строк ввода больше 1, то данные разделены пробелом</returns>
        private string ExtractDetail()
        {
            string tag;
            // A masked single field returns Details without brackets and dashes, keeping any '*'.
            // An unmasked one returns the display text and also writes it to Details.
            if (_currentInputField.ExtendedFields == null)
            {
                if (!string.IsNullOrEmpty(_mask))
                    tag = Commons.Details[CurrentRequisite].Replace("(", "").Replace(")", "").Replace("-", "");
                else
                    tag = Commons.Details[CurrentRequisite] = _display.Text;

                // Phone values are also remembered in Commons.LastMobileNumber.
                if (_currentInputField.FieldType == DetailType.Phone)
                    Commons.LastMobileNumber = tag;
            }
            else
            {
                // Sub-field values are joined with a space after each one, so two values give "AB
                // 123 " with a trailing space.
                StringBuilder idBuilderWithMask = new StringBuilder();
                foreach (var control in _extendedControls)
                {
                    Display display = control.Controls.FirstOrDefault(x => x is Display) as Display;
                    if (display != null)
                    {
                        InputField inputField = display.Tag as InputField;
                        if (!string.IsNullOrEmpty(inputField.Mask))
                        {
                            string tempNumber = display.Text.Replace("(", "");
                            tempNumber = tempNumber.Replace(")", "");
                            tempNumber = tempNumber.Replace("-", "");

                            idBuilderWithMask.Append(tempNumber).Append(' ');
                        }
                        else
                            idBuilderWithMask.Append(display.Text).Append(' ');
                    }
                }

                tag = idBuilderWithMask.ToString();
            }

            return tag;
        }

        /// <summary>
        /// Если был введен предыдущий платеж возвращаемся к нему.
        /// </summary>
        internal void ToPreviousPayment()
        {
            // An empty stack leaves for Menu.
            if (_previousDetails != null && _previousDetails.Count == 0)
            {
                InterfaceSettings.SetCurentPage(InterfacePage.Menu, null);
                return;
            }

            try
            {
                // Restores the popped snapshot as a fresh payment, with its item and idents.
                PaymentProvider.CurrentPayment = new Entities.Payment();
                object[] values = _previousDetails.Pop();

                UInt16 itemId = (UInt16)values[0];
                PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(itemId);
                PaymentProvider.CurrentPayment.AdditionalIdents = values[1] as List<string>;
                // The skip and account data is rebuilt from the cached recipient whose key equals
                // the ident at the first change-type field. If no entry matches, the lookup result
                // is null, the access throws, and the catch sends the user to Menu.
                for (byte i = 0; i < PaymentProvider.Item.InputFields.Count(); i++)
                {
                    if (PaymentProvider.Item.InputFields.ElementAt(i).FieldType == DetailType.Entering_if_change_is_not_sufficient)
                    {
                        _currentRecipient = _recipientInfo.FirstOrDefault(x => x.ItemIdForSearching == PaymentProvider.Item.Id
                 && x.DetailForSerching == PaymentProvider.CurrentPayment.AdditionalIdents[i]);
                        SkipAndVariantsAccount = new SkipAndAccountsVariants()
                        {
                            Skip = _currentRecipient.Skip,
                            Accounts = _currentRecipient.Accounts
                        };

                        _currentRecipient = null;
                        break;
                    }
                }
                PaymentProvider.CurrentPayment.ItemId = PaymentProvider.Item.Id;

                // The snapshot's Details list becomes the live list, and its index is restored
                // before the screen reopens.
                Commons.Details = values[2] as List<string>;
                CurrentRequisite = (sbyte)values[3];

                InterfaceSettings.SetCurentPage(InterfacePage.EnterData, null);
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
                InterfaceSettings.SetCurentPage(InterfacePage.Menu, null);
            }
        }

        /// <summary>
        /// Moves to the next field not in the skip list and reopens the screen. For example, with 3
        /// fields, index 0 and Skip {1}, it reopens at 2. With no field left, the index is restored
        /// and the payment is finished.
        /// </summary>
        private void Next()
        {
            sbyte currentRequisite = CurrentRequisite;

            while (++CurrentRequisite < PaymentProvider.Item.InputFields.Count())
            {
                if (SkipAndVariantsAccount != null && SkipAndVariantsAccount.Skip != null && SkipAndVariantsAccount.Skip.Length > 0 && SkipAndVariantsAccount.Skip.Contains(CurrentRequisite))
                    continue;

                InterfaceSettings.SetCurentPage(InterfacePage.EnterData, null);
                return;
            }
            CurrentRequisite = currentRequisite;

            // In an open basket, and unless this is an edit, a payment with the same item and
            // ';'-joined idents is treated as a duplicate. One with NonAuthLimit only shows a
            // notice; otherwise the user is asked whether to add it anyway.
            if (PaymentLogicBasket.IsOpenedBasket && !Commons.ForEditRequisites && Basket.Instance.DoesExistFamiliarPayment(PaymentProvider.Item.Id, string.Join(";", PaymentProvider.CurrentPayment.AdditionalIdents), out Entities.Payment familiarPayment))
            {
                _buttonToPay.Enabled = true;
                _buttonToBack.Enabled = true;
                if (familiarPayment.NonAuthLimit > 0)
                    MessageBox.Show(SharedElements.MessageBoxTitle, "Платіж з номером {0} вже доданий в кошик. Ви можете змінити суму створеного платежу"
                    , MessageBoxButtons.Ok, null, 10000, familiarPayment.AdditionalIdents.Any() ? familiarPayment.AdditionalIdents[0] : "");
                else
                    CreateMessageBox();
            }
            else
                RunCheckContract();
        }

        #endregion

        /// <summary>
        /// Disposes the per-payment panels so that Initialize creates new ones with fresh
        /// commission text.
        /// </summary>
        private void ClearPanels()
        {
            if (_panelInstruction != null)
            {
                _panelInstruction.Dispose();
                _panelInstruction = null;
            }

            if (_panelPermanentFee != null)
            {
                _panelPermanentFee.Dispose();
                _panelPermanentFee = null;
            }
        }

        private void AskPaymentMethodMode()
        {
            Logs.Payments.Info("Включена функция выбора оплаты");

            // In a basket, the choice panel appears only when no funds type is chosen and the
            // basket is empty. Otherwise the check is sent with the funds type already in place;
            // outside a basket the panel is always shown.
            if (PaymentLogicBasket.IsOpenedBasket)
            {
                if (string.IsNullOrEmpty(Commons.FundsType) && Basket.Instance.CountPaymentsInBasket == 0)
                {
                    Logs.Payments.Info("Добавление платежа с выбором способа оплаты в пустую корзину");
                    _choicePay.Show();
                }
                else
                {

                    if (!string.IsNullOrEmpty(Commons.FundsType))
                        Logs.Payments.Info("В корзине платежей уже выбран способ оплаты");
                    else
                        Logs.Payments.Info("Добавление платежа с выбором способа оплаты в непустую корзину без выбора способа оплаты");

                    if (_lastRecipient != null)
                        new CheckContract().SendData(_lastRecipient.RecipientInfoId);
                    else
                        new CheckContract().SendData(0);
                }
            }
            else
            {
                _choicePay.Show();
            }
        }
    }
}
