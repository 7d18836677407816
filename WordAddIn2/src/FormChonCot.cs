using System.Drawing;
using System.Windows.Forms;

namespace WordAddIn2
{
    public class FormChonCot : Form
    {
        public int SoCot { get; private set; }
        public bool IsAuto { get; private set; }

        public FormChonCot()
        {
            this.Text = "Chọn kiểu chia cột";
            this.Size = new Size(400, 160);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;

            Label lbl = new Label { Text = "Thầy muốn chia đáp án thành mấy cột?", Location = new Point(30, 20), AutoSize = true };
            
            Button btn2Cot = new Button { Text = "2 CỘT", Location = new Point(30, 60), Width = 90, Height = 40, BackColor = Color.LightBlue, DialogResult = DialogResult.OK };
            Button btn4Cot = new Button { Text = "4 CỘT", Location = new Point(140, 60), Width = 90, Height = 40, BackColor = Color.LightGreen, DialogResult = DialogResult.OK };
            Button btnAuto = new Button { Text = "TỰ ĐỘNG", Location = new Point(250, 60), Width = 100, Height = 40, BackColor = Color.Gold, DialogResult = DialogResult.OK };

            btn2Cot.Click += (s, e) => { SoCot = 2; this.Close(); };
            btn4Cot.Click += (s, e) => { SoCot = 4; this.Close(); };
            btnAuto.Click += (s, e) => { IsAuto = true; SoCot = 0; this.Close(); };

            this.Controls.Add(lbl);
            this.Controls.Add(btn2Cot);
            this.Controls.Add(btn4Cot);
            this.Controls.Add(btnAuto);
        }
    }
}
