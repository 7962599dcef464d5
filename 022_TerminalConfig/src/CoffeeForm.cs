/*
 * Searches for a coffee machine through Equipment.Instance.InitCoffeeCooker on a thread-pool
 * thread while a 50 ms timer animates a spinning blue arc, then shows the outcome in label1. Both
 * buttons are wired to Button_Click. The search button starts the timer and the search. The other
 * button stops the timer, aborts the worker thread if one is alive, and closes the form. The
 * worker stores itself in _searchingThread so the close path can reach it, and clears it in
 * finally. After the await, code resumes on the UI thread, stops the animation, erases the arc
 * area and maps the result to a status text.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Terminal.Engine;

namespace Terminal.Config
{
    public class CoffeeForm : Form
    {
        /// <summary>
        /// Start angle and sweep of the arc passed to DrawArc; despite its name, _endAngle is the
        /// sweep, so a negative value draws counter-clockwise.
        /// </summary>
        float _startAngle;
        float _endAngle;
        /// <summary>
        /// Amounts added to the start angle and the sweep on each timer tick; timer1_Tick switches
        /// them between a growing and a shrinking phase.
        /// </summary>
        float _stepStart;
        float _stepEnd;
        /// <summary>
        /// _rect is the square repainted in the control color to erase the previous frame;
        /// _arcRegion sits 8 pixels inside it on every side, so a 15-pixel pen stays within the
        /// erased area.
        /// </summary>
        Rectangle _rect;
        Rectangle _arcRegion;
        Thread _searchingThread;
        private System.Windows.Forms.Button butSearch;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Timer timer1;
        private System.ComponentModel.IContainer components = null;

        public CoffeeForm()
        {
            InitializeComponent();
            // -90 degrees is the top of the circle, because GDI+ measures angles clockwise from
            // the positive x-axis.
            _startAngle = -90.0f;
            _endAngle = 0.1f;
            _stepStart = 2;
            _stepEnd = 10;
            _rect = new Rectangle(150, 65, 90, 90);
            _arcRegion = new Rectangle(158, 73, 74, 74);
        }

        private void Button_Click(object sender, EventArgs e)
        {
            if (sender == butSearch)
            {
                timer1.Start();
                FindCoffee();
            }
            else
            {
                timer1.Stop();
                if (_searchingThread != null && _searchingThread.IsAlive)
                    _searchingThread.Abort();
                Close();
            }
        }

        private async void FindCoffee()
        {
            label1.Text = "Поиск...";
            // Stays CoffeeNotDetected if the search throws, which falls to the default branch of
            // the switch below.
            var res = Entities.EventType.CoffeeNotDetected;
            await Task.Run(() =>
            {
                try
                {
                    _searchingThread = Thread.CurrentThread;
                    res = Equipment.Instance.InitCoffeeCooker(null);
                }
                catch (Exception ex)
                {
                    Terminal.Service.Loging.Logs.AppError.Warning(ex.ToString());
                    return;
                }
                finally
                {
                    _searchingThread = null;
                }
            });
            // The form may have been closed during the search, and its controls must not be
            // touched once it is disposed.
            if (IsDisposed)
                return;
            timer1.Stop();
            Graphics graph = Graphics.FromHwnd(this.Handle);
            graph.FillRectangle(new SolidBrush(SystemColors.Control), _rect);
            graph.Dispose();
            switch (res)
            {
                case Entities.EventType.CoffeeDetectedSuccessfully:
                    label1.Text = "найден на порту " + Engine.Equipment.Instance.CoffeeCooker.Port;
                    Equipment.Instance.CoffeeCooker.Dispose();
                    break;
                case Entities.EventType.CoffeeIsBusy:
                    label1.Text = "статус: ЗАЙНЯТИЙ";
                    Equipment.Instance.CoffeeCooker.Dispose();
                    break;
                case Entities.EventType.CoffeeStatus_Alarm:
                    label1.Text = "статус: ТРЕВОГА";
                    break;
                case Entities.EventType.CoffeeStatus_ErrCups:
                    label1.Text = "статус: ОШИБКА СТАКАНЧИКОВ";
                    break;
                case Entities.EventType.CoffeeStatus_FullCap:
                    label1.Text = "статус: ПЕРЕПОЛНЕНО ВЕДРО";
                    break;
                case Entities.EventType.CoffeeStatus_NoWater:
                    label1.Text = "статус: ОТСУТСТВУЕТ ВОДА";
                    break;
                case Entities.EventType.CoffeeStatus_TempErr:
                    label1.Text = "статус: ОШИБКА ТЕМПЕРАТУРЫ";
                    break;
                default:
                    label1.Text = "НЕ ОПРЕДЕЛЕН";
                    break;
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            _endAngle += _stepEnd;
            _startAngle += _stepStart;
            // With the initial values the sweep grows by 10 per tick, from 0.1 to 370.1 after 37
            // ticks. That passes 365 and starts the shrinking phase: the sweep falls by 7 while
            // the start runs ahead by 10. Growth resumes once the sweep turns negative and the
            // start is past 360.
            if (Math.Abs(_endAngle % 380) > 365)
            {
                _stepStart = 10.0f;
                _stepEnd = -7.0f;
            }
            else if (_startAngle > 360f && _endAngle < 0)
            {
                _stepStart = 2.0f;
                _stepEnd = 10.0f;
            }
            Graphics graph = Graphics.FromHwnd(this.Handle);
            graph.FillRectangle(new SolidBrush(SystemColors.Control), _rect);//background rectangle 
            Pen pen = new Pen(new SolidBrush(Color.Blue));
            pen.Width = 15;
            graph.DrawArc(pen, _arcRegion, _startAngle, _endAngle);
            graph.Dispose();
        }

        /// <summary>
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором форм Windows

        /// <summary>
        /// Требуемый метод для поддержки конструктора — не изменяйте 
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.butSearch = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // butSearch
            // 
            this.butSearch.Location = new System.Drawing.Point(12, 155);
            this.butSearch.Name = "butSearch";
            this.butSearch.Size = new System.Drawing.Size(80, 33);
            this.butSearch.TabIndex = 3;
            this.butSearch.Text = "ПОИСК";
            this.butSearch.UseVisualStyleBackColor = true;
            this.butSearch.Click += new System.EventHandler(this.Button_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(150, 155);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(80, 33);
            this.button2.TabIndex = 3;
            this.button2.Text = "ЗАКРЫТЬ";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.Button_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(35, 13);
            this.label1.TabIndex = 4;
            // 
            // timer1
            // 
            this.timer1.Interval = 50;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // CoffeeForm
            // 
            this.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(242, 200);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.butSearch);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Location = new System.Drawing.Point(100, 100);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Кофейный автомат";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
