/*
 * Shows a full-screen out-of-service message in a rounded frame, chosen from an optional parameter
 * dictionary, the terminal's shutdown state or a fixed fallback. Initialize must run before Update
 * and Draw, because it fills the text, the frame rectangles and the control list that both of them
 * read. Update gives the PIN pad first claim on clicks. Holding the bottom-left corner swaps in a
 * private description, and releasing it restores the public one. A transparent corner button opens
 * the PIN pad with the configured password.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.Providers.Network;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;

namespace Terminal.Payment.UI
{
  internal class Offline : Screen
  {
    #region Private Members
    Label _label;
    Button _button;
    List<Control> _controls;
    Rectangle[] _rectLabelSource;
    Rectangle[] _rectLabelDestForPublicDescription;
    Rectangle[] _rectLabelDestForPrivateDescription;
    /// <summary>
    /// Frame slices that Draw uses; they point at either the public or the private rectangle set.
    /// </summary>
    Rectangle[] _rectLabelDestUsed;
    string _publicText;
    string _privateText;
    bool _isLeftBottomCornerPressed;
    int _xPublicText;
    int _xPrivateText;
    DateTime _leftBottomCornerPressedStarted;
    #endregion
    #region Initialization
    /// <summary>
    /// Private because the only instance is created by the static constructor.
    /// </summary>
    private Offline() : base(InterfacePage.Offline)
    {
      _label = new Label(0, 0, Color.Black, Fonts.OpenSansBold26);
      _rectLabelSource = ControlHelper.SpliteRect313Source(LoaderTextureFont.GetRectangle("RoundedRect10"), 10);
      _controls = new List<Control>();
    }
    #endregion
    #region Singleton
    public static Offline Instance { get; }

    /// <summary>
    /// A failure is logged and rethrown, so every later access to the type fails with a
    /// type-initialization error.
    /// </summary>
    static Offline()
    {
      try
      {
        Instance = new Offline();
      }
      catch (Exception ex)
      {
        Logs.AppError.Fatal(ex.ToString());
        throw;
      }
    }
    #endregion
    #region Virtual Methods
    internal override bool Initialize(object parameter)
    {
      Vector2 textBlockSize = Vector2.Zero;
      _publicText = null;
      _privateText = null;
      _isLeftBottomCornerPressed = false;
      // A start time a week ahead keeps the elapsed check in Update false until a real press time
      // is stored.
      _leftBottomCornerPressedStarted = DateTime.Now.AddDays(7d);
      if (parameter != null)
      {
        byte commandType = 0;
        // A non-dictionary parameter gives null here. The resulting exception is caught below and
        // leaves commandType at 0.
        var parameters = parameter as Dictionary<string, object>;
        try
        {
          if (parameters.ContainsKey("publicDescription"))
            commandType = (byte)parameters["publicDescription"];
          if (parameters.ContainsKey("privateDescription"))
          {
            _privateText = parameters["privateDescription"].ToString();
            _privateText = ControlHelper.TextCentering(_privateText, Fonts.OpenSansBold26, out textBlockSize);
            _xPrivateText = (int)(GraphicInstance.Window.Width - textBlockSize.X) / 2;
            // The frame is padded 30 px on each side around the centred text. For a window width
            // of 1280 and text 600 px wide, x = (1280-600)/2-30 = 310 and the width is 660.
            _rectLabelDestForPrivateDescription = ControlHelper.SpliteRect313Destination(new Rectangle((int)(GraphicInstance.Window.Width - textBlockSize.X) / 2 - 30,
              480, (int)textBlockSize.X + 60, (int)textBlockSize.Y + 40), 10);
          }
        }
        catch (Exception ex)
        {
          Logs.AppError.Warning(ex + "Параметр: " + parameter);
        }
        switch (commandType)
        {
          case 0: break;
          case 100:
            _publicText = "~ВИБАЧТЕ, ЧЕРЕЗ ПРОБЛЕМИ В РОБОТІ\nБАНКНОТОПРИЙМАЧА СИСТЕМА БУДЕ\nПЕРЕЗАПУЩЕНА";
            _rectLabelDestForPublicDescription = ControlHelper.SpliteRect313Destination(new Rectangle(260, 480, 760, 182), 10);
            break;
          default:
            _publicText = DisplayMessages.GetDisplayMessage((CommandType)commandType);
            break;
        }
      }


      // проверяем не выключен ли терминал
      if (InterfaceSettings.CurentPage == InterfacePage.Shutdown)
      {
        VerifyBalance.FinanceBlocked = false;
        _publicText = "~ВИБАЧТЕ, ТЕРМІНАЛ ТИМЧАСОВО НЕ ПРАЦЮЄ";
        _rectLabelDestForPublicDescription = ControlHelper.SpliteRect313Destination(new Rectangle(200, 480, 880, 90), 10);
      }

      // Reached when no command was given, the command was 0, or the lookup returned null.
      if (_publicText == null)
      {
        _publicText = "~ВИБАЧТЕ, З ТЕХНІЧНИХ ПРИЧИН\nТЕРМІНАЛ ТИМЧАСОВО НЕ ПРАЦЮЄ";
        _rectLabelDestForPublicDescription = ControlHelper.SpliteRect313Destination(new Rectangle(240, 480, 800, 135), 10);
      }

      // The formatter writes into the captured local textBlockSize and centres on a fixed width of
      // 1280. For text 700 px wide, the label x is 290, the frame x is (1280-700-40)/2 = 270 and
      // the frame width is 740.
      _label.SetSpecialFormatter((arg) =>
      {
        string formattedText = ControlHelper.TextCentering(arg, _label.Font, out textBlockSize);
        _xPublicText = (1280 - (int)textBlockSize.X) / 2;
        _label.SetPosition(_xPublicText, 500);                
        _rectLabelDestForPublicDescription = ControlHelper.SpliteRect313Destination(new Rectangle(
        (1280 - (int)textBlockSize.X - 40) / 2, 480, (int)textBlockSize.X + 40, (int)textBlockSize.Y + 40), 10);
        _rectLabelDestUsed = _rectLabelDestForPublicDescription;
        return formattedText;
      });
      _label.SetText(_publicText);
      _button = new Button(1180, 960, 100, 100, "TransparentPixel");
      _button.OnClickAsync += ToMainMenu;
      _button.Name = "Unblock";
      _button.Unit = "Offline";
      // Cleared first so that repeated Initialize calls hold only the newest button.
      _controls.Clear();
      _controls.Add(_button);
      Commons.CurentTime = 1999999999;
      _rectLabelDestUsed = _rectLabelDestForPublicDescription;
      return true;
    }

    private void ToMainMenu(Control control)
    {
      PinPad.Instance.Show(ApplicationConfig.Instance.Point.ConfigPassword, 30000);
    }

    internal override void Remove(InterfacePage nextPage)
    {

    }

    internal override void Update(GameTime gameTime)
    {
      // While the PIN pad takes the click, the other controls and the corner hold are not
      // processed.
      if (PinPad.Instance.ClickInControl())
        return;

      for (int i = 0; i < _controls.Count; i++)
      {
        _controls[i].ClickInControl();
      }
      // The hold counts only when a private description exists and the press stays inside the
      // region where X < 100 and Y > 924.
      if (_privateText != null && InputManager.Instance.MouseState.LeftButton == ButtonState.Pressed
           && InputManager.Instance.MouseState.X < 100 && InputManager.Instance.MouseState.Y > 924)
      {
        if (!_isLeftBottomCornerPressed)
        {
          _isLeftBottomCornerPressed = true;
          _leftBottomCornerPressedStarted = DateTime.Now;
        }
        else
        {
          if (DateTime.Now > _leftBottomCornerPressedStarted)
          {
            // The swap happens only after more than two seconds of continuous holding. It repeats
            // on every frame after that until the press ends.
            if ((DateTime.Now - _leftBottomCornerPressedStarted).TotalSeconds > 2d)
            {
              _rectLabelDestUsed = _rectLabelDestForPrivateDescription;
              _label.SetPosition(_xPrivateText, 500);
              _label.SetText(_privateText);
            }

          }
        }
      }
      else
      {
        // Any release, or a move out of the corner, restores the public text and re-arms the
        // sentinel start time.
        if (_isLeftBottomCornerPressed)
        {
          _isLeftBottomCornerPressed = false;
          _leftBottomCornerPressedStarted = DateTime.Now.AddDays(7d);
          _rectLabelDestUsed = _rectLabelDestForPublicDescription;
          _label.SetText(_publicText);
        }
      }
    }

    internal override void Draw(GameTime gameTime)
    {
      for (int i = 0; i < _controls.Count; i++)
      {
        _controls[i].Draw(GraphicInstance.SpriteBatch);
      }
      if (!PinPad.Instance.Visibled)
      {
        // Seven source/destination pairs make up the frame. Both arrays must hold at least seven
        // entries.
        for (byte i = 0; i < 7; i++)
        {
          GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectLabelDestUsed[i],
                                           _rectLabelSource[i], Color.White);
        }
        GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, new Vector2(624, 465), LoaderTextureFont.GetRectangle("Label"), Color.White);
        _label.Draw(GraphicInstance.SpriteBatch);
      }
      // Drawn last so the PIN pad sits above the controls. While it is visible, the frame and
      // label are hidden.
      PinPad.Instance.Draw(GraphicInstance.SpriteBatch);
    }

  
    #endregion

  }
}
