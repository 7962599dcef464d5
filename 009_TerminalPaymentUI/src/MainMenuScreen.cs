/*
 * Runs the terminal's start screen. It shows section buttons in a left column, a paged grid of
 * shortcut buttons on the right (4 columns by 5 rows), rotating banner frames, and bottom buttons
 * for search, paging, undo and deleting saved payments. Click handlers mostly do not act at once:
 * the Select* methods and ButtonClick store a delegate, and the next Draw runs and clears those
 * delegates in a fixed order, so one tap can pass from group to operator to service to item within
 * one frame. Each drill-down level pushes the action that rebuilds the previous view onto _story,
 * Undo pops it, and SectionClick empties it. An item chosen by tap, saved payment, NFC card or
 * loaded personal payment is stored in PaymentProvider.Item and a new
 * PaymentProvider.CurrentPayment before InterfaceSettings moves to the next page.
 */
#region System
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
#endregion

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.Threading;
using XNA.Controls;
using XNA.Themes;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.Logic.Payments;
using Terminal.Providers;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// The only instance is created by the static constructor. The private constructor builds every
    /// button once, and later navigation only changes which buttons are in _controls and
    /// _listChorcut and which are visible.
    /// </summary>
    internal class MainMenuScreen : Screen
    {
        /// <summary>
        /// Size of the bottom-row buttons at y 890 (delete, cancel, prev, next, small search,
        /// undo). B_WIDTH is also used to place the logo inside the primary service button.
        /// </summary>
        private const int B_WIDTH = 250;
        private const int B_HEIGHT = 80;

        /// <summary>
        /// One button per configured section, laid out in two columns. Each Name has the form
        /// "Section &lt;id&gt;", which SectionClick splits on the space to get the id back.
        /// </summary>
        private SectionButton[] _sectionButtons;
        /// <summary>
        /// All buttons of the level now shown: section operators, group members, services, items,
        /// saved payments or the members of one saved-payment group. TakeProvidersPartition copies
        /// at most 20 of them into _listChorcut, starting at _indexFromProviders.
        /// </summary>
        private ProviderButton[] _buttonsSchorcut;
        /// <summary>
        /// Shortcut buttons built once by CreateHotlinks. They already carry their own fixed
        /// positions and are added to _listChorcut in the Popular view when no personal session is
        /// open.
        /// </summary>
        private Control[] _buttonsHotlinks;
        /// <summary>
        /// Controls that Update and Draw walk every frame. Initialize refills it, and the views add
        /// or remove the big search, delete and cancel buttons. A null entry is logged, reported
        /// and removed, and the rest of that Update or Draw pass is skipped.
        /// </summary>
        private List<Control> _controls;
        /// <summary>
        /// Buttons now shown in the grid. Its order is the order in which buttons are hit-tested
        /// and drawn. It is cleared and refilled whenever the level or page changes.
        /// </summary>
        private List<Control> _listChorcut;
        /// <summary>
        /// Checkboxes placed over saved payments in delete-marking mode. Each Tag holds a payment
        /// Id as a string, which InvokedSelectItem compares and InvokedRemovePayments converts back
        /// to int.
        /// </summary>
        private List<ExtendedCheckBox> _listCheckBoxes;

        /// <summary>
        /// The bottom buttons share three x positions at y 890. Undo, Prev and the medium search
        /// sit at 452; delete and the small search sit at 726. Next, Cancel and the medium search
        /// on the last page sit at 1000. The big search spans from 452 to 1251.
        /// </summary>
        private ButtonZoomable _butUndo;
        private ButtonZoomable _butDeleteMyPayments;
        private ButtonZoomable _butCancelDeleting;
        private ButtonZoomable _buttonNext;
        private ButtonZoomable _buttonPrev;
        private ButtonZoomable _buttonSearchBig;
        private ButtonZoomable _buttonSearchMedium;
        private ButtonZoomable _buttonSearchSmall;
        /// <summary>
        /// Its Name is "Section 0", so SectionClick treats it as section 0. That view is the
        /// Popular shortcuts without a session, or the saved payments list while a session is open.
        /// </summary>
        private ButtonZoomable _buttonPopular;
        /// <summary>
        /// Created only when item 8820 is in the dictionary and Active, and null otherwise. Each
        /// use below checks for null first.
        /// </summary>
        private ButtonZoomable _buttonPrimaryService;
        /// <summary>
        /// Banner frames drawn side by side at y 100. The array is replaced by the next frame from
        /// LoaderTextureFont once _bannerInterval ms have passed.
        /// </summary>
        private Texture2D[] _banner;
        private IEnumerable<Item> _items;
        private IEnumerable<Entities.Service> _services;
        private IEnumerable<Operator> _operators;
        private IEnumerable<Section> _sections;

        /// <summary>
        /// _forMarking makes taps on saved payments toggle checkboxes instead of opening them.
        /// _makingScreenShot makes Update ignore input. _beginCreateCanvas asks the next Draw to
        /// take the screenshot. _paymentsForDeletingSelected makes the next delete press ask for
        /// confirmation. _itemId775Exists records that item 775 is in the dictionary.
        /// </summary>
        private bool _forMarking, _makingScreenShot, _beginCreateCanvas, _paymentsForDeletingSelected, _itemId775Exists;
        /// <summary>
        /// Item id of the saved-payment group now open, or 0 at the top saved-payments list. It
        /// picks the wording of the delete confirmation.
        /// </summary>
        private long _itemIdInMyPayments;

        /// <summary>
        /// Draw runs each pending delegate in the order declared here and then clears it;
        /// _lastAction is the exception. _lastAction holds the action that rebuilds the current
        /// view. The next drill-down pushes it onto _story, and Undo and SectionClick clear it.
        /// </summary>
        private Action //Делегаты для выбора из разных мест
            _delegateSelectGroupOper,
            _delegateSelectGroupOwnPayments,
            _delegateSelectOper,
            _delegateSelectService,
            _delegateSelectItem,
            _delegateWithoutArguments,
            _lastAction;

        private StringBuilder _stringBuffer;

        /// <summary>
        /// Position in _buttonsSchorcut of the first button on the shown page. Each grid rebuild
        /// sets it to 0, and Arrow_Click moves it by 20 or aligns it to the end.
        /// </summary>
        private int _indexFromProviders;
        /// <summary>
        /// Milliseconds between banner frame changes. It is 5000 unless OtherSettings gives a
        /// non-zero IntervalChangeBanner.
        /// </summary>
        private int _bannerInterval;
        /// <summary>
        /// GraphicInstance time of the last banner change, compared against _bannerInterval in
        /// Draw.
        /// </summary>
        private uint _lastChangeBannerTime;

        //Используется для сохранения истории выбора от секций к оператору, сервису и платежу
        private Stack<Action> _story;

        #region Public members

        /// <summary>
        /// One-time setup that draws the fee badge for the primary service button. It sets itself
        /// to null only when a run finds _buttonPrimaryService set and finishes without an
        /// exception. Otherwise the delegate stays assigned.
        /// </summary>
        internal Action CreateAdditionalTexture;
        /// <summary>
        /// Section shown in the grid, with 0 for the Popular or saved payments button.
        /// SectionClick(null) maps a non-zero id to _sectionButtons[id - 1]. This relies on section
        /// ids running from 1 in the same order as the buttons.
        /// </summary>
        internal ushort SectionID { get; set; }

        /// <summary>
        /// Number of levels Undo can still step back.
        /// </summary>
        internal int StoryLength { get => _story.Count; }

        /// <summary>
        /// Set once by the static constructor. If the constructor throws, it is never assigned and
        /// a restart is requested instead.
        /// </summary>
        internal static MainMenuScreen Instance { get;}

        #endregion

        #region Static

        /// <summary>
        /// Runs once, on first access to the type. Any exception from building the screen is logged
        /// as fatal, and ManagerApplication is asked to restart the application.
        /// </summary>
        static MainMenuScreen()
        {
            try
            {
                Instance = new MainMenuScreen();
            }
            catch (Exception ex)
            {
                Service.Loging.Logs.AppError.Fatal(ex.ToString());
                ManagerApplication.Manager.Restart();
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Builds every control and subscribes to session, personal payment, settings and NFC
        /// events. The sections are read before _sectionButtons is sized and filled.
        /// _buttonPrimaryService is created before the CreateAdditionalTexture closure that reads
        /// it.
        /// </summary>
        private MainMenuScreen()
            : base(InterfacePage.Start)
        {
            {
                #region Interval Banner

                // A null OtherSettings or an interval of 0 both fall back to 5000 ms. An exception
                // is only logged, so construction goes on.
                try
                {
                    //Интервал смены баннера
                    if (Service.Settings.ApplicationConfig.Instance.OtherSettings != null
                        && Service.Settings.ApplicationConfig.Instance.OtherSettings.IntervalChangeBanner != 0)
                        _bannerInterval = (int)Service.Settings.ApplicationConfig.Instance.OtherSettings.IntervalChangeBanner;
                    else
                        _bannerInterval = 5000;
                }
                catch (Exception)
                {
                    Service.Loging.Logs.AppError.Warning("Папка Banner пуста или не существует");
                }

                #endregion

                Commons.FillLanguagesForSections();

                _banner = LoaderTextureFont.GetNextFrameBanner();
                _lastChangeBannerTime = GraphicInstance.TotalMilliseconds;
                _stringBuffer = new StringBuilder(50);
                _story = new Stack<Action>(10);
                _controls = new List<Control>();
                _listChorcut = new List<Control>();
                _listCheckBoxes = new List<ExtendedCheckBox>();
                _sections = Service.Settings.ApplicationConfig.Instance.Dictionaries.Dictionary.Sections;
                // Sized from the same Sections collection that is copied into sectionsArr below,
                // so button i matches sectionsArr[i].
                _sectionButtons = new SectionButton[_sections.Count()];

                // The big search button is 799 px wide, so from x 452 it reaches 1251 and covers
                // all three bottom slots. It is shown only when the grid has no paging.
                int widthSearch = 799;
                // The search icon is cloned for the big and medium buttons. The original goes into
                // the small button, so each button holds its own Image with its own position.
                Image glass = new Image(0, 0, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconSearch"));

                // The arrow icons are rotated 270 and 90 degrees for Prev and Next. At x 25 and
                // 193 they sit near the two ends of a 250-px button.
                Image leftArrow = SharedElements.Arrow;
                leftArrow.SetPosition(25, 25);
                leftArrow.Angle = 270;

                Image rightArrow = SharedElements.Arrow;
                rightArrow.SetPosition(193, 25);
                rightArrow.Angle = 90;

                // Added to _controls only in the saved-payments views. The first press enters
                // marking mode, and a later press while payments are marked asks to confirm
                // deletion. Its text is switched between the two roles.
                _butDeleteMyPayments = new ButtonZoomable(726, 890, B_WIDTH, B_HEIGHT, ButtonZoomableRadius.R5)
                {
                    Name = "DeleteMyPayments",
                    Unit = "MainMenuScreen",
                    Font = Fonts.OpenSans18
                };

                _butDeleteMyPayments.SetText("~Видалення\nреквізитів");

                _butDeleteMyPayments.OnClickAsync += ButtonClick;

                // Sits at x 1000 like Next. It is added to _controls only in marking mode, and
                // InvokedDeleteMyPayments hides Next then.
                _butCancelDeleting = new ButtonZoomable(1000, 890, B_WIDTH, B_HEIGHT, ButtonZoomableRadius.R5)
                {
                    Name = "CancelDeleting",
                    Unit = "MainMenuScreen",
                    Font = Fonts.OpenSans18
                };

                _butCancelDeleting.SetText("~Скасувати\nвидалення");

                _butCancelDeleting.OnClickAsync += ButtonClick;

                _buttonPrev = new ButtonZoomable(452, 890, B_WIDTH, B_HEIGHT, ButtonZoomableRadius.R5)
                {
                    Name = "Prev",
                    Align = Align.center,
                    Font = Fonts.OpenSans18,
                    Unit = "MainMenuScreen",
                };

                _buttonPrev.PressedBackColor = _buttonPrev.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Red);
                leftArrow.Color = _buttonPrev.PressedTextColor = _buttonPrev.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Red);

                _buttonPrev.SetText("~Попередня");
                _buttonPrev.Controls.Add(leftArrow);

                // Prev and Next use OnClickSync, and ButtonClick calls Arrow_Click directly for
                // them. Delete and cancel go through OnClickAsync and are deferred to Draw through
                // _delegateWithoutArguments.
                _buttonPrev.OnClickSync += ButtonClick;

                _buttonNext = new ButtonZoomable(1000, 890, B_WIDTH, B_HEIGHT, ButtonZoomableRadius.R5)
                {
                    Name = "Next",
                    Align = Align.left,
                    Font = Fonts.OpenSans18,
                    Unit = "MainMenuScreen",
                };

                _buttonNext.PressedBackColor = _buttonNext.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Green);
                rightArrow.Color = _buttonNext.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Green);

                _buttonNext.SetText("~Наступна");
                _buttonNext.Controls.Add(rightArrow);

                _buttonNext.OnClickSync += ButtonClick;

                // Shown when the current level fits on one page. GetOperators and the Invoked*
                // views remove it from _controls once a list needs paging or a drill-down starts.
                _buttonSearchBig = new ButtonZoomable(452, 890, widthSearch, B_HEIGHT, ButtonZoomableRadius.R5)
                {
                    Name = "Search",
                    Unit = "MainMenuScreen"
                };

                _buttonSearchBig.PressedBackColor = _buttonSearchBig.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Blue);

                Image searchBigGlass = glass.Clone() as Image;
                // The icon keeps 22 px from the top and sits right-aligned: 799 - 22 - 35 puts it
                // at x 742 inside the button.
                if (searchBigGlass != null) searchBigGlass.SetPosition(widthSearch - 22 - 35, 22);
                _buttonSearchBig.Controls.Add(searchBigGlass);
                _buttonSearchBig.SetText("~ПОШУК ПОСЛУГИ");
                _buttonSearchBig.Font = Fonts.OpenSansBold18;
                _buttonSearchBig.OnClickAsync += ButtonClick;

                // Used beside a single paging arrow. It is placed at x 452 when only Next is
                // visible and at 726 when only Prev is.
                _buttonSearchMedium = new ButtonZoomable(452, 890, 525, B_HEIGHT, ButtonZoomableRadius.R5)
                {
                    Name = "Search",
                    Unit = "MainMenuScreen"
                };

                _buttonSearchMedium.PressedBackColor = _buttonSearchMedium.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Blue);

                Image searchMediumGlass = glass.Clone() as Image;
                if (searchMediumGlass != null) searchMediumGlass.SetPosition(525 - 22 - 40, 22);
                _buttonSearchMedium.Controls.Add(searchMediumGlass);
                _buttonSearchMedium.SetText("~ПОШУК ПОСЛУГИ");
                _buttonSearchMedium.Font = Fonts.OpenSansBold18;
                _buttonSearchMedium.OnClickAsync += ButtonClick;

                // Used in the middle slot at x 726 when both Prev and Next are visible. It uses a
                // smaller font and left alignment to fit 250 px.
                _buttonSearchSmall = new ButtonZoomable(726, 890, B_WIDTH, B_HEIGHT, ButtonZoomableRadius.R5)
                {
                    Name = "Search",
                    Unit = "MainMenuScreen"
                };

                _buttonSearchSmall.PressedBackColor = _buttonSearchSmall.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Blue);

                glass.SetPosition(250 - 22 - 25, 22);
                _buttonSearchSmall.Controls.Add(glass);
                _buttonSearchSmall.SetText("~ПОШУК ПОСЛУГИ");
                _buttonSearchSmall.Align = Align.left;
                _buttonSearchSmall.Font = Fonts.OpenSansBold14;
                _buttonSearchSmall.OnClickAsync += ButtonClick;

                // Shown only while _story has a level to return to. ButtonClick calls Undo
                // directly, not through a deferred delegate.
                _butUndo = new ButtonZoomable(452, 890, B_WIDTH, B_HEIGHT, ButtonZoomableRadius.R5)
                {
                    Name = "Undo",
                    Unit = "Main",
                    Font = Fonts.OpenSans18
                };

                _butUndo.SetText("~Назад");

                _butUndo.OnClickAsync += ButtonClick;

                // Two 1-px vertical lines at x 80 and 81, light then dark at alpha 30, give the
                // Popular button a groove beside its star icon.
                Image leftSideShadow = new Image(80, 0, 1, 80, LoaderTextureFont.Atlas, LoaderTextureFont.Brush);
                Image rightSideShadow = new Image(81, 0, 1, 80, LoaderTextureFont.Atlas, LoaderTextureFont.Brush);
                leftSideShadow.Color = Color.FromNonPremultiplied(255, 255, 255, 30);
                rightSideShadow.Color = Color.FromNonPremultiplied(0, 0, 0, 30);
                Image star = new Image(20, 20, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconStar"));
                star.Color = Color.FromNonPremultiplied(255, 255, 255, 255);

                // Its Name "Section 0" lets SectionClick and Initialize treat it like a section
                // button with id 0.
                _buttonPopular = new ButtonZoomable(30, 200, 400, B_HEIGHT, ButtonZoomableRadius.R5)
                {
                    Name = "Section 0",
                    Font = Fonts.OpenSansBold18,
                    Unit = "MainMenuScreen",
                    DisabledColor = Theme.Instance.GetDisabledButtonBg(ButtonPurpose.Main),
                    UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Main)
                };

                _buttonPopular.PressedBackColor = _buttonPopular.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Main);

                _buttonPopular.Controls.Add(leftSideShadow);
                _buttonPopular.Controls.Add(rightSideShadow);
                _buttonPopular.Controls.Add(star);

                _buttonPopular.OnClickSync += SectionClick;

                _buttonPopular.SetText("~ПОПУЛЯРНЕ");
                // Starts disabled, which marks it as the selected section. SectionClick later
                // enables every section button and disables only the chosen one.
                _buttonPopular.Enabled = false;

                // Array copy so each section can be read by the same index as its button.
                Section[] sectionsArr = Service.Settings.ApplicationConfig.Instance.Dictionaries.Dictionary.Sections.ToArray();

                for (int i = 0; i < _sectionButtons.Length; i++)
                {
                    string imageName = null;

                    // The icon is chosen by section id. An id outside 1 to 8 leaves imageName
                    // null, so the button has no image.
                    switch (sectionsArr[i].Id)
                    {
                        case 1: imageName = "IconPhoneForSection"; break;
                        case 2: imageName = "IconInternetForSection"; break;
                        case 3: imageName = "IconBankForSection"; break;
                        case 4: imageName = "IconEMoneyForSection"; break;
                        case 5: imageName = "IconOtherForSection"; break;
                        case 6: imageName = "IconTaxiForSection"; break;
                        case 7: imageName = "IconComunalForSection"; break;
                        case 8: imageName = "IconGamePadForSection"; break;
                    }

                    // Two columns at x 30 and 235, with rows every 150 px from y 290. For example,
                    // i = 3 gives x 235 and y 290 + 1·150 = 440.
                    int width = i % 2 == 0 ? 30 : 235;

                    _sectionButtons[i] = new SectionButton(width, 290 + (i / 2) * 150, 195, 140, ButtonZoomableRadius.R5)
                    {
                        Name = ("Section " + sectionsArr[i].Id),
                        Font = Fonts.OpenSansBold15
                    };

                    // The text key is built from the section id, for example "~SectionName_3" for
                    // id 3.
                    _sectionButtons[i].SetText("~SectionName_" + sectionsArr[i].Id);
                    _sectionButtons[i].Unit = "MainMenuScreen";
                    _sectionButtons[i].Image = imageName;
                    _sectionButtons[i].OnClick += SectionClick;
                }

                // The primary service button exists only if item 8820 is present and Active when
                // the screen is built. A later status change does not add or remove it.
                Item primaryItemForPrimaryService = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(8820);

                if (primaryItemForPrimaryService != null && primaryItemForPrimaryService.Status == ItemStatus.Active)
                {
                    _buttonPrimaryService = new ButtonZoomable(30, 890, 400, B_HEIGHT, ButtonZoomableRadius.R5)
                    {
                        Name = "primaryItem",
                        Align = Align.left,
                        Font = Fonts.OpenSansBold15,
                        Unit = "MainMenuScreen",
                        DisabledColor = Theme.Instance.GetDisabledButtonBg(ButtonPurpose.Main),
                        UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Main)
                    };

                    _buttonPrimaryService.PressedBackColor = _buttonPrimaryService.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Main);

                    _buttonPrimaryService.SetText("~     ПЕРЕКАЗ КОШТІВ");
                    // Calls SelectItem with enabled forced to true and no saved payment.
                    // InvokedSelectItem also skips the operator and service checks for id 8820.
                    _buttonPrimaryService.OnClickSync += control => SelectItem(8820, true, null);

                    // The logo is placed at x B_WIDTH + 14 = 264 inside the 400-px button, 14 px
                    // from the top, at 93×52.
                    Image iban = new Image(
                        B_WIDTH + 14,
                        14,
                        93,
                        52,
                        LoaderTextureFont.Atlas,
                        LoaderTextureFont.GetRectangle("IbanLogo")
                    );

                    _buttonPrimaryService.Controls.Add(iban);
                }

                CreateAdditionalTexture = () =>
                {
                    try
                    {
                        // Returns before the reset at the end, so without a primary service button
                        // the delegate stays assigned.
                        if (_buttonPrimaryService == null)
                            return;

                        // 78×60 canvas. The rounded shape is drawn 88 px wide from x -10, so its
                        // left 10 px fall outside the canvas.
                        TextureCreator canvas0Fee = new TextureCreator(78, 60);

                        int angle = 5;

                        // Destination pieces are drawn with RoundedRect313Radius5 source pieces of
                        // the same index. The source array must be at least as long as dR.
                        Rectangle[] dR = ControlHelper.SpliteRect313Destination(new Rectangle(-10, 0, 88, 60), angle);

                        Rectangle[] sR = LoaderTextureFont.RoundedRect313Radius5;

                        for (int i = 0; i < dR.Length; i++)
                        {
                            canvas0Fee.Draw(LoaderTextureFont.Atlas, dR[i], sR[i], SpriteEffects.None);
                        }

                        SpriteBatch spriteBatch = canvas0Fee.GetSpriteBatch();

                        // У прямоугольника срезы с обеих сторон ломаются. Поэтому пришлось потолще линию сделать
                        Primitives2D.DrawLine(
                            spriteBatch,
                            Vector2.Zero,
                            new Vector2(81, 54),
                            Color.Black,
                            60);

                        // The finished texture is stored in SharedElements.Label0fee and also
                        // passed to PaymentPanel, so both use the same texture object.
                        SharedElements.Label0fee = canvas0Fee.GetCanvas(Color.Black);
                        PaymentPanel.SetTextureFor0fee(SharedElements.Label0fee);

                        // The badge and percentage are added only when CommissionTransferMoney is
                        // set and not negative. A null value skips them without error.
                        if (
                            Service.Settings.ApplicationConfig.Instance.PaySettings.CommissionTransferMoney != null &&
                            Service.Settings.ApplicationConfig.Instance.PaySettings.CommissionTransferMoney.Value >= 0
                        )
                        {
                            // Aligned to the right edge of the button: x = button width - badge
                            // width, with y 0.
                            Image label0Fee = new Image(
                                _buttonPrimaryService.Rect.Width - SharedElements.Label0fee.Width,
                                0,
                                SharedElements.Label0fee,
                                SharedElements.Label0fee.Bounds
                            );

                            label0Fee.Color = new Color(212, 84, 83);

                            _buttonPrimaryService.Controls.Add(label0Fee);

                            // The percentage text starts 40 px into the badge and 3 px from the
                            // top, in the button's usual text color.
                            Label label = new Label(
                                _buttonPrimaryService.Rect.Width - SharedElements.Label0fee.Width + 40,
                                3,
                                _buttonPrimaryService.UsualTextColor,
                                Fonts.OpenSansSemiBold14);

                            // Процент комиссии, в случае если ноль, то показывается полная комиссия 
                            // иначе вычисленный процент
                            if (Service.Settings.ApplicationConfig.Instance.PaySettings.CommissionTransferMoney.Value == 0)
                                label.SetText("0%");
                            else
                                label.SetText(
                                    Service.Settings.ApplicationConfig.Instance.PaySettings.CommissionTransferMoney.Value + "%"
                                );
                            _buttonPrimaryService.Controls.Add(label);
                        }

                        // Одноразовая функция
                        CreateAdditionalTexture = null;
                    }
                    catch (Exception ex)
                    {
                        Service.Loging.Logs.AppError.Warning(ex.ToString());
                    }
                };

                // Hotlinks are built once here from settings. Later views reuse the same
                // _buttonsHotlinks array without rebuilding it.
                CreateHotlinks();

                #region Subscriptions

                // Fired after PersonalPaymentLogic.LoadItem brings in an item missing from the
                // local dictionary (see SelectGroupMyPayments and InvokedSelectItem).
                PersonalPaymentLogic.ItemIsLoaded += PersonalPaymentLogic_ItemIsLoaded;

                // NFC payment is wired only when a reader exists, the dictionary and its items are
                // loaded, and item 775 exists or some item accepts credit cards. OnProcessFinished
                // is attached once here. The card and begin-read handlers are attached in each
                // Initialize and detached in Remove.
                if (Engine.Equipment.Instance.NfcReader != null)
                {
                    if (Service.Settings.ApplicationConfig.Instance.Dictionaries != null
                        && Service.Settings.ApplicationConfig.Instance.Dictionaries.Dictionary != null
                        && Service.Settings.ApplicationConfig.Instance.Dictionaries.Dictionary.Items != null)
                    {
                        if (Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(775) != null)
                        {
                            _itemId775Exists = true;
                        }

                        if (_itemId775Exists || Mediator.Common.Instance.ItemsWithCreditCards.Any())
                        {
                            Engine.Equipment.Instance.NfcReader.OnProcessFinished += NfcReader_OnProcessFinished;
                        }
                    }
                }

                // Session events change the Popular button between its two roles and reset the
                // grid to section 0.
                PersonalPaymentLogic.SessionOpened += HandleSessionOpened;
                PersonalPaymentLogic.SessionClosed += HandleSessionClosed;
                SetBackgroundCommand.ChangedSettings += () => Commons.SendSettings(false);

                #endregion

            }
            // The upload command subscribes the method group directly, while SetBackgroundCommand
            // uses a lambda that passes false.
            UploadSettingsCommand.ChangedSettings += Commons.SendSettings;
        }

        #endregion

        #region Method override

        /// <summary>
        /// Prepares the screen each time the start page is entered. It clears the previous
        /// payment's entry state, refills _controls in a fixed order, and rebuilds the grid for the
        /// remembered SectionID. Passing true also drops the navigation history.
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            Commons.CurentTime = 1999999999;
            Commons.Details.Clear();

            Commons.LastMobileNumber = null;

            SharedElements.DeleteQrCodeImage();

            EnterData.Instance.ClearAllRecipient();

            // Funds type, notifications, dynamic records and DiiaId are cleared only when no
            // basket is open. With an open basket they are left as they are.
            if (!PaymentLogicBasket.IsOpenedBasket)
            {
                BillingProtocol.DiiaId = 0;
                BillingProtocol.Notifications.Clear();
                Commons.FundsType = null;
                ControlUtils.RemoveDinamicsRecords();
            }

            _paymentsForDeletingSelected = false;
            _makingScreenShot = false;

            // parameter must be null or a bool, because any other type makes the cast throw.
            if (parameter != null && (bool)parameter)
            {
                _story.Clear();
            }

            // Paging, undo and small search start hidden. The view that SectionClick builds below
            // turns on what it needs.
            _butUndo.Visibled = _buttonNext.Visibled = _buttonPrev.Visibled = _buttonSearchSmall.Visibled = false;
            _controls.Clear();

            // The order here is also the order of hit-testing in Update and drawing in Draw. The
            // primary service button is added last, only when it exists.
            _controls.Add(_buttonPopular);
            _controls.Add(_butUndo);
            _controls.Add(_buttonNext);
            _controls.Add(_buttonPrev);
            _controls.Add(_buttonSearchSmall);
            _controls.Add(_buttonSearchMedium);

            if (_buttonPrimaryService != null)
                _controls.Add(_buttonPrimaryService);

            _listChorcut.Clear();

            _butDeleteMyPayments.Enabled = true;

            // Passing null makes SectionClick pick the button for the current SectionID. It
            // rebuilds the grid and clears _story again.
            SectionClick(null);

            Commons.NeedReset = true;
            
            Commons.ResidueCheque = null;
            
            // Runs only when ssbg.png is missing and /usr/bin/scrot exists. Input is blocked at
            // once. After 2.5 s Draw is asked to create the screenshot, and 1.5 s later input is
            // allowed again.
            if (!System.IO.File.Exists(Service.Settings.ApplicationConfig.Instance.WorkDir + "/ssbg.png") && System.IO.File.Exists("/usr/bin/scrot"))
            {
                _makingScreenShot = true;

                Task.Run(() =>
                {
                    try
                    {
                        Thread.Sleep(2500);
                        _beginCreateCanvas = true;

                        Thread.Sleep(1500);
                        _makingScreenShot = false;
                    }
                    catch (Exception ex)
                    {
                        Service.Loging.Logs.AppError.Warning(ex.ToString());
                    }
                });
            }

            // BuildRescuerBg runs only when RescuerBg.jpg is missing in WorkDir and /usr/bin/feh
            // exists.
            if (!System.IO.File.Exists(Service.Settings.ApplicationConfig.Instance.WorkDir + "/RescuerBg.jpg") && System.IO.File.Exists("/usr/bin/feh"))
                Utils.BuildRescuerBg();

            // Same condition as the constructor's OnProcessFinished subscription. These handlers
            // are removed again in Remove, so each visit adds them once.
            if (
                Engine.Equipment.Instance.NfcReader != null && 
                (_itemId775Exists || Mediator.Common.Instance.ItemsWithCreditCards.Any()))
            {
                Engine.Equipment.Instance.NfcReader.OnCardReceived += NfcReader_OnCardReceived;
                Engine.Equipment.Instance.NfcReader.OnBeginRead += NfcReader_OnBeginRead;

                Commons.StartNfcReader(DetailType.Payment);
            }
            
            return true;
        }

        /// <summary>
        /// Closes the preloader unless InterfaceSettings reports that the next page is Wait.
        /// </summary>
        private void NfcReader_OnProcessFinished()
        {
            if (!InterfaceSettings.IsEqualsNextPage(InterfacePage.Wait))
            {
                Preloader.Instance.Close(true);
            }
        }

        /// <summary>
        /// Shows the reading preloader as soon as the reader starts on a card.
        /// </summary>
        private void NfcReader_OnBeginRead()
        {
            Preloader.Instance.Show("~ЗЧИТУВАННЯ КАРТКИ");
        }

        /// <summary>
        /// Handles a card read on the start page. A 16-character pan is exchanged through
        /// BillingProtocol for the card number and the item it belongs to, then a payment for that
        /// item is opened. Exceptions are logged, and the finally block closes the preloader on
        /// every path, including the early returns.
        /// </summary>
        private void NfcReader_OnCardReceived(string pan, bool isCard)
        {
            try
            {
                Preloader.Instance.Close(true);

                // Cards read while another page is shown are ignored. Only the preloader is
                // closed.
                if (InterfaceSettings.CurentPage != InterfacePage.Start)
                {
                    return;
                }

                // A null, empty or other-length pan does nothing, apart from closing the
                // preloader.
                if (!string.IsNullOrEmpty(pan) && pan.Length == 16)
                {
                    ClientMQ.Instance.Send(EventCreator.ClientMonitoring, EventType.EmvScanCardOk);

                    PaymentProvider.Item = null;
                    Preloader.Instance.Show("~ОТРИМАННЯ ДАНИХ З СЕРВЕРУ...");

                    EmvTokenToPanResponce emvResponse = null;

                    //На случай, если банк еще не успеет подготовить для нас токен
                    for (byte i = 0; i < 3; i++)
                    {
                        // Up to three calls are made back to back. A response counts only when it
                        // carries a non-empty Pan, and the loop stops at the first such response.
                        emvResponse = new BillingProtocol().ConvertTokenToPan(PaymentProvider.PaymentLogic.CurrentMoneyEncashment.Uid, pan);
                        if (emvResponse != null && !string.IsNullOrEmpty(emvResponse.Pan))
                        {
                            break;
                        }
                    }

                    // After three failed attempts a 10-second message is shown and no payment is
                    // created. PaymentProvider.Item was already set to null above.
                    if (emvResponse == null || string.IsNullOrEmpty(emvResponse.Pan))
                    {
                        MessageBox.Show(
                            SharedElements.MessageBoxTitle,
                            "~Не вдалося отримати дані з сервера",
                            MessageBoxButtons.Ok,
                            timeout: 10000
                        );

                        return;
                    }

                    // From here on, pan holds the number returned by the server, not the value
                    // read from the card.
                    pan = emvResponse.Pan;

                    PaymentProvider.Item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(emvResponse.ItemId);

                    if (PaymentProvider.Item == null)
                    {
                        Service.Loging.Logs.Payments.Warning(
                            "Потрібний елемент сервісу, до якого відноситься відсканована карта, відсутній в довіднику"
                        );

                        // If the returned item is not in the dictionary, item 775 is used when it
                        // exists. Otherwise the card is dropped with only a log entry.
                        if (_itemId775Exists)
                        {
                            PaymentProvider.Item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(775);
                        }
                        else
                        {
                            return;
                        }
                    }

                    Service.Loging.Logs.Payments.Info("Вибрали Item " + PaymentProvider.Item.Id);
                    PaymentProvider.CurrentPayment = new Entities.Payment();
                    PaymentProvider.CurrentPayment.ItemId = PaymentProvider.Item.Id;
                    PaymentProvider.CurrentPayment.Created = DateTime.Now;
                    // The card number goes into EnterData as a requisite. CurrentRequisite = 0
                    // starts entry at the first field.
                    EnterData.Instance.SetCardNumber(pan);
                    EnterData.Instance.CurrentRequisite = 0;

                    var reqs = PaymentProvider.Item.Description(ControlUtils.GlobalLang);

                    // Closes the preloader before the page change, unless Wait is next.
                    NfcReader_OnProcessFinished();

                    // Items with description texts for the current language open the Detail page
                    // first. Otherwise the flow goes straight to PreProc.
                    if (reqs != null && reqs.Length > 0)
                    {
                        InterfaceSettings.SetCurentPage(InterfacePage.Detail);
                    }
                    else
                    {
                        InterfaceSettings.SetCurentPage(InterfacePage.PreProc);
                    }
                }
            }
            catch (Exception e)
            {
                Service.Loging.Logs.AppError.Warning(e.ToString());
            }
            finally
            {
                Preloader.Instance.Close();
            }
        }

        /// <summary>
        /// With a session open, the Popular button shows the saved payments label. SectionID 0
        /// makes the next rebuild show that list.
        /// </summary>
        private void HandleSessionOpened()
        {
            _buttonPopular.SetText("~МОЇ ПЛАТЕЖІ");
            SectionID = 0;
        }

        /// <summary>
        /// When no basket is open, the session timer is reset and an unpaid session payment gets a
        /// non-session type. The grid is then rebuilt as the Popular view, and the delete controls
        /// and checkboxes are dropped whether or not a basket is open.
        /// </summary>
        private void HandleSessionClosed()
        {
            if (!PaymentLogicBasket.IsOpenedBasket)
            {
                Commons.SessionTime = 0;

                // Only a payment with TotalAmount 0 is changed: CardTransfer becomes Cash,
                // CardTransferTax becomes CashTax, and BillingPaymentLk becomes Basket. Other
                // types stay as they are.
                if (PaymentProvider.CurrentPayment != null && PaymentProvider.CurrentPayment.TotalAmount == 0)
                {
                    switch (PaymentProvider.CurrentPayment.Type)
                    {
                        case PaymentType.CardTransfer:
                            PaymentProvider.CurrentPayment.Type = PaymentType.Cash;
                            break;
                        case PaymentType.CardTransferTax:
                            PaymentProvider.CurrentPayment.Type = PaymentType.CashTax;
                            break;
                        case PaymentType.BillingPaymentLk:
                            PaymentProvider.CurrentPayment.Type = PaymentType.Basket;
                            break;

                    }
                }
            }

            _buttonPopular.SetText("~ПОПУЛЯРНЕ");
            SectionID = 0;
            // SectionClick(_buttonPopular) runs GetOperators with the session now closed. That
            // puts the hotlinks and the big search back.
            SectionClick(_buttonPopular);
            _controls.Remove(_butDeleteMyPayments);
            _controls.Remove(_butCancelDeleting);
            _listCheckBoxes.Clear();
        }

        /// <summary>
        /// Callback after a missing item was loaded for a saved payment. A null payment shows the
        /// Error page with status NotActual. A payment whose item id is a saved-payment group key
        /// returns to the start page. Any other payment is opened like InvokedSelectItem with a
        /// saved payment, but without its basket, equipment and status checks.
        /// </summary>
        private void PersonalPaymentLogic_ItemIsLoaded(PersonalPayment payment)
        {
            if (payment != null)
            {
                if (PersonalPaymentLogic.Group.Where(x => x.Key == payment.ItemId).Count() > 0)
                {
                    InterfaceSettings.SetCurentPage(InterfacePage.Start);
                }
                else
                {
                    Service.Loging.Logs.Payments.Info("Выбрали Item {0}", payment.ItemId);

                    PaymentProvider.Item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);
                    PaymentProvider.CurrentPayment = new Entities.Payment();
                    PaymentProvider.CurrentPayment.ItemId = payment.ItemId;
                    PaymentProvider.CurrentPayment.Created = DateTime.Now;

                    if (PersonalPaymentLogic.IsOpenedSession)
                    {
                        PaymentProvider.CurrentPayment.Ident = PersonalPaymentLogic.Ident;
                        PaymentProvider.CurrentPayment.Type = PaymentType.BillingPaymentLk;
                    }

                    // Gate items get no prefilled requisites. Fiscal, Monobank and TransfromGate
                    // items use their own entry screens. Plain items are prefilled only when the
                    // saved requisite count equals the count of all input fields.
                    if (!PaymentProvider.Item.Types.Contains((short)ItemType.Gate))
                    {
                        if (PaymentProvider.Item.Types.Contains((short)ItemType.Fiscal))
                            EnterDataExtended.Instance.SetPersonalPayment(payment.Requisites);
                        else if (PaymentProvider.Item.Types.Contains((short)ItemType.Monobank) || PaymentProvider.Item.Types.Contains((short)ItemType.TransfromGate))
                            EnterDetailsUnited.Instance.SetPersonalPayment(payment.Requisites);
                        else if (payment.Requisites.Length == PaymentProvider.Item.InputFields.Count())
                            EnterData.Instance.SetPersonalPayment(payment.Requisites);
                    }

                    // Without a description the flow goes straight to the input page for the
                    // item's type. With one, it shows Detail first.
                    if (PaymentProvider.Item.Description(ControlUtils.GlobalLang) == null)
                    {
                        if (PaymentProvider.Item.Types.Contains((short)ItemType.Fiscal))
                            InterfaceSettings.SetCurentPage(InterfacePage.InputPersonalData, true);
                        else if (PaymentProvider.Item.Types.Contains((short)ItemType.Monobank) || PaymentProvider.Item.Types.Contains((short)ItemType.TransfromGate))
                            InterfaceSettings.SetCurentPage(InterfacePage.InputEInvoiceData);
                        else
                        {
                            EnterData.Instance.ShowMonobankOffer();
                            InterfaceSettings.SetCurentPage(InterfacePage.PreProc);
                        }
                    }
                    else
                    {
                        EnterData.Instance.ShowMonobankOffer();
                        InterfaceSettings.SetCurentPage(InterfacePage.Detail);
                    }
                }
            }
            else
            {
                // The error page receives the status through a parameter dictionary keyed
                // "status".
                Dictionary<string, object> parametres = new Dictionary<string, object>(4);
                parametres.Add("status", PaymentStatus.NotActual);

                InterfaceSettings.SetCurentPage(InterfacePage.Error, parametres);
            }
        }

        /// <summary>
        /// Runs at once, not deferred. It hides Undo and Prev, leaves marking mode, stores itself
        /// as _lastAction so a deeper level can come back here, and builds the grid for the
        /// section.
        /// </summary>
        public void SelectSection(ushort id)
        {
            _butUndo.Visibled = false;
            _forMarking = false;
            _buttonPrev.Visibled = false;
            _lastAction = () => SelectSection(id);
            SectionID = id;
            GetOperators();
        }

        /// <summary>
        /// Rebuilds the previous level by popping and running its stored action. _lastAction is
        /// cleared first, so the rerun Select* finds it null and does not push the level being left
        /// back onto _story. With an empty stack the current section is rebuilt.
        /// </summary>
        public void Undo()
        {
            _listCheckBoxes.Clear();

            _lastAction = null;

            if (_story.Count > 0)
                _story.Pop().Invoke();
            else
                SectionClick(null);

            // Checked right after the pop. If the popped action was a deferred Select*, its
            // Invoked* method shows Undo again when it runs in Draw.
            if (_story.Count == 0)
                _butUndo.Visibled = false;
        }

        /// <summary>
        /// Получить операторов по умолчанию
        /// </summary>
        public void GetOperators()
        {
            // Builds the grid for SectionID. Section 0 with a session open lists saved payments,
            // section 0 without one shows the hotlinks, and any other section lists its operators.
            _listChorcut.Clear();
            _buttonNext.Visibled = false;

            // The search buttons are hidden in both section 0 views. The big search is added back
            // only when there is no session.
            if (SectionID == 0)
            {
                _buttonSearchSmall.Visibled = _buttonSearchMedium.Visibled = false;

                if (PersonalPaymentLogic.IsOpenedSession)
                {
                    _paymentsForDeletingSelected = false;
                    _controls.Remove(_buttonSearchBig);

                    // Saved payments are listed only when the package holds at least one.
                    // Otherwise the grid stays empty.
                    if (PersonalPaymentLogic.Package.PersonalPayment != null && PersonalPaymentLogic.Package.PersonalPayment.Length > 0)
                    {
                        if (!_controls.Contains(_butDeleteMyPayments))
                            _controls.Add(_butDeleteMyPayments);

                        _butDeleteMyPayments.Enabled = true;
                        _butDeleteMyPayments.SetText("~Видалення\nреквізитів");
                        _itemIdInMyPayments = 0;

                        List<PersonalPayment> pInf = new List<PersonalPayment>();

                        // Group is rebuilt from scratch on every call. SelectGroupMyPayments and
                        // PersonalPaymentLogic_ItemIsLoaded read it afterwards.
                        PersonalPaymentLogic.Group.Clear();

                        // Saved payments whose item is missing from the dictionary are dropped.
                        // AnywayItem items are kept only if the printer supports all print modes.
                        for (short i = 0; i < PersonalPaymentLogic.Package.PersonalPayment.Length; i++)
                        {
                            var ddd = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(PersonalPaymentLogic.Package.PersonalPayment[i].ItemId);
                            if (ddd != null)
                                if (!ddd.Types.Contains((short)ItemType.AnywayItem) || Commons.IsSupportPrinterAllPrintModes)
                                    pInf.Add(PersonalPaymentLogic.Package.PersonalPayment[i]);
                        }

                        List<ProviderButton> pButtons = new List<ProviderButton>(100);

                        // Payments are grouped by ItemId in place. For each i, later entries with
                        // the same ItemId move into mas and are removed from pInf. For example,
                        // ItemIds [5, 7, 5, 5] give one group for 5 with three payments, then a
                        // single button for 7.
                        for (short i = 0; i < pInf.Count; i++)
                        {
                            List<PersonalPayment> mas = new List<PersonalPayment>();
                            bool addToGroup = false;

                            for (int j = i + 1; j < pInf.Count; j++)
                            {
                                if (pInf[i].ItemId == pInf[j].ItemId)
                                {
                                    addToGroup = true;

                                    if (mas.Count == 0)
                                        mas.Add(pInf[i]);

                                    mas.Add(pInf[j]);
                                    // j-- makes up for RemoveAt, so the entry that slides into
                                    // position j is still compared.
                                    pInf.RemoveAt(j--);
                                }
                            }

                            ProviderButton pButton = null;
                            Item _item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(pInf[i].ItemId);
                            long id = pInf[i].ItemId;

                            if (addToGroup)
                            {
                                // The group is keyed by ItemId and holds all its payments, the
                                // first one included.
                                PersonalPaymentLogic.Group.Add(pInf[i].ItemId, mas);

                                // Items with more than one image get an animated button. Otherwise
                                // the button uses the single image, and falls back to the saved
                                // ItemName when the item is missing.
                                if (_item != null && _item.ImageGroup != null && _item.ImageGroup.Images != null && _item.ImageGroup.Images.Length > 1)
                                    pButton = new ProviderButton(0, 0, _item.ImageGroup.Images, _item.ImageGroup.Interval, "group " + id, false, _item.Name("UA"));
                                else
                                    pButton = new ProviderButton(
                                        0,
                                        0,
                                        _item == null ? pInf[i].ItemName : _item.Image,
                                        "group " + id,
                                        false,
                                        _item == null ? pInf[i].ItemName : _item.Name("UA")
                                    );

                                // id is a loop-local copy, so each button opens its own group.
                                pButton.OnClickButtonAsync += delegate { SelectGroupMyPayments(id); };
                                // A Tag starting with "group" makes InvokedDeleteMyPayments place
                                // no checkbox on this button.
                                pButton.Tag = "group " + (pInf[i].ItemId);
                            }
                            else
                            {
                                PersonalPayment payment = pInf[i];

                                if (_item != null && _item.ImageGroup != null && _item.ImageGroup.Images != null && _item.ImageGroup.Images.Length > 1)
                                    pButton = new ProviderButton(0, 0, _item.ImageGroup.Images, _item.ImageGroup.Interval, id.ToString(), false, _item.Name("UA"));
                                else
                                    pButton = new ProviderButton(
                                        0,
                                        0,
                                        _item == null ? pInf[i].ItemName : _item.Image,
                                        id.ToString(),
                                        false,
                                        _item == null ? pInf[i].ItemName : _item.Name("UA")
                                    );

                                pButton.OnClickButtonAsync += delegate { SelectItem(payment.ItemId, true, payment); };
                                // The Tag is the payment Id, which the marking checkbox copies and
                                // InvokedSelectItem matches against lastPayment.Id.
                                pButton.Tag = pInf[i].Id.ToString();
                            }
                            pButton.Unit = "MyPayments";
                            pButtons.Add(pButton);
                        }
                        // More than 20 buttons shows Next. The first page of 20 is taken below.
                        if (pButtons.Count > 20) _buttonNext.Visibled = true;
                        _buttonsSchorcut = pButtons.ToArray();

                        TakeProvidersPartition(0);
                    }
                }
                else
                {
                    // Without a session, the package is dropped and the delete and cancel buttons
                    // are taken off.
                    _butUndo.Visibled = false;
                    PersonalPaymentLogic.Package = null;

                    _controls.Remove(_butDeleteMyPayments);
                    _butDeleteMyPayments.SetText("~Видалення\nреквізитів");

                    _controls.Remove(_butCancelDeleting);

                    if (!_controls.Contains(_buttonSearchBig))
                        _controls.Add(_buttonSearchBig);

                    _listCheckBoxes.Clear();

                    // The hotlinks are added without TakeProvidersPartition, so they keep the
                    // positions set by CreateHotlinks. _buttonsSchorcut keeps its previous
                    // contents.
                    _listChorcut.AddRange(_buttonsHotlinks);
                }
            }
            else
            {
                _controls.Remove(_butDeleteMyPayments);
                _butDeleteMyPayments.SetText("~Видалення\nреквізитів");

                _controls.Remove(_butCancelDeleting);

                _listCheckBoxes.Clear();
                // Operators of the section. A new ProviderButton array is built on every call.
                _operators = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetOperators(SectionID);

                int _count = _operators.Count();

                _buttonsSchorcut = new ProviderButton[_count];

                // More than 20 operators swaps the big search for the medium one at 452 and shows
                // Next.
                if (_count > 20)
                {
                    _buttonNext.Visibled = true;
                    _buttonSearchMedium.SetPosition(452, 890);
                    _buttonSearchMedium.Visibled = true;
                    _controls.Remove(_buttonSearchBig);
                }
                else
                {
                    if (!_controls.Contains(_buttonSearchBig))
                        _controls.Add(_buttonSearchBig);

                    _buttonSearchMedium.Visibled = false;
                }

                for (int i = 0; i < _count; i++)
                {
                    int index = _operators.ElementAt(i).Id;
                    // An operator counts as enabled unless its status is Blocked.
                    bool enabled = _operators.ElementAt(i).Status == ItemStatus.Blocked ? false : true;
                    Operator _operator = _operators.ElementAt(i);

                    if (_operator != null && _operator.ImageGroup != null && _operator.ImageGroup.Images != null && _operator.ImageGroup.Images.Length > 1)
                        _buttonsSchorcut[i] = new ProviderButton(0, 0, _operator.ImageGroup.Images, _operator.ImageGroup.Interval, "Operator " + index, false, _operator.Name("UA"));
                    else
                        _buttonsSchorcut[i] = new ProviderButton(0, 0, _operator.Image, "Operator " + index, false, _operator.Name("UA"));

                    // index and enabled are loop-local copies, so each button calls SelectOperator
                    // with its own values.
                    _buttonsSchorcut[i].OnClickButtonAsync += delegate { SelectOperator(index, enabled); };
                    _buttonsSchorcut[i].Unit = "MainMenuScreen";
                } //Конец цикла for

                TakeProvidersPartition(0);
            }
        }

        /// <summary>
        /// Shows one page of _buttonsSchorcut starting at fromIndex and records that index. With 20
        /// or fewer buttons, all of them are shown and fromIndex is expected to be 0.
        /// </summary>
        private void TakeProvidersPartition(int fromIndex)
        {
            _listChorcut.Clear();
            _indexFromProviders = fromIndex;

            int x;
            int y;
            int len;

            // With more than 20 buttons, fromIndex + 20 must not exceed the array length.
            // Arrow_Click clamps the last page to length - 20.
            if (_buttonsSchorcut.Length > 20)
                len = fromIndex + 20;
            else
                len = _buttonsSchorcut.Length;

            for (int i = fromIndex; i < len; i++)
            {
                // 4 columns 202 px apart from x 452, and rows 138 px apart from y 200. For
                // example, the 8th button on a page (offset 7) lands at x 452 + 3·202 = 1058 and y
                // 200 + 1·138 = 338.
                x = 452 + (i - fromIndex) % 4 * 202;
                y = 200 + (i - fromIndex) / 4 * 138;

                _buttonsSchorcut[i].SetPosition(x, y);
                _listChorcut.Add(_buttonsSchorcut[i]);
            }
        }

        /// <summary>
        /// Создание кнопок для ярлыков
        /// </summary>
        private void CreateHotlinks()
        {
            // Builds one button per configured hotlink for the Popular view. A hotlink whose
            // target is missing from the dictionary becomes a disabled placeholder.
            var hotlinks = Service.Settings.ApplicationConfig.Instance.Hotlinks.Items.ToList();
            List<Control> items = new List<Control>(20);
            List<string> activeHotlinks = new List<string>();

            for (int i = 0; i < hotlinks.Count; i++)
            {
                int x, y;

                // The first 10 hotlinks fill two columns at x 452 and 654. Later ones fill two
                // more at 856 and 1058, each column set in rows 138 px apart from y 200. For
                // example, i = 11 gives x 1058 and y 200.
                if (i < 10)
                {
                    x = 452 + i % 2 * 202;
                    y = 200 + i / 2 * 138;
                }
                else
                {
                    x = 856 + (i - 10) % 2 * 202;
                    y = 200 + (i - 10) / 2 * 138;
                }

                string imageName = hotlinks[i].Image;
                // Icon buttons (XButtonFlex) are used only when LoaderTextureFont.SdlVersion is
                // set. Otherwise every hotlink becomes a ProviderButton.
                if (!LoaderTextureFont.SdlVersion) imageName = null;

                // The key is the type name plus the id, and only icon hotlinks are recorded.
                // Repeats are therefore skipped only among icon hotlinks, and x and y come from i,
                // so a skipped entry still uses its grid slot.
                if (activeHotlinks.Contains(hotlinks[i].Type.ToString() + hotlinks[i].Id.ToString()))
                    continue;

                if (!string.IsNullOrEmpty(imageName))
                {
                    XButtonFlex button = null;
                    activeHotlinks.Add(hotlinks[i].Type.ToString() + hotlinks[i].Id.ToString());

                    switch (hotlinks[i].Type)
                    {
                        case HotlinkType.Item:
                            Item item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(hotlinks[i].Id);

                            if (item != null)
                                button = new XButtonFlex(x, y, imageName, item.Name(ControlUtils.GlobalLang), item.Id.ToString(), () => SelectItem(item.Id, item.Status == ItemStatus.Active, null));
                            else
                            {
                                // Placeholder for an item id missing from the dictionary. It is
                                // disabled, has no action, and its Tag becomes null below.
                                button = new XButtonFlex(x, y, "item " + hotlinks[i].Id + imageName, hotlinks[i].Id.ToString(), "unknownHotlink", null);
                                button.Enabled = false;
                            }

                            button.Tag = item;
                            break;

                        case HotlinkType.Operator:
                            // SingleOrDefault throws if two operators share the id, so ids must be
                            // unique in the dictionary.
                            Operator oper = Service.Settings.ApplicationConfig.Instance.Dictionaries.Dictionary.Operators.SingleOrDefault(h => h.Id == hotlinks[i].Id);

                            if (oper != null)
                            {
                                // The same rule as the section grid: disabled only when Blocked.
                                bool enabled = oper.Status == ItemStatus.Blocked ? false : true;
                                button = new XButtonFlex(x, y, imageName, oper.Name(ControlUtils.GlobalLang.ToString()), oper.Id.ToString(), () => SelectOperator(oper.Id, enabled));
                            }
                            else
                            {
                                button = new XButtonFlex(x, y, "operator " + hotlinks[i].Id + imageName, hotlinks[i].Id.ToString(), "unknownHotlink", null);
                                button.Enabled = false;
                            }

                            button.Tag = oper;
                            break;

                        case HotlinkType.Service:
                            Entities.Service svc = Service.Settings.ApplicationConfig.Instance.Dictionaries.Dictionary.Services.SingleOrDefault(h => h.Id == hotlinks[i].Id);

                            if (svc != null)
                                button = new XButtonFlex(x, y, imageName, svc.Name(ControlUtils.GlobalLang), svc.Id.ToString(), () => SelectService(svc.Id, svc.Status == ItemStatus.Active));
                            else
                            {
                                button = new XButtonFlex(x, y, "service " + hotlinks[i].Id + imageName, hotlinks[i].Id.ToString(), "unknownHotlink", null);
                                button.Enabled = false;
                            }

                            button.Tag = svc;
                            break;

                        case HotlinkType.Group:
                            // Groups are looked up by TemplateId, and the button passes that id on
                            // to SelectGroup.
                            TemplateGroup group = Service.Settings.ApplicationConfig.Instance.Dictionaries.Dictionary.Groups.SingleOrDefault(h => h.TemplateId == hotlinks[i].Id);

                            if (group != null)
                                button = new XButtonFlex(x, y, imageName, group.Image, group.TemplateId.ToString(), () => SelectGroup(group.TemplateId));
                            else
                            {
                                button = new XButtonFlex(x, y, "group " + hotlinks[i].Id + imageName, hotlinks[i].Id.ToString(), "unknownHotlink", null);
                                button.Enabled = false;
                            }

                            break;
                    }

                    button.Unit = hotlinks[i].Type.ToString();
                    items.Add(button);
                }
                else //Если нет иконки
                {
                    ProviderButton button = null;

                    switch (hotlinks[i].Type)
                    {
                        case HotlinkType.Item:
                            Item item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(hotlinks[i].Id);

                            if (item != null)
                            {
                                // With no icon, the button shows the item's images: animated when
                                // there is more than one, else the single image.
                                if (item.ImageGroup != null && item.ImageGroup.Images != null && item.ImageGroup.Images.Length > 1)
                                    button = new ProviderButton(x, y, item.ImageGroup.Images, item.ImageGroup.Interval, item.Id.ToString(), false, item.Name("UA"));
                                else
                                    button = new ProviderButton(x, y, item.Image, item.Id.ToString(), false, item.Name("UA"));

                                button.OnClickButtonAsync += obj => SelectItem(item.Id, item.Status == ItemStatus.Active, null);
                            }
                            else
                            {
                                // Placeholder labelled "item <id>", disabled and without a click
                                // handler.
                                button = new ProviderButton(x, y, "item " + hotlinks[i].Id, "unknownHotlink", false, "item " + hotlinks[i].Id);
                                button.Enabled = false;
                            }
                            button.Tag = item;
                            break;

                        case HotlinkType.Operator:
                            Operator oper = Service.Settings.ApplicationConfig.Instance.Dictionaries.Dictionary.Operators.SingleOrDefault(h => h.Id == hotlinks[i].Id);

                            if (oper != null)
                            {
                                bool enabled = oper.Status == ItemStatus.Blocked ? false : true;

                                if (oper.ImageGroup != null && oper.ImageGroup.Images != null && oper.ImageGroup.Images.Length > 1)
                                    button = new ProviderButton(x, y, oper.ImageGroup.Images, oper.ImageGroup.Interval, oper.Id.ToString(), false, oper.Name("UA"));
                                else
                                    button = new ProviderButton(x, y, oper.Image, oper.Id.ToString(), false, oper.Name("UA"));

                                button.OnClickButtonAsync += obj => SelectOperator(oper.Id, enabled);
                            }
                            else
                            {
                                button = new ProviderButton(x, y, "operator " + hotlinks[i].Id, "unknownHotlink", false, "operator " + hotlinks[i].Id);
                                button.Enabled = false;
                            }
                            button.Tag = oper;
                            break;

                        case HotlinkType.Service:
                            Entities.Service service = Service.Settings.ApplicationConfig.Instance.Dictionaries.Dictionary.Services.SingleOrDefault(h => h.Id == hotlinks[i].Id);

                            if (service != null)
                            {
                                if (service.ImageGroup != null && service.ImageGroup.Images != null && service.ImageGroup.Images.Length > 1)
                                    button = new ProviderButton(x, y, service.ImageGroup.Images, service.ImageGroup.Interval, service.Id.ToString(), false, service.Name("UA"));
                                else
                                    button = new ProviderButton(x, y, service.Image, service.Id.ToString(), false, service.Name("UA"));

                                button.OnClickButtonAsync += obj => SelectService(service.Id, service.Status == ItemStatus.Active);
                            }
                            else
                            {
                                button = new ProviderButton(x, y, "service " + hotlinks[i].Id, "unknownHotlink", false, "service " + hotlinks[i].Id);
                                button.Enabled = false;
                            }
                            button.Tag = service;
                            break;

                        case HotlinkType.Group:
                            TemplateGroup group = Service.Settings.ApplicationConfig.Instance.Dictionaries.Dictionary.Groups.SingleOrDefault(h => h.TemplateId == hotlinks[i].Id);

                            if (group != null)
                            {
                                // Group buttons without an icon show group.Image with the fixed
                                // label "group".
                                button = new ProviderButton(x, y, group.Image, group.TemplateId.ToString(), false, "group");
                                button.OnClickButtonAsync += obj => SelectGroup(group.TemplateId);
                            }
                            else
                            {
                                button = new ProviderButton(x, y, "group " + hotlinks[i].Id, "unknownHotlink", false, "group");
                                button.Enabled = false;
                            }

                            break;
                    }

                    if (hotlinks[i] != null)
                    {
                        button.Unit = hotlinks[i].Type.ToString();
                        items.Add(button);
                    }
                }
            }

            // Kept for the whole life of the screen and reused by GetOperators each time the
            // Popular view is shown without a session.
            _buttonsHotlinks = items.ToArray();
        }

        /// <summary>
        /// Moves the grid by one page of 20. It also shows or hides the arrows, and switches
        /// between the small and medium search buttons when one of them is visible.
        /// </summary>
        public void Arrow_Click(string vector)
        {
            switch (vector)
            {
                case "next": //Next
                    _butUndo.Visibled = false;

                    // The next page is the last one when fewer than 21 buttons remain after it.
                    // That page is aligned to the end. For example, with 45 buttons the pages
                    // start at 0, then 20, then 25 (showing 25 to 44).
                    if (_indexFromProviders + 41 > _buttonsSchorcut.Length)
                    {
                        _buttonNext.Visibled = false;

                        TakeProvidersPartition(_buttonsSchorcut.Length - 20);
                    }
                    else
                    {
                        TakeProvidersPartition(_indexFromProviders + 20);
                    }

                    // Undo is hidden while paged forward and shown again when Prev returns to the
                    // first page.
                    _buttonPrev.Visibled = true;

                    // Both arrows visible puts the small search at 726. When only Prev is left,
                    // the medium search moves to 726.
                    if (_buttonSearchSmall.Visibled || _buttonSearchMedium.Visibled)
                    {
                        if (_buttonNext.Visibled)
                        {
                            _buttonSearchMedium.Visibled = false;
                            _buttonSearchSmall.Visibled = true;
                        }
                        else
                        {
                            _buttonSearchSmall.Visibled = false;
                            _buttonSearchMedium.SetPosition(726, 890);
                            _buttonSearchMedium.Visibled = true;
                        }
                    }
                    break;

                case "prev": //Prev
                    // Stepping back to index 0 or below shows the first page. For example, from
                    // index 25 the next Prev goes to 5, and from 5 to 0.
                    if (_indexFromProviders - 20 <= 0)
                    {
                        _buttonPrev.Visibled = false;

                        if (_story.Count > 0)
                            _butUndo.Visibled = true;

                        TakeProvidersPartition(0);
                    }
                    else
                        TakeProvidersPartition(_indexFromProviders - 20);

                    _buttonNext.Visibled = true;

                    // The mirror of the Next case: both arrows visible uses the small search, and
                    // only Next visible puts the medium search back at 452.
                    if (_buttonSearchSmall.Visibled || _buttonSearchMedium.Visibled)
                    {
                        if (_buttonPrev.Visibled)
                        {
                            _buttonSearchMedium.Visibled = false;
                            _buttonSearchSmall.Visibled = true;
                        }
                        else
                        {
                            _buttonSearchSmall.Visibled = false;
                            _buttonSearchMedium.SetPosition(452, 890);
                            _buttonSearchMedium.Visibled = true;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// The first press enters marking mode: it places checkboxes, hides navigation, adds Cancel
        /// and disables itself until a checkbox is ticked. A press while in that mode asks for
        /// confirmation, and RemovePayments receives the answer.
        /// </summary>
        private void InvokedDeleteMyPayments()
        {
            string text = _butDeleteMyPayments.GetText();

            if (!_paymentsForDeletingSelected)
            {
                _paymentsForDeletingSelected = true;

                _listCheckBoxes.Clear();

                _forMarking = true;

                _butDeleteMyPayments.SetText("~Видалити реквізити");

                _controls.Add(_butCancelDeleting);
                _butDeleteMyPayments.Enabled = false;

                _buttonPrev.Visibled = _buttonNext.Visibled = false;
                _butUndo.Visibled = false;

                // One checkbox is placed for each saved payment shown on the current page.
                for (ushort i = 0; i < _listChorcut.Count; i++)
                {
                    // Every grid button built for the saved-payment views is a ProviderButton with
                    // a string Tag, and this cast relies on that.
                    string tag = (string)((ProviderButton)_listChorcut[i]).Tag;

                    // Group buttons and tags that are null or "0" get no checkbox, because they
                    // stand for no single payment.
                    if (tag == null || tag == "0" || tag.StartsWith("group"))
                        continue;

                    Vector2 xy = new Vector2(_listChorcut[i].Rect.X, _listChorcut[i].Rect.Y);
                    // The checkbox sits near the button's top-right corner, 157 px right of its
                    // left edge and 5 px above it.
                    ExtendedCheckBox cb = new ExtendedCheckBox((int)xy.X + 157, (int)xy.Y - 5, false);
                    cb.Tag = tag;
                    _listCheckBoxes.Add(cb);
                }
            }
            else
            {
                // The wording depends on where the user is: the top list (id 0) or inside one
                // saved-payment group.
                if (_itemIdInMyPayments == 0)
                {
                    MessageBox.Show(
                        SharedElements.MessageBoxTitle,
                        "~Ви дійсно хочете видалити\nзі списку своїх платежів\nреквізити вибраних послуг?",
                        MessageBoxButtons.YesNo,
                        RemovePayments,
                        6000
                    );
                }
                else
                {
                    MessageBox.Show(
                        SharedElements.MessageBoxTitle,
                        "~Ви дійсно хочете\nвидалити вибрані реквізити?",
                        MessageBoxButtons.YesNo,
                        RemovePayments,
                        6000
                    );
                }
            }
        }

        /// <summary>
        /// Leaves marking mode without deleting, and restores the paging and undo buttons from the
        /// current page position and history.
        /// </summary>
        private void InvokedCancelDeleteMyPayments()
        {
            _paymentsForDeletingSelected = false;

            _listCheckBoxes.Clear();

            _butDeleteMyPayments.SetText("~Видалення\nреквізитів");
            _butDeleteMyPayments.Enabled = true;

            _controls.Remove(_butCancelDeleting);

            // Next comes back only if more than 20 buttons remain from the current index. Prev
            // comes back only if the page is not the first.
            if (_buttonsSchorcut.Length - _indexFromProviders > 20)
                _buttonNext.Visibled = true;

            if (_indexFromProviders > 0)
                _buttonPrev.Visibled = true;

            if (_story.Count > 0)
                _butUndo.Visibled = true;

            _forMarking = false;
        }

       
        /// <summary>
        /// Called when leaving the page. Only the NFC handlers attached in Initialize are detached;
        /// OnProcessFinished stays subscribed.
        /// </summary>
        internal override void Remove(InterfacePage nextPage)
        {
            if (Engine.Equipment.Instance.NfcReader != null)
            {
                Engine.Equipment.Instance.NfcReader.OnBeginRead -= NfcReader_OnBeginRead;
                Engine.Equipment.Instance.NfcReader.OnCardReceived -= NfcReader_OnCardReceived;
            }
        }

        /// <summary>
        /// Passes taps to the controls each frame: first the fixed controls, then the section
        /// buttons, then the grid. All input is ignored while a screenshot is pending.
        /// </summary>
        internal override void Update(GameTime gameTime)
        {
            if (_makingScreenShot)
                return;

            #region Controls.Click

            // A null control is logged with all control names, reported to monitoring with the
            // point version, and removed. The remaining controls are skipped for this frame.
            for (ushort j = 0; j < _controls.Count; j++)
            {
                if (_controls[j] == null)
                {
                    StringBuilder res = new StringBuilder();

                    for (ushort i = 0; i < _controls.Count; i++)
                    {
                        if (_controls[i] != null)
                            res.Append(_controls[i].Name).Append(Environment.NewLine);
                        else
                            res.Append("null").Append(Environment.NewLine);
                    }

                    Service.Loging.Logs.AppError.Warning("Один из контролов = NULL :" + Environment.NewLine + res);

                    ClientMQ.Instance.Send(
                        EventCreator.ClientMonitoring,
                        EventType.PaymentProcessingError,
                        "Помилка в " + Service.Settings.ApplicationConfig.Instance.Point.Version + ": " + res
                    );

                    _controls.RemoveAt(j);
                    return;
                }

                _controls[j].ClickInControl();
            }

            foreach (var category in _sectionButtons)
            {
                category.ClickInControl();
            }

            // Exceptions from grid buttons are logged so that one failing button does not stop the
            // frame.
            try
            {
                for (ushort j = 0; j < _listChorcut.Count; j++)
                {
                    _listChorcut[j].ClickInControl();
                }
            }
            catch (Exception ex)
            {
                Service.Loging.Logs.AppError.Warning(ex.ToString());
            }

            #endregion
        }

        /// <summary>
        /// Runs the deferred actions first, so a click from the last Update takes effect before
        /// drawing. Then it draws the banner or residue panel, controls, grid, checkboxes, a
        /// test-mode watermark, and the color pulse of the primary service button.
        /// </summary>
        internal override void Draw(GameTime gameTime)
        {
            #region Draw

            // The banner moves to the next frame once more than _bannerInterval ms have passed
            // since the last change.
            if (GraphicInstance.TotalMilliseconds - _lastChangeBannerTime > _bannerInterval)
            {
                _banner = LoaderTextureFont.GetNextFrameBanner();
                _lastChangeBannerTime = GraphicInstance.TotalMilliseconds;
            }

            #region invokers

            // Checked in this fixed order, so an action queued by an earlier one runs in the same
            // frame. For example, a group with one operator queues SelectOperator, and that runs
            // just below.
            if (_delegateSelectGroupOper != null)
            {
                _delegateSelectGroupOper.Invoke();
                _delegateSelectGroupOper = null;
            }

            if (_delegateSelectGroupOwnPayments != null)
            {
                _delegateSelectGroupOwnPayments.Invoke();
                _delegateSelectGroupOwnPayments = null;
            }

            if (_delegateSelectOper != null)
            {
                _delegateSelectOper.Invoke();
                _delegateSelectOper = null;
            }

            if (_delegateSelectService != null)
            {
                _delegateSelectService.Invoke();
                _delegateSelectService = null;
            }

            if (_delegateSelectItem != null)
            {
                _delegateSelectItem.Invoke();
                _delegateSelectItem = null;
            }

            if (_delegateWithoutArguments != null)
            {
                _delegateWithoutArguments.Invoke();
                _delegateWithoutArguments = null;
            }

            #endregion

            // Set by the background task from Initialize. The screenshot is taken here on the
            // drawing thread, and the flag is then cleared.
            if (_beginCreateCanvas)
            {
                Commons.CreateScreenShot();
                _beginCreateCanvas = false;
            }

            // While the basket has a residue, the residue selection panel is drawn in place of the
            // banner.
            if (PaymentLogicBasket.Residue > 0)
                SelectResidue.Instance.DrawShared();
            else
            {
                if (_banner != null)
                {
                    int position = 0;

                    // Frames are laid left to right from x 0, each starting where the previous one
                    // ended.
                    for (int i = 0; i < _banner.Length; i++)
                    {
                        GraphicInstance.SpriteBatch.Draw(_banner[i], new Vector2(position, 100), Color.White);
                        position += _banner[i].Width;
                    }
                }
            }

            // The same null-control handling as in Update. The return skips the rest of this
            // frame's drawing.
            for (int j = 0; j < _controls.Count; j++)
            {
                if (_controls[j] == null)
                {
                    StringBuilder res = new StringBuilder();

                    for (ushort i = 0; i < _controls.Count; i++)
                    {
                        if (_controls[i] != null)
                            res.Append(_controls[i].Name).Append(Environment.NewLine);
                        else
                            res.Append("null").Append(Environment.NewLine);
                    }

                    Service.Loging.Logs.AppError.Warning("Один из контролов = NULL :" + Environment.NewLine + res);

                    ClientMQ.Instance.Send(
                        EventCreator.ClientMonitoring,
                        EventType.PaymentProcessingError,
                        "Помилка в " + Service.Settings.ApplicationConfig.Instance.Point.Version + ": " + res
                    );

                    _controls.RemoveAt(j);
                    return;
                }

                _controls[j].Draw(GraphicInstance.SpriteBatch);
            }

            _buttonPopular.Draw(GraphicInstance.SpriteBatch);

            for (byte i = 0; i < _sectionButtons.Length; i++)
            {
                _sectionButtons[i].Draw(GraphicInstance.SpriteBatch);
            }

            // Категории ярлыков и операторы
            for (ushort i = 0; i < _listChorcut.Count; i++)
            {
                _listChorcut[i].Draw(GraphicInstance.SpriteBatch);
            }

            // Чек-боксы у реквизитов
            if (_listCheckBoxes.Count > 0)
            {
                // Only checkboxes with X between 452 and 1250 are drawn. The loop stops at the
                // first one past 1250, so it relies on the list being in grid order.
                for (int i = 0; i < _listCheckBoxes.Count; i++)
                {
                    if (_listCheckBoxes[i].Rect.X < 452)
                        continue;
                    else if (_listCheckBoxes[i].Rect.X > 1250)
                        break;

                    _listCheckBoxes[i].Draw(GraphicInstance.SpriteBatch);
                }
            }

            // When the dev server is in use, a faint red "test mode" text is drawn ten times along
            // a diagonal, stepping 80 px right and 106 px down each time.
            if (Service.Settings.ApplicationConfig.Instance.NetworkSettings.UsedServer == ServerInterface.Dev)
            {
                for (int i = 0; i < 10; i++)
                    GraphicInstance.SpriteBatch.DrawString(Fonts.OpenSans43, "ТЕСТОВИЙ РЕЖИМ", new Vector2(i * 80, i * 106), Color.FromNonPremultiplied(255, 0, 0, 50));
            }

            // A cycle repeats every 8000 ms. animationTick = elapsed % 8000 / 3000 runs from 0 to
            // about 2.67, and only its first 3000 ms (tick ≤ 1) are animated.
            if (_buttonPrimaryService != null)
            {
                // Анимация цвета кнопки: 3 секунды перекрашивания, затем пауза до конца 8-секундного цикла
                float animationTick = (float)(gameTime.TotalGameTime.TotalMilliseconds % 8000 / 3000);

                // The cycle has four quarters of 750 ms. The color moves toward dark teal (24, 94,
                // 103) and back, then toward light teal (45, 172, 187) and back. For example, 375
                // ms gives a tick of 0.125 and a weight of 0.5, halfway to dark teal. At a tick of
                // 1 the weight is 0, which leaves the theme color for the rest of the cycle.
                if (animationTick <= 1)
                {
                    if (animationTick > 0.75f)
                    {
                        _buttonPrimaryService.UsualBackColor = Color.Lerp(
                            Theme.Instance.GetUsualButtonBg(ButtonPurpose.Main),
                            new Color(45, 172, 187),
                            1 - (animationTick - 0.75f) * 4f
                        );
                    }
                    else if (animationTick > 0.5f)
                    {
                        _buttonPrimaryService.UsualBackColor = Color.Lerp(
                            Theme.Instance.GetUsualButtonBg(ButtonPurpose.Main),
                            new Color(45, 172, 187),
                            (animationTick - 0.5f) * 4f
                        );
                    }
                    else if (animationTick > 0.25f)
                    {
                        _buttonPrimaryService.UsualBackColor = Color.Lerp(
                            Theme.Instance.GetUsualButtonBg(ButtonPurpose.Main),
                            new Color(24, 94, 103),
                            1 - (animationTick - 0.25f) * 4f
                        );
                    }
                    else
                    {
                        _buttonPrimaryService.UsualBackColor = Color.Lerp(
                            Theme.Instance.GetUsualButtonBg(ButtonPurpose.Main),
                            new Color(24, 94, 103),
                            animationTick * 4f
                        );
                    }
                }
            }

            #endregion
        }

        #endregion

        #region Public clicks

        /// <summary>
        /// Выбор группы операторов
        /// </summary>
        public void SelectGroup(long idGroup)
        {
            // Only queues the action. The next Draw runs InvokedSelectGroup.
            _delegateSelectGroupOper = () => InvokedSelectGroup(idGroup);
        }

        /// <summary>
        /// Shows a group's operators followed by its items. An empty group does nothing, and a
        /// group with one entry opens that entry directly without adding a history level.
        /// </summary>
        private void InvokedSelectGroup(long idGroup)
        {
            _operators = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetGroupOperators(idGroup);
            _items = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetGroupItems(idGroup);

            _buttonPrev.Visibled = _buttonNext.Visibled = false;

            int countOperators = _operators.Count();
            int countItems = _items.Count();

            if (countOperators == 0 && countItems == 0)
                return;

            // One entry in total skips the grid. The operator or item is passed on as enabled only
            // when its status is Active.
            if (countOperators + countItems == 1)
            {
                if (countOperators == 1)
                    SelectOperator(_operators.ElementAt(0).Id, _operators.ElementAt(0).Status == ItemStatus.Active);
                else
                    SelectItem(_items.ElementAt(0).Id, _items.ElementAt(0).Status == ItemStatus.Active, null);
            }
            else
            {
                _controls.Remove(_buttonSearchBig);
                _listChorcut.Clear();

                _buttonsSchorcut = new ProviderButton[(countOperators + countItems)];

                if (countOperators + countItems > 20)
                    _buttonNext.Visibled = true;

                // The current view is pushed only for a real grid, so Undo returns past any
                // single-entry shortcuts.
                if (_lastAction != null)
                    _story.Push(_lastAction);

                _lastAction = () => SelectGroup(idGroup);

                //Перечисление операторов
                for (int i = 0; i < countOperators; i++)
                {
                    Operator _operator = _operators.ElementAt(i);
                    int id = _operator.Id;
                    bool active = _operator.Status != ItemStatus.Blocked;
                    ItemStatus status = _operator.Status;

                    if (_operator.ImageGroup != null && _operator.ImageGroup.Images != null && _operator.ImageGroup.Images.Length > 1)
                        _buttonsSchorcut[i] = new ProviderButton(0, 0, _operator.ImageGroup.Images, _operator.ImageGroup.Interval, id.ToString(), false, _operator.Name("UA"));
                    else
                        _buttonsSchorcut[i] = new ProviderButton(0, 0, _operator.Image, id.ToString(), false, _operator.Name("UA"));

                    // status is a loop-local copy, so the button passes Active or not for its own
                    // operator.
                    _buttonsSchorcut[i].OnClickButtonAsync += delegate { SelectOperator(id, status == ItemStatus.Active); };
                    _buttonsSchorcut[i].Unit = "Service";
                }

                //Перечисление предметов
                for (int i = 0; i < countItems; i++)
                {
                    Item item = _items.ElementAt(i);
                    int id = item.Id;
                    bool active = item.Status != ItemStatus.Blocked;
                    ItemStatus status = item.Status;

                    if (item.ImageGroup != null && item.ImageGroup.Images != null && item.ImageGroup.Images.Length > 1)
                        _buttonsSchorcut[i + countOperators] = new ProviderButton(0, 0, item.ImageGroup.Images, item.ImageGroup.Interval, id.ToString(), false, item.Name("UA"));
                    else
                        _buttonsSchorcut[i + countOperators] = new ProviderButton(0, 0, item.Image, id.ToString(), false, item.Name("UA"));

                    // Items sit after the operators, at offset countOperators in the same array.
                    _buttonsSchorcut[i + countOperators].OnClickButtonAsync += delegate { SelectItem(id, status == ItemStatus.Active, null); };
                    _buttonsSchorcut[i + countOperators].Unit = "Service";
                }

                TakeProvidersPartition(0);

                _butUndo.Visibled = true;
            }
        }

        /// <summary>
        /// Выбор группы операторов для группы ярлыков Мои платежи
        /// </summary>
        public void SelectGroupMyPayments(long idGroup)
        {
            // If the first payment's item is missing from the local dictionary, the Wait page is
            // shown and the item is loaded. PersonalPaymentLogic_ItemIsLoaded then returns to the
            // start page for a grouped item. The group must exist in Group with at least one
            // payment.
            if (Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem((int)PersonalPaymentLogic.Group[idGroup][0].ItemId) == null)
            {
                Dictionary<string, object> dic = new Dictionary<string, object>(2);
                dic.Add("waitingType", WaitingType.ItemLoading);
                dic.Add("title", "~Завантаження оператора");

                InterfaceSettings.SetCurentPage(InterfacePage.Wait, dic);

                PersonalPaymentLogic.LoadItem(PersonalPaymentLogic.Group[idGroup][0]);
            }
            else
                _delegateSelectGroupOwnPayments = () => InvokedSelectGroupMyPayments(idGroup);
        }

        /// <summary>
        /// Lists the payments of one saved-payment group. Each button shows up to five requisites,
        /// with masked characters replaced by '*'. Taps are ignored in marking mode.
        /// </summary>
        private void InvokedSelectGroupMyPayments(long idGroup)
        {
            if (_forMarking)
                return;

            _controls.Remove(_buttonSearchBig);

            _itemIdInMyPayments = idGroup;

            _buttonPrev.Visibled = _buttonNext.Visibled = false;

            if (PersonalPaymentLogic.Group.ContainsKey(idGroup) && PersonalPaymentLogic.Group[idGroup].Count > 0)
            {
                if (_lastAction != null)
                    _story.Push(_lastAction);

                _lastAction = () => SelectGroupMyPayments(idGroup);

                List<PersonalPayment> req = PersonalPaymentLogic.Group[idGroup];
                int lenght = req.Count;

                _buttonsSchorcut = new ProviderButton[lenght];

                for (int i = 0; i < lenght; i++)
                {
                    PersonalPayment payment = req[i];
                    ushort id = payment.ItemId;

                    Action del = () => SelectItem(id, true, payment);
                    StringBuilder sb = new StringBuilder(100);

                    // The item must be in the dictionary, because GetItem(id) is dereferenced
                    // directly.
                    Entities.InputField[] itemInfo = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(id).InputFields.ToArray();

                    for (ushort j = 0; j < req[i].Requisites.Length; j++)
                    {
                        // Requisites beyond the item's input fields are not shown.
                        if (j + 1 > itemInfo.Length)
                        {
                            break;
                        }

                        // A mask with '?' hides characters. A character equal to the requisite
                        // character is copied, '?' becomes '*', '*' copies the character, and any
                        // other mask character is skipped without moving through the requisite.
                        // For example, mask "??-**" with "1234" first loses its dashes to "??**"
                        // (the mask is longer) and gives "**34".
                        if (!string.IsNullOrEmpty(itemInfo[j].Mask) && itemInfo[j].Mask.Contains("?"))
                        {
                            string mask;

                            if (itemInfo[j].Mask.Length > req[i].Requisites[j].Length)
                                mask = itemInfo[j].Mask.Replace("-", string.Empty);
                            else
                                mask = itemInfo[j].Mask;

                            for (byte maskInd = 0, reqInd = 0; maskInd < mask.Length; maskInd++)
                            {
                                if (mask[maskInd] == req[i].Requisites[j][reqInd])
                                {
                                    sb.Append(req[i].Requisites[j][reqInd]);
                                    reqInd++;
                                }
                                else
                                {
                                    if (mask[maskInd] == '?')
                                    {
                                        sb.Append("*");
                                        reqInd++;
                                    }
                                    else if (mask[maskInd] == '*')
                                    {
                                        sb.Append(req[i].Requisites[j][reqInd]);
                                        reqInd++;
                                    }
                                }
                            }
                            sb.Append('\n');
                        }
                        else
                        {
                            sb.Append(req[i].Requisites[j]).Append('\n');
                        }

                        // At most five requisites (j from 0 to 4) are shown per button.
                        if (j == 4)
                            break;
                    }

                    string displayRequisites = sb.ToString();
                    // Removes the trailing newline added after the last requisite.
                    displayRequisites = displayRequisites.Substring(0, displayRequisites.Length - 1);

                    // No image: the button shows only the requisite text, and its Tag is the
                    // payment Id, so marking mode can tick it.
                    _buttonsSchorcut[i] = new ProviderButton(0, 0, null, id.ToString(), false, displayRequisites);
                    _buttonsSchorcut[i].OnClickButtonAsync += obj => del();
                    // The text is centred vertically in a 140-px button: (140 - lines × line
                    // height) / 2, with at most 5 lines. For example, 3 lines of 17 px give (140 -
                    // 51) / 2 = 44.
                    _buttonsSchorcut[i].PropertyText(Fonts.OpenSans12, Color.Black);
                    //Вертикальное центрирование текста
                    _buttonsSchorcut[i].SetPosText_Y1((140 - ((req[i].Requisites.Length > 5 ? 5 : req[i].Requisites.Length) * (int)(Fonts.OpenSans12.MeasureString("A").Y))) / 2);
                    _buttonsSchorcut[i].Unit = "MyPayments";
                    _buttonsSchorcut[i].Tag = req[i].Id.ToString();
                    _buttonsSchorcut[i].Name = "Item " + id;
                }

                if (lenght > 20)
                    _buttonNext.Visibled = true;

                TakeProvidersPartition(0);

                _butUndo.Visibled = true;

                if (!_controls.Contains(_butDeleteMyPayments))
                    _controls.Add(_butDeleteMyPayments);
            }
        }

        /// <summary>
        /// Выбор оператора
        /// </summary>
        public void SelectOperator(int idOp, bool enabled)
        {
            // Only queues the action. The next Draw runs InvokedSelectOperator, and it can queue
            // SelectService for the same frame.
            _delegateSelectOper = () => InvokedSelectOperator(idOp, enabled);
        }

        /// <summary>
        /// Lists an operator's services, or goes straight to the only one. An operator with no
        /// services leaves the screen as it was. The enabled argument is only stored in the history
        /// action.
        /// </summary>
        private void InvokedSelectOperator(int idOp, bool enabled)
        {
            _services = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetServices(idOp);

            int count = _services.Count();

            if (count == 0)
                return;

            _buttonNext.Visibled = _buttonPrev.Visibled = false;
            _controls.Remove(_buttonSearchBig);
            _buttonSearchSmall.Visibled = _buttonSearchMedium.Visibled = false;

            if (count == 1)
                SelectService(_services.ElementAt(0).Id, _services.ElementAt(0).Status == ItemStatus.Active);
            else
            {
                if (_lastAction != null)
                    _story.Push(_lastAction);

                _lastAction = () => SelectOperator(idOp, enabled);

                _listChorcut.Clear();

                short width = 452;

                _buttonsSchorcut = new ProviderButton[count];

                for (int i = 0; i < count; i++)
                {
                    Entities.Service service = _services.ElementAt(i);
                    int id = service.Id;
                    bool active = service.Status == ItemStatus.Blocked ? false : true;
                    // Positions are set here from the same 4×5 grid formula.
                    // TakeProvidersPartition below repositions only when there are more than 20
                    // services.
                    int x = i % 4 * 202 + width;
                    int y = i / 4 * 138 + 200;

                    if (service.ImageGroup != null && service.ImageGroup.Images != null && service.ImageGroup.Images.Length > 1)
                        _buttonsSchorcut[i] = new ProviderButton(x, y, service.ImageGroup.Images, service.ImageGroup.Interval, "Service " + id.ToString(), false, service.Name("UA"));
                    else
                        _buttonsSchorcut[i] = new ProviderButton(x, y, service.Image, "Service " + id, false, service.Name("UA"));

                    _buttonsSchorcut[i].OnClickButtonAsync += delegate { SelectService(id, active); };
                    _buttonsSchorcut[i].Unit = "MainMenuScreen";
                    _listChorcut.Add(_buttonsSchorcut[i]);
                }

                // With more than 20 services, _listChorcut, which held every button, is cut down
                // to the first page. Otherwise all buttons stay as added above.
                if (count > 20)
                {
                    TakeProvidersPartition(0);
                    _buttonNext.Visibled = true;
                }

                _butUndo.Visibled = true;
            }
        }

        /// <summary>
        /// Выбор сервиса
        /// </summary>
        public void SelectService(int idService, bool enabled)
        {
            // Only queues the action. The next Draw runs InvokedSelectService, which can queue
            // SelectItem for the same frame.
            _delegateSelectService = () => InvokedSelectService(idService, enabled);
        }

        /// <summary>
        /// Lists a service's items, or goes straight to the only one. No items leaves the screen as
        /// it was.
        /// </summary>
        private void InvokedSelectService(int idService, bool enabled)
        {
            // Materialized once, so the Count and ElementAt calls below do not query the
            // dictionary again.
            _items = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItems(idService).ToArray();

            int count = _items.Count();

            if (count == 0)
                return;

            _buttonPrev.Visibled = _buttonNext.Visibled = false;
            _controls.Remove(_buttonSearchBig);

            if (count == 1)
                SelectItem(_items.ElementAt(0).Id, _items.ElementAt(0).Status == ItemStatus.Active, null);
            else
            {
                if (_lastAction != null)
                    _story.Push(_lastAction);

                _lastAction = () => SelectService(idService, enabled);

                _listChorcut.Clear();

                _buttonsSchorcut = new ProviderButton[count];

                short width = 452;
                for (int i = 0; i < count; i++)
                {
                    Item item = _items.ElementAt(i);
                    int id = item.Id;
                    bool itemEnabled = item.Status == ItemStatus.Blocked ? false : true;
                    int x = i % 4 * 202 + width;
                    int y = i / 4 * 138 + 200;

                    if (item.ImageGroup != null && item.ImageGroup.Images != null && item.ImageGroup.Images.Length > 1)
                        _buttonsSchorcut[i] = new ProviderButton(x, y, item.ImageGroup.Images, item.ImageGroup.Interval, "Item " + id.ToString(), false, item.Name("UA"));
                    else
                        _buttonsSchorcut[i] = new ProviderButton(x, y, item.Image, "Item " + id, false, item.Name("UA"));

                    _buttonsSchorcut[i].OnClickButtonAsync += delegate { SelectItem(id, itemEnabled, null); };
                    _buttonsSchorcut[i].Unit = "MainMenuScreen";
                    _listChorcut.Add(_buttonsSchorcut[i]);
                }

                if (count > 20)
                {
                    TakeProvidersPartition(0);
                    _buttonNext.Visibled = true;
                }

                _butUndo.Visibled = true;
            }
        }

        /// <summary>
        /// Выбор предмета
        /// </summary>
        public void SelectItem(int id, bool enabled, PersonalPayment lastPayment)
        {
            // Only queues the action. The next Draw runs InvokedSelectItem.
            _delegateSelectItem = () => InvokedSelectItem(id, enabled, lastPayment);
        }

        /// <summary>
        /// Opens a payment for an item after a chain of checks: marking mode, id redirect,
        /// dictionary lookup, basket rules, voucher, pay-type match, validator or POS availability,
        /// and operator/service status. It also checks washing and coffee equipment, then picks the
        /// next page. Any failed check shows a message or logs, and returns without changing page.
        /// </summary>
        private async void InvokedSelectItem(int id, bool enabled, PersonalPayment lastPayment)
        {
            // In marking mode, a tap on a saved payment only toggles its checkbox. Delete is
            // enabled while at least one box is ticked and disabled when the last one is cleared.
            if (_forMarking)
            {
                if (lastPayment != null)
                {
                    ExtendedCheckBox checkBox = _listCheckBoxes.FirstOrDefault(x => x.Tag is string && x.Tag.ToString() == lastPayment.Id.ToString());

                    if (checkBox != null)
                    {
                        if (checkBox.Checked)
                        {
                            checkBox.Checked = false;

                            for (byte i = 0; i < _listCheckBoxes.Count; i++)
                            {
                                if (_listCheckBoxes[i].Checked)
                                    return;
                            }

                            _butDeleteMyPayments.Enabled = false;
                        }
                        else
                        {
                            checkBox.Checked = true;
                            _butDeleteMyPayments.Enabled = true;
                        }
                    }
                }

                return;
            }

            Service.Loging.Logs.Payments.Info("Выбрали Item {0}", id);

            PaymentProvider.Item = null;

            // Some ids open a different dictionary item, for example id 1 opens item 205. An id
            // not listed here, or a target missing from the dictionary, falls back to the id
            // itself.
            switch (id)
            {
                case 1:
                    PaymentProvider.Item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(205); break;
                case 6:
                    PaymentProvider.Item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(274); break;
                case 312:
                    PaymentProvider.Item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(405); break;
                case 406:
                    PaymentProvider.Item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(238); break;
                case 190:
                    PaymentProvider.Item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(385); break;
                case 239:
                    PaymentProvider.Item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(276); break;
                case 226:
                    PaymentProvider.Item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(275); break;
                //Номерной знак штраф 25%
                case 1326:
                    PaymentProvider.Item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(2092); break;
                //Номерной знак штраф 50%
                case 1325:
                    PaymentProvider.Item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(2093);
                    break;
            }

            if (PaymentProvider.Item == null)
                PaymentProvider.Item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(id);

            // A missing item is loaded from the server only for a saved payment, through the Wait
            // page and PersonalPaymentLogic_ItemIsLoaded. Otherwise the tap does nothing.
            if (PaymentProvider.Item == null)
            {
                if (lastPayment != null)
                {
                    Dictionary<string, object> parametres = new Dictionary<string, object>();
                    parametres.Add("waitingType", WaitingType.ItemLoading);
                    parametres.Add("title", "~Завантаження оператора");

                    InterfaceSettings.SetCurentPage(InterfacePage.Wait, parametres);

                    PersonalPaymentLogic.LoadItem(lastPayment);
                }

                return;
            }

            // From here on, id names the resolved item, so redirected ids are checked and reported
            // under their target.
            id = PaymentProvider.Item.Id;
            if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count > 0)
            {
                // With nominals in an open basket, Cash items are refused, except item 2931.
                if (PaymentProvider.Item.Types.Contains((short)ItemType.Cash) && PaymentProvider.Item.Id != 2931)
                {
                    MessageBox.Show(
                        SharedElements.MessageBoxTitle,
                        "~Даний сервіс заборонений для решти.\nБудь ласка, виберіть інший",
                        MessageBoxButtons.Ok,
                        timeout: 6000
                    );
                    return;
                }
            }

            if (PaymentLogicBasket.IsOpenedBasket && !string.IsNullOrEmpty(Commons.FundsType))
            {
                // IsPaymentMethod must accept the funds type chosen for the basket, otherwise the
                // item is refused.
                bool res = IsPaymentMethod(Commons.FundsType, PaymentProvider.Item);

                if (!res)
                {
                    MessageBox.Show(
                        SharedElements.MessageBoxTitle,
                        "~Неможливо сплатити дану послугу обраним способом оплати",
                        MessageBoxButtons.Ok,
                        timeout: 5000
                    );

                    return;
                }
            }

            Operator oper = Service.Settings.ApplicationConfig.Instance.Dictionaries.Dictionary.Operators.SingleOrDefault(x => x.Id == PaymentProvider.Item.OperatorId);
            Entities.Service svc = Service.Settings.ApplicationConfig.Instance.Dictionaries.Dictionary.Services.SingleOrDefault(x => x.Id == PaymentProvider.Item.ServiceId);

            // An item not linked to an existing operator or service is reported to monitoring.
            // This is skipped for saved payments and for item 8820, and selection still goes on.
            if ((svc == null || oper == null) && lastPayment == null && id != 8820)
                ClientMQ.Instance.Send(EventCreator.ClientMonitoring, EventType.PaymentProcessingError, $"Item {id} не прив'язаний до оператора чи до сервісу");

            // Voucher items are handed to Commons.GetTalon, and the normal payment flow stops.
            if (PaymentProvider.Item.Types.Contains((short)ItemType.Voucher))
            {
                Commons.GetTalon(id);
                return;
            }

            // Unless the basket allows Any or telegraphBonus, the item's pay type is checked on a
            // worker thread. An exception counts as no match and ends the selection.
            if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().PayMethodAvailable != PayType.Any && PaymentLogicBasket.GetBasket().PayMethodAvailable != PayType.telegraphBonus)
            {
                bool isMatchedPayType = false;

                await Task.Run(() =>
                {
                    try
                    {
                        isMatchedPayType = Commons.IsMatchedPayTypeWithBasket(id);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        Service.Loging.Logs.AppError.Warning(e.ToString());
                    }
                });

                if (!isMatchedPayType)
                {
                    return;
                }
            }

            bool notAllowed = false;

            // With the validator down and a POS terminal present, any item whose Pos is not 2 gets
            // a modal message. The item is blocked unless its Pos allows cards, its Mcc is
            // non-zero and some POS merchant has the same Mcc.
            if (!Commons.IsValidatorWorkingState() && Engine.Equipment.Instance.PosTerminal != null && PaymentProvider.Item.Pos != 2)
            {
                string threadName = Thread.CurrentThread.Name;
                await Task.Run(() =>
                {
                    try
                    {
                        Thread.CurrentThread.SetName(threadName + "/t_120");
                        Item item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(id);

                        string message;

                        if (!(item.Pos != (short)PosType.Not && item.Mcc != 0 && Service.Settings.ApplicationConfig.Instance.PosMerchants != null && Service.Settings.ApplicationConfig.Instance.PosMerchants.Any(x => x.Mcc == item.Mcc)))
                        {
                            message = "~Банкнотоприймач не працює\n\nВибраний сервіс неможливо\nсплатити карткою";
                            notAllowed = true;
                        }
                        else
                            message = "~В даний момент банкнотоприймач не працює.\n\nМожлива оплата карткою";

                        MessageBox.ShowModal(
                            SharedElements.MessageBoxTitle,
                            message,
                            MessageBoxButtons.Ok,
                            timeout: 6000
                        );
                    }
                    catch (Exception ex) { Service.Loging.Logs.AppError.Warning(ex.ToString()); }
                });
            }
            else if (Engine.Equipment.Instance.PosTerminal == null && PaymentProvider.Item.Pos == 2)
            {
                // With no POS terminal, an item with Pos 2 is always blocked. The message is shown
                // only when no POS merchant matches its Mcc.
                notAllowed = true;

                Item item = Service.Settings.ApplicationConfig.Instance.Dictionaries.GetItem(id);

                if (!(item.Mcc != 0 && Service.Settings.ApplicationConfig.Instance.PosMerchants != null && Service.Settings.ApplicationConfig.Instance.PosMerchants.Any(x => x.Mcc == item.Mcc)))
                {
                    MessageBox.Show(
                        SharedElements.MessageBoxTitle,
                        "~Неможливо сплатити дану послугу обраним способом оплати",
                        MessageBoxButtons.Ok,
                        timeout: 6000
                    );
                }
            }

            if (notAllowed)
            {
                return;
            }

            // A new payment is created before the status checks below, so a refused item leaves an
            // empty CurrentPayment behind.
            PaymentProvider.CurrentPayment = new Entities.Payment();

            if (lastPayment == null)
            {
                //Проверка наличия нужных словарей в БД и запрет на выбор элемента, если его оператор или сервис не активен
                bool isReady = true;

                // Fresh selections need every offline dictionary used by the item's input fields
                // to be present locally. Online dictionaries are not checked.
                int[] existingAdditionalDictionariesIds = TotalStorage.Instance.AdditionalDictionariesData.GetExistingDictionaries();

                //Динамические справочники
                foreach (InputField inputField in PaymentProvider.Item.InputFields)
                {
                    if (inputField.Dictionary != null && !inputField.Dictionary.IsOnline)
                    {
                        if (!existingAdditionalDictionariesIds.Contains(inputField.Dictionary.DictionaryId))
                        {
                            isReady = false;
                            Service.Loging.Logs.Main.Warning("Справочник {0} не готов", inputField.Dictionary.DictionaryId);
                            break;
                        }
                    }
                }

                // Item 8820 skips this block. For any other item, a missing offline dictionary, a
                // missing or Blocked operator or service, or enabled == false logs each cause and
                // shows the unavailable message.
                if (id != 8820 && (!isReady || oper == null || svc == null || oper.Status == ItemStatus.Blocked || svc.Status == ItemStatus.Blocked || !enabled))
                {
                    if (oper == null)
                        Service.Loging.Logs.Payments.Debug("Не возможно выбрать элемент " + id + " сервиса так как отсутствует родительский оператор в локальной БД");
                    else if (oper.Status == ItemStatus.Blocked)
                        Service.Loging.Logs.Payments.Debug("Не возможно выбрать элемент " + id + " сервиса так как родительский оператор в локальной БД заблокирован");
                    if (svc == null)
                        Service.Loging.Logs.Payments.Debug("Не возможно выбрать элемент " + id + " сервиса так как отсутствует родительский сервис в локальной БД");
                    else if (svc.Status == ItemStatus.Blocked)
                        Service.Loging.Logs.Payments.Debug("Не возможно выбрать элемент " + id + " сервиса так как родительский сервис в локальной БД заблокирован");
                    if (!enabled)
                        Service.Loging.Logs.Payments.Debug("Не возможно выбрать элемент " + id + " сервиса так как он в локальной БД заблокирован");
                    MessageBox.Show(
                        SharedElements.MessageBoxTitle,
                        "~Дана послуга тимчасово недоступна\n\nСпробуйте скористуватись пізніше",
                        MessageBoxButtons.Ok,
                        timeout: 6000
                    );

                    return;
                }
            }
            else if (!PaymentProvider.Item.Types.Contains((short)ItemType.Gate))
            {
                // Saved payments fill requisites as in PersonalPaymentLogic_ItemIsLoaded. Here
                // plain items count only input fields with Order >= 0.
                if (PaymentProvider.Item.Types.Contains((short)ItemType.Fiscal))
                    EnterDataExtended.Instance.SetPersonalPayment(lastPayment.Requisites);
                else if (PaymentProvider.Item.Types.Contains((short)ItemType.Monobank) || PaymentProvider.Item.Types.Contains((short)ItemType.TransfromGate))
                    EnterDetailsUnited.Instance.SetPersonalPayment(lastPayment.Requisites);
                else if (lastPayment.Requisites.Length == PaymentProvider.Item.InputFields.Count(x => x.Order >= 0))
                    EnterData.Instance.SetPersonalPayment(lastPayment.Requisites);
            }

            PaymentProvider.CurrentPayment.ItemId = PaymentProvider.Item.Id;
            PaymentProvider.CurrentPayment.Created = DateTime.Now;

            // During a personal session the payment carries the session's Ident and the
            // BillingPaymentLk type.
            if (PersonalPaymentLogic.IsOpenedSession)
            {
                PaymentProvider.CurrentPayment.Ident = PersonalPaymentLogic.Ident;
                PaymentProvider.CurrentPayment.Type = PaymentType.BillingPaymentLk;
            }

            // For washing items, the device must report a quantity of 0 or more on its port.
            // Otherwise the flow stops with a message, after CheckContract.SendData(0), and the
            // grid is rebuilt through SectionClick(null).
            if (Commons.IsWashing(PaymentProvider.Item.Types))
            {
                Preloader.Instance.Show("~Перевірка зв'язку з пристроєм...");

                if (Engine.Equipment.Instance.Washing == null || Engine.Equipment.Instance.Washing.GetWashingQuantity(Engine.Equipment.Instance.Washing.Port) < 0)
                {
                    new CheckContract(null).SendData(0);
                    Preloader.Instance.Close();

                    MessageBox.Show(
                        SharedElements.MessageBoxTitle,
                        "~Пристрій не відповідає",
                        MessageBoxButtons.Ok,
                        timeout: 10000
                    );

                    SectionClick(null);
                    return;
                }
                else
                    Preloader.Instance.Close();
            }

            ParamText[] paramTexts = PaymentProvider.Item.Description(ControlUtils.GlobalLang);

            bool result = true;

            // Coffee items need a coffee cooker. Its status is read on a worker thread, and result
            // becomes false when the status is not CoffeeOk.
            if (PaymentProvider.Item.Types.Contains((short)ItemType.Coffee))
            {
                if (Engine.Equipment.Instance.CoffeeCooker == null)
                {
                    MessageBox.Show(
                        SharedElements.MessageBoxTitle,
                        "~Кав'ярний автомат не працює",
                        MessageBoxButtons.Ok,
                        timeout: 6000
                    );

                    return;
                }
                else
                {
                    string threadName = Thread.CurrentThread.Name;

                    result = await Task.Run(() =>
                        {
                            try
                            {
                                Thread.CurrentThread.SetName(threadName + "/t_121");
                                Preloader.Instance.Show("~Перевірка готовності...");

                                EventType res = Engine.Equipment.Instance.CoffeeCooker.GetStatus();

                                if (res != EventType.CoffeeOk)
                                {
                                    if (res == EventType.CoffeeMachineIsBusy)
                                    {
                                        MessageBox.Show(
                                        SharedElements.MessageBoxTitle,
                                        "~Кав'ярний автомат тимчасово зайнятий,\nспробуйте через 10 секунд",
                                        MessageBoxButtons.Ok,
                                        timeout: 6000
                                    );
                                    }
                                    else
                                    {
                                        MessageBox.Show(
                                        SharedElements.MessageBoxTitle,
                                        "~Кав'ярний автомат не працює",
                                        MessageBoxButtons.Ok,
                                        timeout: 6000
                                    );
                                        // Only a non-busy failure clears CoffeeCooker, so later
                                        // coffee selections get the "not working" message without
                                        // querying the device.
                                        Engine.Equipment.Instance.CoffeeCooker = null;
                                    }

                                    ClientMQ.Instance.Send(
                                                EventCreator.CoffeeCooker,
                                                res
                                            );

                                    return false;
                                }
                            }
                            catch (Exception e) { Service.Loging.Logs.AppError.Warning(e.ToString()); }
                            finally
                            {
                                Preloader.Instance.Close();
                            }

                            return true;
                        });
                }
            }

            // Without a description, Gate items go straight to CheckContract, while Fiscal,
            // Monobank and TransfromGate items open their input pages and others go to PreProc.
            // With a description, the Detail page comes first.
            if (result)
            {
                if (paramTexts == null || paramTexts.Length == 0)
                {
                    if (PaymentProvider.Item.Types.Contains((short)ItemType.Gate))
                    {
                        SharedElements.LabelSelectedProviderDescription = null;

                        new CheckContract(null).SendData(0);
                    }
                    else if (PaymentProvider.Item.Types.Contains((short)ItemType.Fiscal))
                        InterfaceSettings.SetCurentPage(InterfacePage.InputPersonalData);
                    else if (PaymentProvider.Item.Types.Contains((short)ItemType.Monobank) || PaymentProvider.Item.Types.Contains((short)ItemType.TransfromGate))
                        InterfaceSettings.SetCurentPage(InterfacePage.InputEInvoiceData);
                    else
                    {
                        EnterData.Instance.ShowMonobankOffer();

                        InterfaceSettings.SetCurentPage(InterfacePage.PreProc);
                    }
                }
                else
                {
                    EnterData.Instance.ShowMonobankOffer();

                    InterfaceSettings.SetCurentPage(InterfacePage.Detail);
                }
            } 
        }

        /// <summary>
        /// Callback from the confirmation box. Only action 0 queues the deletion, and any other
        /// answer leaves marking mode on.
        /// </summary>
        private void RemovePayments(byte action)
        {
            if (action == 0) //Да
            {
                _delegateWithoutArguments = () => InvokedRemovePayments();
            }
        }

        /// <summary>
        /// Removes the ticked payments from the local package, reports them, rebuilds the saved
        /// payments grid, then asks the server to delete them on a worker thread.
        /// </summary>
        private void InvokedRemovePayments()
        {
            _butDeleteMyPayments.SetText("~Видалення\nреквізитів");
            _butDeleteMyPayments.Enabled = true;

            _controls.Remove(_butCancelDeleting);

            _forMarking = false;

            // The ticked checkboxes' Tags are converted back to payment Ids with Convert.ToInt32.
            int[] removingPaymentsIds = _listCheckBoxes
                .Where(x => x.Checked)
                .Select(x => Convert.ToInt32(x.Tag))
                .ToArray();

            PersonalPayment[] removePayment = PersonalPaymentLogic
                .Package.PersonalPayment
                .Where(x => removingPaymentsIds.Contains(x.Id)).ToArray();

            PersonalPaymentLogic.Package.PersonalPayment = PersonalPaymentLogic
                .Package.PersonalPayment
                .Where(x => !removingPaymentsIds.Contains(x.Id)).ToArray();

            _listCheckBoxes.Clear();

            ClientMQ.Instance.Send(EventCreator.ClientMonitoring, EventType.DeletePersonalPayment, string.Join(",", removingPaymentsIds));

            _paymentsForDeletingSelected = false;

            // Delete is taken off only when no ticked id matched a saved payment. GetOperators
            // below adds it back whenever saved payments remain.
            if (!removePayment.Any(x => true))
                _controls.Remove(_butDeleteMyPayments);
            _listChorcut.Clear();
            GetOperators();

            string threadName = Thread.CurrentThread.Name;
            // The server call runs in the background, so the grid updates without waiting for it.
            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(threadName + "/t_122");
                    ThreadRemoveInServer(removingPaymentsIds);
                }
                catch (Exception ex) { Service.Loging.Logs.AppError.Warning(ex.ToString()); }
            });
        }

        /// <summary>
        /// Asks the server to delete the payments. On failure the same RemovePayments call, with
        /// the same ids, is queued as a DepositionTask. A monitoring event with the session Ident
        /// is sent either way.
        /// </summary>
        private static void ThreadRemoveInServer(object data)
        {
            BillingProtocol paymentWow = new BillingProtocol();

            if (!paymentWow.RemovePayments(data as int[]))
                ExecuteDepositionTask.Instance.Enqueue(
                                                                DepositionTask.CreateObject<BillingProtocol>(paymentWow,
                                                                "RemovePayments", new object[] { data as int[] }));

            ClientMQ.Instance.Send(EventCreator.ClientMonitoring, EventType.DeletePersonalPayment, PersonalPaymentLogic.Ident + " " + string.Join(";", data as int[]));
        }


        /// <summary>
        /// При любом выборе секции будет перезагружаться содержимое
        /// </summary>
        private void SectionClick(Control control)
        {
            // A null control means "the current section": the Popular button for SectionID 0,
            // otherwise _sectionButtons[SectionID - 1].
            if (control == null)
            {
                if (SectionID == 0)
                    control = _buttonPopular;
                else
                    control = _sectionButtons[SectionID - 1];
            }

            // Choosing a section always starts a new history.
            _story.Clear();

            ushort id = 0;

            for (byte i = 0; i < _sectionButtons.Length; i++)
            {
                _sectionButtons[i].Enabled = true;
            }
            _buttonPopular.Enabled = true;

            // The id is the part after the space in "Section <id>". A name whose second part does
            // not parse as ushort leaves every section button enabled and the grid unchanged.
            if (ushort.TryParse((control.Name.Split(' '))[1], out id))
            {
                control.Enabled = false;
                SelectSection(id);
            }
        }

        /// <summary>
        /// Dispatches bottom-button presses by Name. Delete and cancel are deferred to Draw, while
        /// paging, search and undo run at once. All three search buttons share the name "Search".
        /// </summary>
        private void ButtonClick(Control control)
        {
            switch (control.Name)
            {
                case "DeleteMyPayments":
                    _delegateWithoutArguments = () => InvokedDeleteMyPayments();
                    break;
                case "CancelDeleting":
                    _delegateWithoutArguments = () => InvokedCancelDeleteMyPayments();
                    break;
                case "Prev":
                    Arrow_Click("prev");
                    break;
                case "Next":
                    Arrow_Click("next");
                    break;
                case "Search":
                    InterfaceSettings.SetCurentPage(InterfacePage.Search);
                    break;
                case "Undo":
                    Undo();
                    break;
            }
        }

        /// <summary>
        /// Checks whether the basket's funds type can pay the item. "pos" needs Pos 1 and the Mcc
        /// chosen for POS payment, "e-money" and "MasterPass" need their flag set to 1, "cash"
        /// accepts every item, and any other value is refused.
        /// </summary>
        private bool IsPaymentMethod(string selectedPayMethod, Item itemCurrent)
        {
            switch (selectedPayMethod)
            {
                case "pos":
                    return itemCurrent.Pos == 1 && Commons.MccForPayWayViaPos == itemCurrent.Mcc;
                case "e-money":
                    return itemCurrent.EMoney == 1;
                case "MasterPass":
                    return itemCurrent.MasterPass == 1;
                case "cash":
                    return true;
                default:
                    return false;
            }
        }
        #endregion Public clicks
    }
}
