using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace XNA.Controls
{
    /// <summary>
    /// Анимированный лоадер
    /// </summary>
    public class ApploadingProgressBar : Control
    {
        /// <summary>
        /// Радиус полуокружности боковых блоков
        /// </summary>
        private const int RADIUS = 49;
        /// <summary>
        /// Смещение блоков по X
        /// </summary>
        private const int X_POS = 440;
        /// <summary>
        /// Смещение блоков по Y
        /// </summary>
        private const int Y_POS = 500;
        /// <summary>
        /// Ширина общего блока
        /// </summary>
        private const int WIDTH = 400;
        /// <summary>
        /// Высота общего блока
        /// </summary>
        private const int HEIGHT = 104;
        /// <summary>
        /// Источник спрайта стекла
        /// </summary>
        private Rectangle[] _rectGlassSource;
        /// <summary>
        /// Назначение спрайта стекла
        /// </summary>
        private Rectangle[] _rectGlassDest;
        /// <summary>
        /// Назначение спрайта заливки слева
        /// </summary>
        private Rectangle _rectDestLeft;
        /// <summary>
        /// Назначение спрайта заливки справа
        /// </summary>
        private Rectangle _rectDestRight;

        /// <summary>
        /// Назначение спрайта лого
        /// </summary>
        private Rectangle _rectLogoDest;
        /// <summary>
        /// Массив квадратов с данными о градиенте левой заливки
        /// </summary>
        private List<Rectangle[]> _rectGradientDestLeft;
        /// <summary>
        /// Массив квадратов с данными о градиенте правой заливки
        /// </summary>
        private List<Rectangle[]> _rectGradientDestRight;

        /// <summary>
        /// Текущее значение левого блока
        /// </summary>
        private int _leftValue;
        /// <summary>
        /// Максимальное значение левого блока
        /// </summary>
        private int _leftMax;
        /// <summary>
        /// Текущее значение правого блока
        /// </summary>
        private int _rightValue;
        /// <summary>
        /// Максимальное значение правого блока
        /// </summary>
        private int _rightMax;
        /// <summary>
        /// Значение счётчика анимации
        /// </summary>
        private int _animationCounter;

        /// <summary>
        /// Текущее значение левого блока, преобразованное к float
        /// </summary>
        private float _leftValueF;
        /// <summary>
        /// Текущее значение правого блока, преобразованное к float
        /// </summary>
        private float _rightValueF;
        /// <summary>
        /// Весовой коэффициент
        /// </summary>
        private float _lerp;
        /// <summary>
        /// Соотношение сторон спрайта лого
        /// </summary>
        private float _aspectRatioLogo;
        /// <summary>
        /// Шаг уменьшения размера изображения лого во время анимации
        /// </summary>
        private float _stepSmile;

        /// <summary>
        /// Действие вычислений значения левого блока
        /// </summary>
        private Action _calcLeftRectangle;
        /// <summary>
        /// Действие вычислений значения правого блока
        /// </summary>
        private Action _calcRightRectangle;
        /// <summary>
        /// Действие вычислений максимального значения левого блока
        /// </summary>
        private Action _calcLeftMaxRectangle;
        /// <summary>
        /// Действие вычислений максимального значения правого блока
        /// </summary>
        private Action _calcRightMaxRectangle;

        /// <summary>
        /// Флаг начала анимации
        /// </summary>
        private bool _startAnimation;
        /// <summary>
        /// Флаг успешности анимации
        /// </summary>
        private bool _success;

        /// <summary>
        /// Цвет левого блока
        /// </summary>
        public Color LeftColor { get; set; }
        /// <summary>
        /// Цвет правого блока
        /// </summary>
        public Color RightColor { get; set; }
        
        /// <summary>
        /// Текущее значение левого блока
        /// </summary>
        public int LeftValue
        {
            get { return _leftValue; }
            set
            {
                // Nothing is recalculated here; an action is stored and applied on the next Draw.
                // A later set replaces it, and it reads _leftValue when it runs, so only the last
                // value set before Draw counts.
                _leftValue = value;
                //Подготовка к вычиления квадратов для заливки
                _calcLeftRectangle = () =>
                {
                    _leftValueF = (float)_leftValue;
                    // Each side spans WIDTH / 2 = 200 px. The first RADIUS px are the rounded end
                    // drawn as columns, and only the excess becomes this rectangle. Example: 50 of
                    // 100 gives 100 px, so a rectangle at x 489 with width 51.
                    if (((_leftValueF / (float)_leftMax) * (WIDTH / 2)) > (RADIUS))
                        //Если значение принадлежит прямоугольнику
                        _rectDestLeft = new Rectangle(X_POS + RADIUS, Y_POS + 3, (int)(((_leftValueF / (float)_leftMax) * (WIDTH / 2)) - RADIUS), HEIGHT - 7);
                    else
                        //Иначе принадлежит полуокружности
                        _rectDestLeft = new Rectangle(0, 0, 0, 0);

                    // Mean of both fill fractions, e.g. 50/100 and 100/100 give 0.75. It uses
                    // _rightValueF as last applied, not a right value still pending.
                    _lerp = ((float)(_leftValueF / _leftMax) + (float)(_rightValueF / _rightMax)) / 2;
                };
            }
        }
        /// <summary>
        /// Максимальное значение левого блока
        /// </summary>
        public int LeftMax
        {
            get { return _leftMax; }
            set
            {
                // The action uses _leftValueF from the last applied value, so a new max alone
                // rescales the existing fill.
                _leftMax = value;
                //Подготовка к вычиления квадратов для заливки
                _calcLeftMaxRectangle = () =>
                {
                    if (((_leftValueF / (float)_leftMax) * (WIDTH / 2)) > (RADIUS))
                        //Если значение принадлежит прямоугольнику
                        _rectDestLeft = new Rectangle(X_POS + RADIUS, Y_POS + 3, (int)(((_leftValueF / (float)_leftMax) * (WIDTH / 2)) - RADIUS), HEIGHT - 7);
                    else
                        //Иначе принадлежит полуокружности
                        _rectDestLeft = new Rectangle(0, 0, 0, 0);
                };
            }
        }
        /// <summary>
        /// Текущее значение правого блока
        /// </summary>
        public int RightValue
        {
            get { return _rightValue; }
            set
            {
                _rightValue = value;
                //Подготовка к вычиления квадратов для заливки
                _calcRightRectangle = () =>
                {
                    _rightValueF = (float)_rightValue;
                    if (((_rightValueF / (float)_rightMax) * (WIDTH / 2)) > (RADIUS))
                    {
                        //Если значение принадлежит прямоугольнику
                        int width_temp = (int)(((_rightValueF / (float)_rightMax) * (WIDTH / 2)) - RADIUS);
                        // The right fill grows leftwards from X_POS + WIDTH - RADIUS = 791, so X
                        // is 791 minus the width.
                        _rectDestRight = new Rectangle(X_POS + WIDTH - RADIUS - width_temp, Y_POS + 3, width_temp, HEIGHT - 7);
                    }
                    else
                        //Иначе принадлежит полуокружности
                        _rectDestRight = new Rectangle(0, 0, 0, 0);

                    _lerp = ((float)(_leftValueF / _leftMax) + (float)(_rightValueF / _rightMax)) / 2;
                };
            }
        }
        /// <summary>
        /// Максимальное значение правого блока
        /// </summary>
        public int RightMax
        {
            get { return _rightMax; }
            set
            {
                _rightMax = value;
                //Подготовка к вычиления квадратов для заливки
                _calcRightMaxRectangle = () =>
                {
                    if (((_rightValueF / (float)_rightMax) * (WIDTH / 2)) > (RADIUS))
                    {
                        //Если значение принадлежит прямоугольнику
                        int width_temp = (int)(((_rightValueF / (float)_rightMax) * (WIDTH / 2)) - RADIUS);
                        _rectDestRight = new Rectangle(X_POS + WIDTH - RADIUS - width_temp, Y_POS + 3, width_temp, HEIGHT - 7);
                    }
                    else
                        //Иначе принадлежит полуокружности
                        _rectDestRight = new Rectangle(0, 0, 0, 0);
                };
            }
        }

        /// <summary>
        /// Single shared instance; the constructor is private.
        /// </summary>
        public static ApploadingProgressBar Instance { get; } = new ApploadingProgressBar();

        private ApploadingProgressBar()
        {
            Rect = new Rectangle(X_POS, Y_POS, WIDTH, HEIGHT);

            //Рассчитывается размер секторов стекла и его расположение
            _rectGlassSource = ControlHelper.SpliteRect3x1(LoaderTextureFont.GetRectangle("Glass"), 72);
            _rectGlassDest = ControlHelper.SpliteRect3x1(Rect, 72);
            _rectLogoDest = new Rectangle(Y_POS, 522, 277, 51);
            // Kept so the shrinking logo keeps its proportions, about 5.43.
            _aspectRatioLogo = 277f / 51;

            //Рассчитывется массив квадратов градиентного градиента для левого и правого блоков заливки
            _rectGradientDestLeft = new List<Rectangle[]>();
            _rectGradientDestRight = new List<Rectangle[]>();
            // One column per pixel of the rounded end: j runs from -49 to -1, giving 49 columns,
            // as many as RADIUS.
            for (int i = 1, j = -49; j < 0; j++, i++)
            {
                // Half-height of a circle of radius 49 (2401 = 49²) at offset j: j = -49 gives 0,
                // j = -1 gives round(√2400) = 49.
                int height = (int)Math.Round(Math.Sqrt(2401 - Math.Pow(j, 2)));
                // Columns are centred on y 549 + 2 and span twice the half-height. The left ones
                // run right from x 441, and the right ones run left from x 838 (840 = X_POS +
                // WIDTH).
                _rectGradientDestLeft.Add(ControlHelper.SpliteRect1x3(new Rectangle(440 + i, 549 - (height) + 2, 1, height * 2), 1));
                _rectGradientDestRight.Add(ControlHelper.SpliteRect1x3(new Rectangle(840 - (i + 1), 549 - (height) + 2, 1, height * 2), 1));
            }

            //Задание начальных значений для прогресс-блоков
            _leftMax = 100;
            // Set through the fields, not the properties, so no action is queued, and the fill
            // rectangles stay empty until a value is set.
            _rightMax = 100;
            LeftColor = Color.White;
            RightColor = Color.Black;

            _lerp = 0;
        }

        // Полоса стоит на своём месте экрана загрузки: двигать её нечего.
        public override void SetPosition(int x, int y) { }

        public override void Offset(int x, int y) { }

        public override void Draw()
        {
            // While hidden, pending recalculations are not applied and the logo animation does not
            // advance.
            if (!Visibled) return;

            #region Рисование заливки
            // Draws one column per pixel the fill reaches, but the break below stops at the last
            // of the 49 columns so the index never passes the list.
            for (int i = 0; i < _leftValueF / _leftMax * (WIDTH / 2); i++)
            {
                Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, _rectGradientDestLeft[i][0], new Color((int)LeftColor.R, (int)LeftColor.G, (int)LeftColor.B) * 0.4f);
                Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, _rectGradientDestLeft[i][1], LeftColor);
                Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, _rectGradientDestLeft[i][2], new Color((int)LeftColor.R, (int)LeftColor.G, (int)LeftColor.B) * 0.4f);
                if (i == _rectGradientDestLeft.Count - 1) break;
            }
            for (int i = 0; i < _rightValueF / _rightMax * (WIDTH / 2); i++)
            {

                Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, _rectGradientDestRight[i][0], new Color((int)RightColor.R, (int)RightColor.G, (int)RightColor.B) * 0.4f);
                Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, _rectGradientDestRight[i][1], RightColor);
                Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, _rectGradientDestRight[i][2], new Color((int)RightColor.R, (int)RightColor.G, (int)RightColor.B) * 0.4f);
                if (i == _rectGradientDestRight.Count - 1) break;
            }
            // Drawn after the columns. It is empty while the fill stays within the rounded end.
            Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, _rectDestLeft, LeftColor);
            Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, _rectDestRight, RightColor);
            #endregion

            GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectGlassDest[0], _rectGlassSource[0], Color.White);
            GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectGlassDest[1], _rectGlassSource[1], Color.White);
            GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectGlassDest[2], _rectGlassSource[2], Color.White);

            //Рассчитывается анимация логотипа
            _animationCounter++;
            // Runs on the first seven Draw calls after construction or StartAnimation. Height
            // drops 2 per frame, from 51 to 37, and Y moves down 1 on odd counts, 4 in all.
            if (_animationCounter < 8)
            {
                _rectLogoDest.Height -= 2;
                _rectLogoDest.Width = (int)(_rectLogoDest.Height * _aspectRatioLogo);
                if (_animationCounter % 2 == 1)
                    _rectLogoDest.Y += 1;
                // Recentres within the starting 277 px width: at height 49 the width is 266, so X
                // = 500 + 5 = 505.
                _rectLogoDest.X = Y_POS + (277 - _rectLogoDest.Width) / 2;
            }
            // The max actions run before the value actions, so when both are pending, the value
            // action sets the final rectangle and also refreshes the float copy. All four run
            // after drawing, so a change shows from the next frame.
            if (_calcLeftMaxRectangle != null)
            {
                _calcLeftMaxRectangle();
                _calcLeftMaxRectangle = null;
            }
            if (_calcRightMaxRectangle != null)
            {
                _calcRightMaxRectangle();
                _calcRightMaxRectangle = null;
            }
            if (_calcLeftRectangle != null)
            {
                _calcLeftRectangle();
                _calcLeftRectangle = null;
            }
            if (_calcRightRectangle != null)
            {
                _calcRightRectangle();
                _calcRightRectangle = null;
            }
        }

        /// <summary>
        /// Запуск анимации
        /// </summary>
        /// <param name="success">Успешность анимации</param>
        public void StartAnimation(bool success)
        {
            _success = success;
            // Restarting the counter replays the logo shrink on the next seven Draw calls.
            _animationCounter = 0;
            _startAnimation = true;
        }
    }
}
