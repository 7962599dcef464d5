/*
 * Dialog for editing a weekly shutdown schedule: one time for every day or a separate time per
 * weekday, plus a wake-up time and a flag. The caller loads an existing ShutdowningSchedule with
 * SetTime, shows the form, and after an OK result reads a newly built schedule back with
 * GetSchedule. The two radio buttons decide which time boxes are enabled, and clicking an enabled
 * box opens an on-screen time keyboard.
 */
using System;
using System.Windows.Forms;
using Terminal.Entities;

namespace Terminal.Config
{
    public class AutoShutdown : Form
    {
        RadioButton rbEveryday;
        RadioButton rbCustom;
        Label labMon;
        Label labTue;
        Label labWed;
        Label labThu;
        Label labFri;
        Label labSat;
        Label labSun;
        Label labWakeUp;
        TextBox tbMon;
        TextBox tbTue;
        TextBox tbWed;
        TextBox tbThu;
        TextBox tbFri;
        TextBox tbSat;
        TextBox tbSun;
        TextBox tbEveryDay;
        TextBox tbWakeUp;
        Button butApply;
        Button butCancel;
        CheckBox cbDonotCheckWorkTime;
        private System.ComponentModel.IContainer components = null;

        public AutoShutdown()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Checking rbCustom raises rbCustom_CheckedChanged, which enables the per-day boxes. When
        /// Custom is false nothing is checked here, so the form keeps its current mode (rbEveryday
        /// on a new form). All times are copied in whichever mode is active.
        /// </summary>
        public void SetTime(ShutdowningSchedule schedule)
        {
            if( schedule.Custom )
            {
                rbCustom.Checked = true;
            }

            tbEveryDay.Text = schedule.Everyday;
            tbFri.Text = schedule.GetTime( DayOfWeek.Friday );
            tbMon.Text = schedule.GetTime( DayOfWeek.Monday );
            tbTue.Text = schedule.GetTime( DayOfWeek.Tuesday );
            tbWed.Text = schedule.GetTime( DayOfWeek.Wednesday );
            tbThu.Text = schedule.GetTime( DayOfWeek.Thursday );
            tbSat.Text = schedule.GetTime( DayOfWeek.Saturday );
            tbSun.Text = schedule.GetTime( DayOfWeek.Sunday );

            cbDonotCheckWorkTime.Checked = schedule.DoNotDetectWorkingTimeAfterShutdown;

            // A stored wake-up time wins. Otherwise one is derived only when the point config
            // requires shutdown by lock and also has a synchronization time; if neither holds, the
            // box is left unchanged.
            if( !string.IsNullOrEmpty( schedule.WakeUp ) )
                tbWakeUp.Text = schedule.WakeUp;
            else if( Service.Settings.ApplicationConfig.Instance.Point.NeedShutdowByLock &&
                     !string.IsNullOrEmpty( Service.Settings.ApplicationConfig.Instance.Point.TimeSynchronizeNeccesary ) )
            {
                // The fixed date only gives DateTime.Parse a full date-time to read, and Parse
                // throws if the configured text is not a time. Example: "22:30" plus 45 minutes
                // gives "23:15", and "23:50" plus 20 gives "00:10" because only TimeOfDay is kept.
                DateTime t = DateTime.Parse( "2000-04-27 " + Service.Settings.ApplicationConfig.Instance.Point.TimeSynchronizeNeccesary.Trim() );
                t = t.AddMinutes( Service.Settings.ApplicationConfig.Instance.Point.MinutesBeforePowerOn );
                tbWakeUp.Text = t.TimeOfDay.ToString( @"hh\:mm" );
            }
        }

        /// <summary>
        /// Radio buttons in one container are exclusive, so both handlers fire on every switch and
        /// only the newly checked one acts. The wake-up box and its label stay enabled in both
        /// modes.
        /// </summary>
        private void rbEveryday_CheckedChanged( object sender, EventArgs e )
        {
            if( rbEveryday.Checked )
            {
                tbEveryDay.Enabled = true;
                tbFri.Enabled = false;
                tbMon.Enabled = false;
                tbSat.Enabled = false;
                tbSun.Enabled = false;
                tbThu.Enabled = false;
                tbTue.Enabled = false;
                tbWed.Enabled = false;

                labFri.Enabled = false;
                labMon.Enabled = false;
                labSun.Enabled = false;
                labSat.Enabled = false;
                labThu.Enabled = false;
                labWed.Enabled = false;
                labTue.Enabled = false;
            }
        }

        private void rbCustom_CheckedChanged( object sender, EventArgs e )
        {
            if( rbCustom.Checked )
            {
                tbEveryDay.Enabled = false;
                tbFri.Enabled = true;
                tbMon.Enabled = true;
                tbSat.Enabled = true;
                tbSun.Enabled = true;
                tbThu.Enabled = true;
                tbTue.Enabled = true;
                tbWed.Enabled = true;

                labFri.Enabled = true;
                labMon.Enabled = true;
                labSun.Enabled = true;
                labSat.Enabled = true;
                labThu.Enabled = true;
                labWed.Enabled = true;
                labTue.Enabled = true;
            }
        }

        /// <summary>
        /// Both Ok and Cancel use this handler, which dispatches on the control's Name. Changing
        /// either button's Name makes its click do nothing.
        /// </summary>
        private void butApply_Click( object sender, EventArgs e )
        {
            Button b = sender as Button;

            switch( b.Name )
            {
                case "butApply":
                    if( rbCustom.Checked )
                    {
                        // Custom mode passes if any day box or the wake-up box has text, so a
                        // filled tbWakeUp alone closes with OK. The text itself is not validated
                        // here.
                        if( string.IsNullOrEmpty( tbFri.Text ) && string.IsNullOrEmpty( tbMon.Text ) && string.IsNullOrEmpty( tbSat.Text ) && string.IsNullOrEmpty( tbSun.Text ) && string.IsNullOrEmpty( tbThu.Text ) && string.IsNullOrEmpty( tbTue.Text ) && string.IsNullOrEmpty( tbWed.Text ) && string.IsNullOrEmpty( tbWakeUp.Text ) )
                        {
                            MessageBox.Show( "Вы не задали время выключения ни для одного дня" );
                        }
                        else
                        {
                            DialogResult = System.Windows.Forms.DialogResult.OK;
                            Close();
                        }
                    }
                    else
                    {
                        if( string.IsNullOrEmpty( tbEveryDay.Text ) )
                            MessageBox.Show( "Вы не задали время выключения" );
                        else
                        {
                            DialogResult = System.Windows.Forms.DialogResult.OK;
                            Close();
                        }
                    }
                    break;
                case "butCancel":
                    DialogResult = System.Windows.Forms.DialogResult.Cancel;
                    Close();
                    break;
            }
        }

        /// <summary>
        /// Only enabled boxes raise MouseClick, so this follows the active mode. The keyboard
        /// receives the current text and the box's Tag (its caption), and the box changes only when
        /// the keyboard returns OK.
        /// </summary>
        private void textBox_MouseClick( object sender, MouseEventArgs e )
        {
            TextBox tb = sender as TextBox;

            KeyBoard keyBoard = new KeyBoard( tb.Text, tb.Tag as string, KeyBoard.KeyBoardMaskType.TimeEuropean );

            if( keyBoard.ShowDialog() == DialogResult.OK )
            {
                tb.Text = keyBoard.GetText();
            }
        }

        /// <summary>
        /// Writes all seven days and the everyday time whatever the mode, with empty boxes as empty
        /// strings. Only the Custom flag passed to the constructor records the chosen mode.
        /// </summary>
        public ShutdowningSchedule GetSchedule()
        {
            ShutdowningSchedule schedule = new ShutdowningSchedule( rbCustom.Checked );

            schedule.Add( DayOfWeek.Monday, tbMon.Text );
            schedule.Add( DayOfWeek.Tuesday, tbTue.Text );
            schedule.Add( DayOfWeek.Wednesday, tbWed.Text );
            schedule.Add( DayOfWeek.Thursday, tbThu.Text );
            schedule.Add( DayOfWeek.Friday, tbFri.Text );
            schedule.Add( DayOfWeek.Saturday, tbSat.Text );
            schedule.Add( DayOfWeek.Sunday, tbSun.Text );

            schedule.Everyday = tbEveryDay.Text;
            schedule.WakeUp = tbWakeUp.Text;

            schedule.DoNotDetectWorkingTimeAfterShutdown = cbDonotCheckWorkTime.Checked;

            return schedule;
        }

        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            this.rbEveryday = new System.Windows.Forms.RadioButton();
            this.rbCustom = new System.Windows.Forms.RadioButton();
            this.labMon = new System.Windows.Forms.Label();
            this.labTue = new System.Windows.Forms.Label();
            this.labWed = new System.Windows.Forms.Label();
            this.labThu = new System.Windows.Forms.Label();
            this.labFri = new System.Windows.Forms.Label();
            this.labSat = new System.Windows.Forms.Label();
            this.labSun = new System.Windows.Forms.Label();
            this.labWakeUp = new System.Windows.Forms.Label();
            this.tbMon = new System.Windows.Forms.TextBox();
            this.tbTue = new System.Windows.Forms.TextBox();
            this.tbWed = new System.Windows.Forms.TextBox();
            this.tbThu = new System.Windows.Forms.TextBox();
            this.tbFri = new System.Windows.Forms.TextBox();
            this.tbSat = new System.Windows.Forms.TextBox();
            this.tbSun = new System.Windows.Forms.TextBox();
            this.tbEveryDay = new System.Windows.Forms.TextBox();
            this.tbWakeUp = new System.Windows.Forms.TextBox();
            this.butApply = new System.Windows.Forms.Button();
            this.butCancel = new System.Windows.Forms.Button();
            this.cbDonotCheckWorkTime = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // rbEveryday
            // 
            this.rbEveryday.AutoSize = true;
            this.rbEveryday.Checked = true;
            this.rbEveryday.Location = new System.Drawing.Point(407, 35);
            this.rbEveryday.Name = "rbEveryday";
            this.rbEveryday.Size = new System.Drawing.Size(165, 29);
            this.rbEveryday.TabIndex = 0;
            this.rbEveryday.TabStop = true;
            this.rbEveryday.Text = "Каждый день";
            this.rbEveryday.UseVisualStyleBackColor = true;
            this.rbEveryday.CheckedChanged += new System.EventHandler(this.rbEveryday_CheckedChanged);
            // 
            // rbCustom
            // 
            this.rbCustom.AutoSize = true;
            this.rbCustom.Location = new System.Drawing.Point(44, 35);
            this.rbCustom.Name = "rbCustom";
            this.rbCustom.Size = new System.Drawing.Size(319, 29);
            this.rbCustom.TabIndex = 2;
            this.rbCustom.Text = "Выборочно            <ЧЧ:ММ>";
            this.rbCustom.UseVisualStyleBackColor = true;
            this.rbCustom.CheckedChanged += new System.EventHandler(this.rbCustom_CheckedChanged);
            // 
            // labWakeUp
            // 
            this.labWakeUp.AutoSize = true;
            this.labWakeUp.Location = new System.Drawing.Point(400, 180);
            this.labWakeUp.Name = "labWakeUp";
            this.labWakeUp.Size = new System.Drawing.Size(146, 25);
            this.labWakeUp.TabIndex = 0;
            this.labWakeUp.Text = "Время включения";
            // 
            // labMon
            // 
            this.labMon.AutoSize = true;
            this.labMon.Location = new System.Drawing.Point(39, 107);
            this.labMon.Name = "labMon";
            this.labMon.Size = new System.Drawing.Size(146, 25);
            this.labMon.TabIndex = 0;
            this.labMon.Text = "Понедельник";
            // 
            // labTue
            // 
            this.labTue.AutoSize = true;
            this.labTue.Location = new System.Drawing.Point(39, 160);
            this.labTue.Name = "labTue";
            this.labTue.Size = new System.Drawing.Size(94, 25);
            this.labTue.TabIndex = 0;
            this.labTue.Text = "Вторник";
            // 
            // labWed
            // 
            this.labWed.AutoSize = true;
            this.labWed.Location = new System.Drawing.Point(39, 214);
            this.labWed.Name = "labWed";
            this.labWed.Size = new System.Drawing.Size(77, 25);
            this.labWed.TabIndex = 0;
            this.labWed.Text = "Среда";
            // 
            // labThu
            // 
            this.labThu.AutoSize = true;
            this.labThu.Location = new System.Drawing.Point(39, 271);
            this.labThu.Name = "labThu";
            this.labThu.Size = new System.Drawing.Size(93, 25);
            this.labThu.TabIndex = 0;
            this.labThu.Text = "Четверг";
            // 
            // labFri
            // 
            this.labFri.AutoSize = true;
            this.labFri.Location = new System.Drawing.Point(39, 325);
            this.labFri.Name = "labFri";
            this.labFri.Size = new System.Drawing.Size(98, 25);
            this.labFri.TabIndex = 0;
            this.labFri.Text = "Пятница";
            // 
            // labSat
            // 
            this.labSat.AutoSize = true;
            this.labSat.Location = new System.Drawing.Point(39, 383);
            this.labSat.Name = "labSat";
            this.labSat.Size = new System.Drawing.Size(100, 25);
            this.labSat.TabIndex = 0;
            this.labSat.Text = "Суббота";
            // 
            // labSun
            // 
            this.labSun.AutoSize = true;
            this.labSun.Location = new System.Drawing.Point(39, 434);
            this.labSun.Name = "labSun";
            this.labSun.Size = new System.Drawing.Size(143, 25);
            this.labSun.TabIndex = 1;
            this.labSun.Text = "Воскресенье";
            // 
            // tbMon
            // 
            this.tbMon.Enabled = false;
            this.tbMon.Font = new System.Drawing.Font("Arial", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.tbMon.Location = new System.Drawing.Point(259, 101);
            this.tbMon.Name = "tbMon";
            this.tbMon.Size = new System.Drawing.Size(91, 39);
            this.tbMon.TabIndex = 3;
            this.tbMon.Tag = "Понедельник";
            this.tbMon.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbMon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.textBox_MouseClick);
            // 
            // tbTue
            // 
            this.tbTue.Enabled = false;
            this.tbTue.Font = new System.Drawing.Font("Arial", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.tbTue.Location = new System.Drawing.Point(259, 155);
            this.tbTue.Name = "tbTue";
            this.tbTue.Size = new System.Drawing.Size(91, 39);
            this.tbTue.TabIndex = 4;
            this.tbTue.Tag = "Вторник";
            this.tbTue.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbTue.MouseClick += new System.Windows.Forms.MouseEventHandler(this.textBox_MouseClick);
            // 
            // tbWed
            // 
            this.tbWed.Enabled = false;
            this.tbWed.Font = new System.Drawing.Font("Arial", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.tbWed.Location = new System.Drawing.Point(259, 209);
            this.tbWed.Name = "tbWed";
            this.tbWed.Size = new System.Drawing.Size(91, 39);
            this.tbWed.TabIndex = 5;
            this.tbWed.Tag = "Среда";
            this.tbWed.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbWed.MouseClick += new System.Windows.Forms.MouseEventHandler(this.textBox_MouseClick);
            // 
            // tbThu
            // 
            this.tbThu.Enabled = false;
            this.tbThu.Font = new System.Drawing.Font("Arial", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.tbThu.Location = new System.Drawing.Point(259, 263);
            this.tbThu.Name = "tbThu";
            this.tbThu.Size = new System.Drawing.Size(91, 39);
            this.tbThu.TabIndex = 6;
            this.tbThu.Tag = "Четверг";
            this.tbThu.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbThu.MouseClick += new System.Windows.Forms.MouseEventHandler(this.textBox_MouseClick);
            // 
            // tbFri
            // 
            this.tbFri.Enabled = false;
            this.tbFri.Font = new System.Drawing.Font("Arial", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.tbFri.Location = new System.Drawing.Point(259, 317);
            this.tbFri.Name = "tbFri";
            this.tbFri.Size = new System.Drawing.Size(91, 39);
            this.tbFri.TabIndex = 7;
            this.tbFri.Tag = "Пятница";
            this.tbFri.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbFri.MouseClick += new System.Windows.Forms.MouseEventHandler(this.textBox_MouseClick);
            // 
            // tbSat
            // 
            this.tbSat.Enabled = false;
            this.tbSat.Font = new System.Drawing.Font("Arial", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.tbSat.Location = new System.Drawing.Point(259, 371);
            this.tbSat.Name = "tbSat";
            this.tbSat.Size = new System.Drawing.Size(91, 39);
            this.tbSat.TabIndex = 8;
            this.tbSat.Tag = "Суббота";
            this.tbSat.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbSat.MouseClick += new System.Windows.Forms.MouseEventHandler(this.textBox_MouseClick);
            // 
            // tbSun
            // 
            this.tbSun.Enabled = false;
            this.tbSun.Font = new System.Drawing.Font("Arial", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.tbSun.Location = new System.Drawing.Point(259, 426);
            this.tbSun.Name = "tbSun";
            this.tbSun.Size = new System.Drawing.Size(91, 39);
            this.tbSun.TabIndex = 9;
            this.tbSun.Tag = "Воскресенье";
            this.tbSun.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbSun.MouseClick += new System.Windows.Forms.MouseEventHandler(this.textBox_MouseClick);
            // 
            // tbEveryDay
            // 
            this.tbEveryDay.Font = new System.Drawing.Font("Arial", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.tbEveryDay.Location = new System.Drawing.Point(446, 100);
            this.tbEveryDay.Name = "tbEveryDay";
            this.tbEveryDay.Size = new System.Drawing.Size(91, 39);
            this.tbEveryDay.TabIndex = 10;
            this.tbEveryDay.Tag = "Ежедневно";
            this.tbEveryDay.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbEveryDay.MouseClick += new System.Windows.Forms.MouseEventHandler(this.textBox_MouseClick);
            // 
            // tbWakeUp
            // 
            this.tbWakeUp.Font = new System.Drawing.Font("Arial", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.tbWakeUp.Location = new System.Drawing.Point(446, 230);
            this.tbWakeUp.Name = "tbWakeUp";
            this.tbWakeUp.Size = new System.Drawing.Size(91, 39);
            this.tbWakeUp.TabIndex = 10;
            this.tbWakeUp.Tag = "Время включения";
            this.tbWakeUp.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbWakeUp.MouseClick += new System.Windows.Forms.MouseEventHandler(this.textBox_MouseClick);
            // 
            // butApply
            // 
            this.butApply.Location = new System.Drawing.Point(446, 320);
            this.butApply.Name = "butApply";
            this.butApply.Size = new System.Drawing.Size(116, 60);
            this.butApply.TabIndex = 11;
            this.butApply.Text = "Ok";
            this.butApply.UseVisualStyleBackColor = true;
            this.butApply.Click += new System.EventHandler(this.butApply_Click);
            // 
            // butCancel
            // 
            this.butCancel.Location = new System.Drawing.Point(446, 400);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(116, 60);
            this.butCancel.TabIndex = 12;
            this.butCancel.Text = "Отмена";
            this.butCancel.UseVisualStyleBackColor = true;
            this.butCancel.Click += new System.EventHandler(this.butApply_Click);
            // 
            // cbDonotCheckWorkTime
            // 
            this.cbDonotCheckWorkTime.Location = new System.Drawing.Point(39, 510);
            this.cbDonotCheckWorkTime.AutoSize = true;
            this.cbDonotCheckWorkTime.Text = "Не проверять время работы при включении";
            // 
            // AutoShutdown
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 12F, 24F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 584, 584 );
            this.ControlBox = false;
            this.Controls.Add( this.butCancel );
            this.Controls.Add( this.butApply );
            this.Controls.Add( this.tbSun );
            this.Controls.Add( this.tbSat );
            this.Controls.Add( this.tbFri );
            this.Controls.Add( this.tbThu );
            this.Controls.Add( this.tbWed );
            this.Controls.Add( this.tbTue );
            this.Controls.Add( this.tbMon );
            this.Controls.Add( this.tbEveryDay );
            this.Controls.Add( this.tbWakeUp );
            this.Controls.Add( this.labSun );
            this.Controls.Add( this.labSat );
            this.Controls.Add( this.labFri );
            this.Controls.Add( this.labThu );
            this.Controls.Add( this.labWed );
            this.Controls.Add( this.labTue );
            this.Controls.Add( this.labMon );
            this.Controls.Add( this.labWakeUp );
            this.Controls.Add( this.rbCustom );
            this.Controls.Add( this.rbEveryday );
            this.Controls.Add( this.cbDonotCheckWorkTime );
            this.Font = new System.Drawing.Font( "Arial", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( (byte)( 204 ) ) );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding( 6, 5, 6, 5 );
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AutoShutdown";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Автовыключение";
            this.ResumeLayout( false );
            this.PerformLayout();

        }
    }
}
