using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

#if LINUX
#endif

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Terminal.Service.Loging;
using static Terminal.Entities.Extentions;

namespace XNA.Controls
{
    /// <summary>
    /// Пинпад
    /// </summary>
    public class PinPad : Control
    {
        public static PinPad Instance { get; } = new PinPad();

        /// <summary>
        /// Ширина
        /// </summary>
        private const int WIDTH = 450;
        /// <summary>
        /// Высота
        /// </summary>
        private const int HEIGHT = 521;

        /// <summary>
        /// Панель
        /// </summary>
        private Panel _panel;
        /// <summary>
        /// Дисплей
        /// </summary>
        private Panel _display;
        /// <summary>
        /// Литера с текущим значением пин-кода
        /// </summary>
        private Label _label;

        /// <summary>
        /// Количество неудачных попыток
        /// </summary>
        private byte _tryes;
        /// <summary>
        /// Время последнего отображения окна
        /// </summary>
        private double _lastTimeShowing;
        /// <summary>
        /// Значение пароля
        /// </summary>
        private string _passwordConfig;
        /// <summary>
        /// Флаг утилизации окна
        /// </summary>
        private bool _toDispose;
        /// <summary>
        /// Флаг видимости
        /// </summary>
        private bool _visibled;

        private StringBuilder _stringBuilder;
        private AutoResetEvent _erh;

        /// <summary>
        /// Событие попытки открытия меню конфигурации
        /// </summary>
        public event Action OnAllowAccess;
        /// <summary>
        /// Событие закрытия окна
        /// </summary>
        public event Action OnClosed;

        /// <summary>
        /// Флаг видимости
        /// </summary>
        public override bool Visibled
        {
            get { return _visibled; }
            set
            {
                _visibled = false;
            }
        }

        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        private PinPad()
        {
            _visibled = false;
        }

        /// <summary>
        /// Отображает окно
        /// </summary>
        public void Show(string passwordConfig, int waitingTime)
        {
            if (DateTime.Now.Ticks / (double)TimeSpan.TicksPerSecond - _lastTimeShowing > 60f)
            {
                _toDispose = false;
                try
                {
                    //Создаются контролы
                    int x = (int)(GraphicInstance.Window.Width - WIDTH) / 2;
                    int y = (int)(GraphicInstance.Window.Height - HEIGHT) / 2;
                    Rect = new Rectangle(x, y, WIDTH, HEIGHT);

                    _panel = new Panel(x, y, WIDTH, HEIGHT, PanelType.Rounded, ButtonZoomableRadius.RoundedRect15);
                    _panel.Color = Color.FromNonPremultiplied(0, 0, 0, 60);
                    _panel.WithShadow = true;

                    NumPad numPad = new NumPad(32, 130, 388, 361, true);
					numPad.Font = Fonts.OpenSansBold43;
                    numPad.OnClick += ClickOnNumPad;

                    _display = new Panel(32, 33, 386, 76, PanelType.Rounded, ButtonZoomableRadius.RoundedRect15);
                    _display.Color = Themes.Theme.Instance.BgColorDisplay;

                    _label = new Label(0, 33 + (int)(76 - Fonts.OpenSans28.MeasureString("A").Y) / 2 + y, Themes.Theme.Instance.PinPadTextColor, Fonts.OpenSans28);
                    _label.Color = Themes.Theme.Instance.PinPadTextColor;

                    _panel.Controls.Add(_display);
                    _panel.Controls.Add(numPad);

                    _erh = new AutoResetEvent(false);
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }

                _passwordConfig = passwordConfig;
                _tryes = 0;
                _lastTimeShowing = DateTime.Now.Ticks / (double)TimeSpan.TicksPerSecond;
                _stringBuilder = new StringBuilder(4);

                _visibled = true;
				string threadName = System.Threading.Thread.CurrentThread.Name;
				Task.Run(() =>
                {
                    try
                    {
						Thread.CurrentThread.SetName(threadName + "/t_70");
                        _erh.WaitOne(waitingTime);
                        OnClosed?.Invoke();
                        _toDispose = true;
                    }
                    catch (Exception) { }
                });
            }
        }

        /// <summary>
        /// Обработка ввода символа для пин-пада
        /// </summary>
        /// <param name="obj"></param>
        private void ClickOnNumPad(string obj, string symbol)
        {
            if (_label.GetTextValue().Length > 3) return;

            switch (symbol)
            {
                case "cancel":
                    _label.SetText(string.Empty);
                    _erh.Set();
                    break;

                case "reset":
                    _label.SetText(string.Empty);
                    _stringBuilder.Clear();
                    break;

                default:
                    _label.SetText(_label.GetTextValue() + "*");
                    CenteringLabel();
                    _stringBuilder.Append(symbol);

                    if (_label.GetTextValue().Length == 4)
                    {
						string threadName = System.Threading.Thread.CurrentThread.Name;
						if (_stringBuilder.ToString() == _passwordConfig)
                        {
                            _label.SetText("~Доступ дозволено");
                            CenteringLabel();
                            AccessAllowed();
                        }
						else
						{
                            _label.SetText("~Не вірно!");
                            CenteringLabel();
                            Task.Run(() =>
                            {
                                try
                                {
                                    Thread.CurrentThread.SetName(threadName + "/t_71");
                                    Thread.Sleep(2000);
                                    _label.SetText(string.Empty);
                                    _stringBuilder.Clear();
                                }
                                catch (Exception e)
                                {
                                    Logs.AppError.Warning(e.ToString());
                                }
                            });

                            _tryes++;
                            if (_tryes > 2)
                            {
                                _erh.Set();
                                _lastTimeShowing = DateTime.Now.Ticks / (double)TimeSpan.TicksPerSecond;
                            }
                        }
                    }
                    break;
            }
        }

        private void CenteringLabel()
        {
            _label.SetPosition((_display.Rect.Width - (int)_label.Font.MeasureString(_label.GetTextValue()).X) / 2 + _display.Rect.X, _label.Rect.Y);
        }

        private void AccessAllowed()
        {
            string threadName = System.Threading.Thread.CurrentThread.Name;
            Task.Run(() =>
            {
                try
                {
					Thread.CurrentThread.SetName(threadName + "/t_72");
                    Thread.Sleep(2000);
                    _lastTimeShowing = DateTime.Now.AddMinutes(-2).Ticks / (double)TimeSpan.TicksPerSecond;    //Установка времени для повторного отображения без ожидания
                    OnAllowAccess?.Invoke();
                    _erh.Set();
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }
            });
        }

        /// <summary>
        /// <see cref="Control.Offset(int, int)"/>
        /// </summary>
        public override void Offset(int x, int y)
        {
        }

        /// <summary>
        /// <see cref="Control.SetPosition(int, int)"/>
        /// </summary>
        public override void SetPosition(int x, int y)
        {
        }

        /// <summary>
        /// Обработка нажатия в панельке
        /// </summary>
        public override bool ClickInControl()
        {
            if (_toDispose) Dispose();
            if (!_visibled) return false;

            return _panel.ClickInControl();
        }

        /// <summary>
        /// <see cref="Control.Draw"/>
        /// </summary>
        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        /// <summary>
        /// <see cref="Control.Draw(SpriteBatch)"/>
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch)
        {
            if (_toDispose) Dispose();
            if (!_visibled) return;

            _panel.Draw(spriteBatch);
            _label.Draw(spriteBatch);
        }

        /// <summary>
        /// Утилизирующие действия
        /// </summary>
        protected override void DisposeX()
        {
            _visibled = false;
            _toDispose = false;
            _panel = null;
            _stringBuilder = null;
        }
    }
}
