/*
 * Dialog for graphic-mode print settings. The settings constructor copies paper width, font size,
 * line interval and right offset into the controls, and fills the font list from TTF/OTF files.
 * Values writes the choices back into a PrintSettings. The offset spinner and its label are
 * visible only while 57 mm paper is chosen, and selecting a font previews it on the caption label.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Terminal.Config.UserControls;
using Terminal.Entities;
using Point = System.Drawing.Point;
using Terminal.Service.Loging;

namespace Terminal.Config
{
    public class GraphicPrintSettings : Form
    {
        private Spin spinInterval;
        private Spin spinFontSize;
        private Spin spinOffset;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private Button butApply;
        private Button butCancel;
        private GroupBox groupBox;
        private RadioButton rb80;
        private RadioButton rb57;
        private ListBox lbFonts;
        private System.ComponentModel.IContainer components = null;

        public GraphicPrintSettings()
        {
            InitializeComponent();
        }

        public GraphicPrintSettings(PrintSettings settings)
        {
            InitializeComponent();
            spinFontSize.Value = settings.FontSizeForGraphicMode;
            spinInterval.Value = settings.IntervalBetweenLines;
            // Only the 58 width value maps to the 57 mm button; any other width leaves the 80 mm
            // default checked. Setting rb57 raises its CheckedChanged handler, which shows the
            // offset controls.
            rb57.Checked = settings.PaperWidth == PaperWidth.WIDTH_58;
            spinOffset.Value = settings.OffsetX;

            // Шрифт
            DirectoryInfo fonts = new DirectoryInfo("/usr/share/fonts/ttf");
            if (fonts.Exists)
            {
                foreach (FileInfo fi in fonts.GetFiles().OrderBy(x => x.Name))
                {
                    if (fi.Extension.ToLower() != ".ttf" && fi.Extension.ToLower() != ".otf") continue;
                    // The family name is the file name up to its first dot, so "Foo.Bold.ttf" is
                    // listed as "Foo", and files that share a prefix add duplicate entries.
                    string f = fi.Name.Split('.')[0];
                    lbFonts.Items.Add(f);
                    if (settings.FontName != null && f == settings.FontName) lbFonts.SelectedItem = f;
                }

                // When the stored font was not found, a fixed default family is selected; this
                // takes effect only if that name is in the list, otherwise nothing stays selected.
                if (lbFonts.SelectedIndex < 0) lbFonts.SelectedItem = "Nimbus Sans Narrow";
            }
        }

        private void Button_Click(object sender, EventArgs e)
        {
            DialogResult = sender == butApply ? DialogResult.OK : DialogResult.Cancel;
            Close();
        }

        public void Values(PrintSettings settings)
        {
            settings.PaperWidth = rb57.Checked ? PaperWidth.WIDTH_58 : PaperWidth.WIDTH_80;
            // The spinner limits set in InitializeComponent (0–15, 10–24, 0–15) keep these casts
            // within byte range.
            settings.IntervalBetweenLines = (byte) spinInterval.Value;
            settings.FontSizeForGraphicMode = (byte) spinFontSize.Value;
            settings.OffsetX = (byte) spinOffset.Value;
            if (lbFonts.SelectedIndex >= 0) settings.FontName = lbFonts.SelectedItem.ToString();
        }

        private void LbFontsOnSelectedIndexChanged(object sender, EventArgs e)
        {
            if (lbFonts.SelectedIndex >= 0)
                label3.Font = new System.Drawing.Font(lbFonts.SelectedItem.ToString().Split('.')[0], 12F,
                    System.Drawing.FontStyle.Regular);
            Logs.Debug.Debug($"Font family: {label3.Font.FontFamily}, font name: {label3.Font.Name}");
        }

        private void Rb57OnCheckedChanged(object sender, EventArgs e)
        {
            spinOffset.Visible = label4.Visible = rb57.Checked;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            spinInterval = new Spin();
            spinFontSize = new Spin();
            label1 = new Label();
            label2 = new Label();
            label3 = new Label();
            label4 = new Label();
            butApply = new Button();
            butCancel = new Button();
            rb80 = new RadioButton();
            rb57 = new RadioButton();
            lbFonts = new ListBox();
            spinOffset = new Spin();
            groupBox = new GroupBox();
            groupBox.SuspendLayout();
            SuspendLayout();

            label1.AutoSize = true;
            label1.Location = new Point(175, 294);
            label1.Name = "label1";
            label1.Size = new Size(287, 20);
            label1.TabIndex = 100;
            label1.Text = "Междустрочное расстояние, px";

            label2.AutoSize = true;
            label2.Location = new Point(175, 196);
            label2.Name = "label2";
            label2.Size = new Size(258, 20);
            label2.TabIndex = 100;
            label2.Text = "Размер шрифта, pt";

            label3.AutoSize = true;
            label3.Location = new Point(20, 165);
            label3.Name = "label3";
            label3.Size = new Size(258, 20);
            label3.TabIndex = 100;
            label3.Text = "Название шрифта";

            spinInterval.Font = new Font("Arial", 30F, FontStyle.Regular, GraphicsUnit.Point, 204);
            spinInterval.Increment = 1;
            spinInterval.Location = new Point(402, 273);
            spinInterval.Margin = new Padding(11, 10, 11, 10);
            spinInterval.Maximum = 15;
            spinInterval.Minimum = 0;
            spinInterval.Name = "spinInterval";
            spinInterval.Size = new Size(102, 64);
            spinInterval.TabIndex = 3;
            spinInterval.Value = 3;
            spinInterval.WidthTextField = 60;

            spinFontSize.Font = new Font("Arial", 30F, FontStyle.Regular, GraphicsUnit.Point, 204);
            spinFontSize.Increment = 1;
            spinFontSize.Location = new Point(402, 175);
            spinFontSize.Margin = new Padding(11, 10, 11, 10);
            spinFontSize.Maximum = 24;
            spinFontSize.Minimum = 10;
            spinFontSize.Name = "spinFontSize";
            spinFontSize.Size = new Size(102, 64);
            spinFontSize.TabIndex = 2;
            spinFontSize.Value = 14;
            spinFontSize.WidthTextField = 60;

            butApply.Location = new Point(230, 385);
            butApply.Name = "butApply";
            butApply.Size = new Size(130, 50);
            butApply.TabIndex = 0;
            butApply.Text = "ПРИМЕНИТЬ";
            butApply.UseVisualStyleBackColor = false;
            butApply.Focus();
            butApply.Click += Button_Click;

            butCancel.Location = new Point(380, 385);
            butCancel.Name = "butCancel";
            butCancel.Size = new Size(135, 50);
            butCancel.TabIndex = 0;
            butCancel.Text = "ОТМЕНА";
            butCancel.UseVisualStyleBackColor = false;
            butCancel.Focus();
            butCancel.Click += Button_Click;

            rb80.Font = new Font("Arial", 14.25F, FontStyle.Regular, GraphicsUnit.Point, 204);
            rb80.Checked = true;
            rb80.ForeColor = SystemColors.ControlText;
            rb80.Location = new Point(15, 35);
            rb80.Name = "rb80";
            rb80.Size = new Size(160, 26);
            rb80.TabIndex = 2;
            rb80.Text = "80 милиметров";
            rb80.UseVisualStyleBackColor = true;

            rb57.Font = new Font("Arial", 14.25F, FontStyle.Regular, GraphicsUnit.Point, 204);
            rb57.ForeColor = SystemColors.ControlText;
            rb57.Location = new Point(15, 85);
            rb57.Name = "rb57";
            rb57.Size = new Size(150, 26);
            rb57.TabIndex = 2;
            rb57.Text = "57 милиметров";
            rb57.UseVisualStyleBackColor = true;
            rb57.CheckedChanged += Rb57OnCheckedChanged;

            label4.AutoSize = true;
            label4.ForeColor = SystemColors.ControlText;
            label4.Location = new Point(202, 60);
            label4.Name = "label4";
            label4.Size = new Size(258, 20);
            label4.TabIndex = 100;
            label4.Visible = false;
            label4.Text = "Сместить вправо, мм";

            spinOffset.Font = new Font("Arial", 30F, FontStyle.Regular, GraphicsUnit.Point, 204);
            spinOffset.Increment = 1;
            spinOffset.Location = new Point(370, 37);
            spinOffset.Margin = new Padding(11, 10, 11, 10);
            spinOffset.Maximum = 15;
            spinOffset.Minimum = 0;
            spinOffset.Name = "spinOffset";
            spinOffset.Size = new Size(102, 64);
            spinOffset.TabIndex = 2;
            spinOffset.Value = 0;
            spinOffset.Visible = false;
            spinOffset.WidthTextField = 60;

            groupBox.Controls.Add(rb80);
            groupBox.Controls.Add(rb57);
            groupBox.Controls.Add(label4);
            groupBox.Controls.Add(spinOffset);
            groupBox.ForeColor = Color.Blue;
            groupBox.Location = new Point(20, 15);
            groupBox.Name = "groupBox";
            groupBox.Size = new Size(500, 135);
            groupBox.TabIndex = 14;
            groupBox.TabStop = false;
            groupBox.Text = "Ширина бумаги";

            lbFonts.Location = new Point(20, 200);
            lbFonts.FormattingEnabled = true;
            lbFonts.ItemHeight = 40;
            lbFonts.Size = new Size(140, 250);
            lbFonts.TabIndex = 4;
            lbFonts.SelectedIndexChanged += LbFontsOnSelectedIndexChanged;

            AutoScaleDimensions = new SizeF(9F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(535, 452);
            Controls.Add(butCancel);
            Controls.Add(butApply);
            Controls.Add(label3);
            Controls.Add(label2);
            Controls.Add(label1);
            Controls.Add(spinFontSize);
            Controls.Add(spinInterval);
            Controls.Add(groupBox);
            Controls.Add(lbFonts);
            Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, 204);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            Margin = new Padding(4, 5, 4, 5);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "NetworkParams";
            Text = "Параметры печати";
            groupBox.ResumeLayout(false);
            groupBox.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
