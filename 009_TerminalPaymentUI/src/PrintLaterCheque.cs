/*
 * A touch screen for finding an earlier payment by terminal number and receipt number, then
 * showing, printing or e-mailing its receipt. Numpad keys go into whichever display has focus, and
 * they enable the find button once both numbers are long enough. FindCheque asks the billing
 * server for the receipt, fills its placeholders and builds the preview in a hidden list that Draw
 * swaps in on the next frame. PrintCheque and SendToMail then use the _chequeText, _image and
 * _parkingTicket fields that the last successful search stored. Initialize resets the inputs and
 * buttons each time the screen opens.
 */
using System;
using Bitmap = System.Drawing.Bitmap;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Terminal.Entities;
using Terminal.Engine;
using Terminal.Logic.LifeCycle;
using Terminal.Logic.Payments;
using Terminal.Mediator;
using Terminal.Providers;
using Terminal.Providers.Hardware.Printer;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Service.Loging;
using XNA.Controls;
using XNA.Themes;
using Control = XNA.Controls.Control;
using static XNA.Controls.Control;
using Cheque = Terminal.Entities.Cheque;

namespace Terminal.Payment.UI
{
  internal class PrintLaterCheque : Screen
  {
    #region Переменные

    /// <summary>
    /// Set once by the static constructor; the constructor is private, so this is the only
    /// instance.
    /// </summary>
    public static PrintLaterCheque Instance { get; }

    /// <summary>
    /// Set by FillCheque and run by Draw after a frame is drawn; it clears itself, so the list swap
    /// happens once per search.
    /// </summary>
    private Action _actionChangeCheque;

    private Panel _chequePanel;
    private Label _title;
    private Label _terminalNumberInfo;
    private Label _chequeNumberInfo;
    private Display _displayPointId;
    private Display _displayCheckId;
    private NumPad _numpad;
    private ButtonZoomable _buttonBack;
    private ButtonZoomable _buttonPrint;
    private ButtonZoomable _buttonFind;
    private ButtonZoomable _buttonSendEmail;
    /// <summary>
    /// The single right-hand button that is both polled and drawn: _buttonFind before a successful
    /// search and _buttonSendEmail after one.
    /// </summary>
    private ButtonZoomable _rightButton;

    private ListBoxUniversal _cheque;
    /// <summary>
    /// Built off-screen by FillCheque and exchanged with _cheque, so the preview never shows a
    /// half-filled list.
    /// </summary>
    private ListBoxUniversal _backGroundCheque;

    /// <summary>
    /// While true, Update handles no input, so nothing can be clicked during a remote search.
    /// </summary>
    private bool _blockForSearch;
    private string _chequeText;
    private string _parkingTicket;

    private Bitmap _image;

    #endregion
    #region Конструктор

    /// <summary>
    /// A failure while building the screen is logged as fatal and rethrown, which leaves the type
    /// unusable for the rest of the process.
    /// </summary>
    static PrintLaterCheque()
    {
      try

      {
        Instance = new PrintLaterCheque();
      }
      catch (Exception e)

      {
        Logs.AppError.Fatal(e.ToString());
        throw;
      }
    }

    private PrintLaterCheque() : base(InterfacePage.Print)
    {
      #region Title

      // Centres the title vertically in the title panel using the height of "A" in the font; for a
      // panel at Y 0 and 100 high with a 36-pixel glyph, the label goes at 32.
      var titleY = PanelsHelper.Title.Rect.Y + (PanelsHelper.Title.Rect.Height - (int) Fonts.OpenSans26.MeasureString("A").Y) / 2;
      _title = new Label(30, titleY, Theme.Instance.GetLabelColor(LabelPurpose.WidgetTitle), Fonts.OpenSans26);
      _title.SetText("~Друк квитанції");

      #endregion

      _chequePanel = new Panel(30, 206, 410, 614, PanelType.Rectangle, ButtonZoomableRadius.medium)
      {
        Color = Color.Ivory
      };

      _cheque = new ListBoxUniversal(33, 206, 407, 614, 18)
      {
        BackColor = Color.Transparent,
        SeparatorColor = Color.Transparent,
        Selectable = false
      };

      // Same bounds as _cheque, so swapping the two lists does not move the preview.
      _backGroundCheque = new ListBoxUniversal(33, 206, 407, 614, 18)
      {
        BackColor = Color.Transparent,
        SeparatorColor = Color.Transparent,
        Selectable = false
      };

      _displayPointId = new Display(815, 206, 435, 60)
      {
        Font = Fonts.OpenSansBold30,
        UseCursor = true
      };

      // Same centring rule as the title, applied to the terminal-number display's rectangle.
      _terminalNumberInfo = new Label(500, _displayPointId.Rect.Y + (_displayPointId.Rect.Height - (int)Fonts.OpenSans20.MeasureString("A").Y) / 2, 
                                      Theme.Instance.GetLabelColor(LabelPurpose.TitleInWidget), Fonts.OpenSans20);
      _terminalNumberInfo.SetText("~Введіть № терміналу");

      _displayCheckId = new Display(815, 280, 435, 60)
      {
        Font = Fonts.OpenSansBold30,
        UseCursor = true
      };
      
      _chequeNumberInfo = new Label(500, _displayCheckId.Rect.Y + (_displayCheckId.Rect.Height - (int)Fonts.OpenSans20.MeasureString("A").Y) / 2, 
                                    Theme.Instance.GetLabelColor(LabelPurpose.TitleInWidget), Fonts.OpenSans20);
      _chequeNumberInfo.SetText("~Введіть № квитанції");
      
      _numpad = new NumPad(765, 355);
      _numpad.OnClick += NumpadClick;

      _buttonBack = new ButtonZoomable(30, 858, 320, 91, ButtonZoomableRadius.large)
      {
        Unit = "PrintLaterCheque",
        Name = "ToHome",
        Font = Fonts.OpenSans24
      };
      _buttonBack.SetText("~НАЗАД");
      _buttonBack.SetSecondaryText("~До списку операторів");
      _buttonBack.OnClickAsync += _ => InterfaceSettings.SetCurentPage(InterfacePage.Operators);
      var back = new Image(20, 30, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("Arrow")) {Angle = 270};
      _buttonBack.SetImage(back, ButtonZoomable.ImageAlign.Left);

      _buttonPrint = new ButtonZoomable(480, 858, 320, 91, ButtonZoomableRadius.large);
      _buttonPrint.SetText("~ДРУК КВИТАНЦІЇ");
      _buttonPrint.OnClickAsync += PrintCheque;
      
      _buttonFind = new ButtonZoomable(930, 858, 320, 91, ButtonZoomableRadius.large);
      _buttonFind.SetText("~ЗНАЙТИ ПЛАТІЖ");
      _buttonFind.OnClickAsync += FindCheque;
      var searchImage = new Image(20, 28, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconSearch"));
      _buttonFind.SetImage(searchImage, ButtonZoomable.ImageAlign.Right);
      
      // Placed in the same slot as the find button; it only appears after a successful search
      // makes it _rightButton.
      _buttonSendEmail = new ButtonZoomable(930, 860, 320, 91, ButtonZoomableRadius.large)
      {
        Unit = "PrintCheque",
        Name = "Отправ. на Email",
        Font = Fonts.OpenSansBold18,
        UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.EmailSending),
        UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.EmailSending)
      };
      _buttonSendEmail.OnClickAsync += StartAdditionalPanel;
      _buttonSendEmail.SetText("~ВІДПРАВИТИ НА E-MAIL");


      _blockForSearch = false;
    }

    #endregion

    #region Functions of the Screen class

    /// <summary>
    /// Clears only the visible preview and both inputs, and disables print and find. The stored
    /// receipt text stays, but it cannot be printed until a new search succeeds.
    /// </summary>
    internal override bool Initialize(object parameter)
    {
      _cheque.Clear();
      FocusedTextEditor = _displayPointId;
      _displayPointId.Text = "";
      _displayCheckId.Text = "";
      _buttonPrint.Enabled = false;
      _buttonFind.Enabled = false;
      // Starts each visit with the find button in the right-hand slot.
      _rightButton = _buttonFind;
      FocusedTextEditor = _displayPointId;
      return true;
    }
    
    internal override void Remove(InterfacePage nextPage)
    {
      FocusedTextEditor = null;
    }


    private void StartAdditionalPanel(Control control)
    {
      // Opens the full keyboard in e-mail mode with the English layout; SendToMail receives the
      // entered address.
      GlobalInputWithDisplay.ActivateFullKeyboard(SendToMail, string.Empty, null, "~ел. пошта", InputType.Email, TypingStyles.None, InputLang.EN);
    }

    
    /// <summary>
    /// Gives focus back to the receipt-number display, closes the keyboard and e-mails the last
    /// found receipt text. It then reports a PrintReceipt event and shows a confirmation naming the
    /// address.
    /// </summary>
    private void SendToMail(object obj)
    {
      FocusedTextEditor = _displayCheckId;
      string address = (string)obj;
      Logs.Main.Info("Отправляем чек на e-mail");
      GlobalInputWithDisplay.Close();

      DepositedSending.Instance.SendEmail(address, ControlUtils.GetTextForKeyAndCurrentLang("~КВИТАНЦІЯ"),
                                          _chequeText + Environment.NewLine);

      ClientMQ.Instance.Send(EventCreator.Terminal, EventType.PrintReceipt);
      MessageBox.Show(SharedElements.MessageBoxTitle, "~Квитанція відправлена на\n{0}", MessageBoxButtons.OK, b => Commons.CurentTime = 15, 10000,
                      address);

      // Counts as a personal payment when an identifier is set or a session is open. The address
      // is then linked only when it differs from the stored one or none is stored.
      bool forPersonalPayment = PersonalPaymentLogic.Ident != 0 || PersonalPaymentLogic.IsOpenedSession;
      if (forPersonalPayment && (PersonalPaymentLogic.Email == null || PersonalPaymentLogic.Email != address))
      {
        // The caller's thread name is captured here because, inside Task.Run, the current thread
        // is a pool thread. Failures in the background link are logged as warnings and never reach
        // the user.
        string tName = Thread.CurrentThread.Name;
        Task.Run(() =>
        {
          try
          {
            Thread.CurrentThread.SetName(tName + "/t_129");
            DepositedSending.Instance.SettingPersonToPersonalCab(address, PersonalPaymentLogic.Ident);
          }
          catch (Exception e)
          {
            Logs.AppError.Warning(e.ToString());
          }
        });
      }

      Commons.CurentTime = 15;
    }
    
    /// <summary>
    /// "reset" clears the focused display, "del" removes one character, and any other key inserts
    /// its first character. A leading zero is ignored, and input stops at 7 characters for the
    /// terminal number and 10 for the receipt number.
    /// </summary>
    private void NumpadClick(string obj, string data)
    {
      if (string.IsNullOrEmpty(data))
        return;

      switch (data)
      {
        case "reset":
          FocusedTextEditor.ClearText();
          break;
        case "del":
          FocusedTextEditor.Backspace();
          break;
        default:
        {
          if (data == "0" && FocusedTextEditor.Text.Length == 0)
            return;

          if (FocusedTextEditor.Equals(_displayPointId) && FocusedTextEditor.Text.Length < 7)
            FocusedTextEditor.InsertSymbol(data[0]);
          else if (FocusedTextEditor.Equals(_displayCheckId) && FocusedTextEditor.Text.Length < 10)
            FocusedTextEditor.InsertSymbol(data[0]);
          break;
        }
      }

      // Any key press puts the find button back in the right-hand slot, so editing after a search
      // hides e-mail until the next search.
      _rightButton = _buttonFind;
      // For example, terminal "1234" with receipt "1234567" keeps find disabled; an eighth receipt
      // digit enables it.
      _buttonFind.Enabled = _displayPointId.Text.Length >= 4 && _displayCheckId.Text.Length >= 8;
    }
    
    #endregion

    /// <summary>
    /// Print is disabled before the request, so a failed search cannot print an older receipt. The
    /// finally block closes the preloader and lifts the input block on the null-response return and
    /// also when the remote call throws.
    /// </summary>
    private void FindCheque(Control button)
    {
      _buttonPrint.Enabled = false;
      PaymentResponce responce;
      try
      {
        _blockForSearch = true;
        Preloader.Instance.Show("~ПОШУК ПЛАТЕЖА");
        responce = new BillingProtocol().GetRemoteCheque(_displayPointId.Text, _displayCheckId.Text);
        if (responce == null)
        {
          MessageBox.Show(SharedElements.MessageBoxTitle, "~Не вдалось отримати дані.\nСпробуйте пізніше", MessageBoxButtons.OK, b => { }, 10000);
          return;
        }
      }
      finally
      {
        Preloader.Instance.Close();
        _blockForSearch = false;
      }

      switch (responce.Result)
      {
        case PaymentStatus.Success:
          _chequeText = responce.Cheque;
          _image = null;
          // Each target replaces "{Target}" in the text with its Value, after "{Text}" inside that
          // Value is replaced by its Text. For example, Target "Sum", Value "Total {Text}" and
          // Text "50" turn "{Sum}" into "Total 50".
          if (responce.Targets != null && responce.Targets.Length > 0)
            for (byte i = 0; i < responce.Targets.Length; i++)
            {
              switch (responce.Targets[i].Target)
              {
                // A QrCode target becomes an "<IMAGE>" marker plus a generated QR bitmap only if
                // the printer can print images; otherwise it falls to the default branch and its
                // value is inserted as text.
                case "QrCode" when Equipment.Instance.Printer != null &&
                                   Equipment.Instance.Printer.SupportedPrintModes.HasFlag(PrintMode.Image):
                  _chequeText = _chequeText.Replace("{" + responce.Targets[i].Target + "}", "<IMAGE>");
                  _image = Common.CreateQr(responce.Targets[i].Value.Replace("{Text}", responce.Targets[i].Text), 7);
                  break;
                default:
                  _chequeText =
                    _chequeText.Replace("{" + responce.Targets[i].Target + "}", responce.Targets[i].Value.Replace("{Text}", responce.Targets[i].Text));
                  break;
              }
            }

          _parkingTicket = responce.ParkingTicket;
          FillCheque();
          _buttonPrint.Enabled = true;
          // After a success, the right-hand slot offers e-mail instead of find.
          _rightButton = _buttonSendEmail;
          break;
        case PaymentStatus.Error:
          MessageBox.Show(SharedElements.MessageBoxTitle, "~За введеними даними платіж не знайдений");
          break;
        case PaymentStatus.ConnectionCanceled:
        case PaymentStatus.FailureRequest:
          MessageBox.Show(SharedElements.MessageBoxTitle, "~Не вдалось з'єднатись з сервером.\nСпробуйте пізніше");
          break;
        // Every status not matched above gets the print-limit message.
        default:
          MessageBox.Show(SharedElements.MessageBoxTitle, "~Ваш ліміт на друкування квитанцій\nвичерпано");
          break;
      }
    }

    /// <summary>
    /// Each press disables print, so printing again needs a new search. When a parking ticket came
    /// with the receipt, it is printed after a tear-off line on the same slip.
    /// </summary>
    private void PrintCheque(Control button)
    {
      _buttonPrint.Enabled = false;
      if (Equipment.Instance.Printer == null)
      {
        MessageBox.Show(SharedElements.MessageBoxTitle, "~Принтер не працює або відсутній");
        return;
      }

      PrinterStatus printerStatus = PrinterStatus.NotInit;
      if (string.IsNullOrEmpty(_parkingTicket))
        printerStatus = Equipment.Instance.Printer.PrintReceipt(new Cheque() {Text = _chequeText, Image = _image});
      else
        printerStatus = Equipment.Instance.Printer.PrintReceipt(
          new Cheque() {Text = _chequeText + "\n\n---------лінія відриву----------\n\n" + _parkingTicket, Image = _image});

      Logs.Printer.Info("Состояние принтера {0}", printerStatus);
      Thread.Sleep(100);

      // The listed statuses are only reported. Any other status triggers a reinitialisation and a
      // second attempt.
      switch (printerStatus)
      {
        case PrinterStatus.IsReady:
        case PrinterStatus.WaitSideLoading:
        case PrinterStatus.NoSerial:
        case PrinterStatus.PaperIsOut:
        case PrinterStatus.OnError:
        case PrinterStatus.Offline:
          Commons.SendPrinterStatus(printerStatus, "при друкуванні");
          break;
        default:
          // For any status other than the printed and the three failure ones the printer is
          // reinitialised and the receipt printed again, this time without the image.
          if (Commons.InitPrinter())
          {
            if (string.IsNullOrEmpty(_parkingTicket))
              printerStatus = Equipment.Instance.Printer.PrintReceipt(new Cheque() {Text = _chequeText});
            else
              printerStatus = Equipment.Instance.Printer.PrintReceipt(new Cheque() {Text = _chequeText + "\n\n---------лінія відриву----------\n\n" + _parkingTicket});

            Commons.SendPrinterStatus(printerStatus, "при печати");
          }
          else
            Commons.SendPrinterStatus(printerStatus, "принтер не ініціювався перед друком");

          break;
      }
    }

    /// <summary>
    /// Formats the receipt text and adds one label per line to the hidden list, skipping lines that
    /// are exactly "QrCode". It then schedules the swap, so the new preview appears on the frame
    /// after this call.
    /// </summary>
    private void FillCheque()
    {
      var lines = Commons.FormatCheque(_chequeText).Split('\n');
      _backGroundCheque.Clear();
      for (ushort n = 0; n < lines.Length; n++)
      {
        if (lines[n] == "QrCode")
          continue;

        Label label = new Label(0, -1, Color.Black, Fonts.OpenSans10);
        label.SetText(lines[n]);
        _backGroundCheque.Add(label);
      }

      _actionChangeCheque = () =>
      {
        // Cleared before swapping so Draw runs the swap only once. The old visible list becomes
        // the hidden one and is cleared by the next FillCheque.
        _actionChangeCheque = null;
        var shown = _cheque;
        _cheque = _backGroundCheque;
        _backGroundCheque = shown;
      };
    }
    
    /// <summary>
    /// Input is polled for the preview, both displays, the numpad, back, print and only whichever
    /// button currently fills the right-hand slot.
    /// </summary>
    internal override void Update(GameTime gameTime)
    {
      if (_blockForSearch)
        return;
      _cheque.ClickInControl();
      _displayPointId.ClickInControl();
      _displayCheckId.ClickInControl();
      _numpad.ClickInControl();

      _buttonBack.ClickInControl();
      _buttonPrint.ClickInControl();
      _rightButton.ClickInControl();
    }

    /// <summary>
    /// Draws back to front: panels, then the title, the receipt preview, the inputs with their
    /// captions, the numpad and the buttons. A pending list swap runs only after everything is
    /// drawn, so it takes effect on the next frame.
    /// </summary>
    internal override void Draw(GameTime gameTime)
    {
      PanelsHelper.Title.Draw(GraphicInstance.SpriteBatch);
      PanelsHelper.Navigation.Draw(GraphicInstance.SpriteBatch);

      _title.Draw(GraphicInstance.SpriteBatch);

      _chequePanel.Draw(GraphicInstance.SpriteBatch);
      _cheque.Draw(GraphicInstance.SpriteBatch);

      _terminalNumberInfo.Draw(GraphicInstance.SpriteBatch);
      _displayPointId.Draw(GraphicInstance.SpriteBatch);
      _chequeNumberInfo.Draw(GraphicInstance.SpriteBatch);
      _displayCheckId.Draw(GraphicInstance.SpriteBatch);

      _numpad.Draw(GraphicInstance.SpriteBatch);

      _buttonBack.Draw(GraphicInstance.SpriteBatch);
      _buttonPrint.Draw(GraphicInstance.SpriteBatch);
      _rightButton.Draw(GraphicInstance.SpriteBatch);

      _actionChangeCheque?.Invoke();
    }
  }
}
