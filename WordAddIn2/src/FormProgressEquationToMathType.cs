using System;
using System.Drawing;
using System.Windows.Forms;

namespace WordAddIn2
{
    // Cửa sổ tiến trình chuyển công thức, chạy vòng lặp thông điệp riêng trên luồng STA.
    // Luồng của Word ghi trạng thái (UpdateProgress); một Timer trên luồng của form đọc lại và vẽ,
    // nên gọi trước khi form có handle cũng không mất gì. MarkFinished đóng form ngay trên luồng đó.
    public class FormProgressEquationToMathType : Form
    {
        private readonly object _sync = new object();
        private int _current, _total;
        private string _status, _detail;
        private volatile bool _cancelled, _finished;

        private readonly Label lblStatus = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 36, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        private readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Top, Height = 22 };
        private readonly Label lblDetail = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 30, ForeColor = Color.DimGray };
        private readonly Button btnCancel = new Button { Text = "Dừng", Dock = DockStyle.Bottom, Height = 30 };
        private readonly Timer timer = new Timer { Interval = 100 };

        // Cửa sổ Word (ownerHwnd) chạy trên luồng khác nên không làm chủ form được: form nằm trên cùng (TopMost).
        public FormProgressEquationToMathType(int totalFormulas, IntPtr ownerHwnd)
        {
            _total = Math.Max(0, totalFormulas);
            _status = "Đang chuẩn bị chuyển đổi công thức...";
            Text = "Đang chuyển công thức sang MathType";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 140);
            Padding = new Padding(12);
            Controls.Add(lblDetail);
            Controls.Add(progressBar);
            Controls.Add(lblStatus);
            Controls.Add(btnCancel);
            btnCancel.Click += (s, e) => { _cancelled = true; btnCancel.Enabled = false; btnCancel.Text = "Đang dừng..."; };
            timer.Tick += (s, e) => Apply();
            Load += (s, e) => { Apply(); timer.Start(); };
            FormClosed += (s, e) => timer.Stop();
        }

        public FormProgressEquationToMathType(int totalFormulas, int ownerHwnd) : this(totalFormulas, new IntPtr(ownerHwnd)) { }

        /// <summary>Người dùng đã bấm "Dừng" (đọc được từ luồng khác).</summary>
        public bool IsCancelled => _cancelled;

        /// <summary>Ghi tiến độ từ bất kỳ luồng nào; chuỗi null giữ nguyên dòng chữ đang hiện.</summary>
        public void UpdateProgress(int current, int total, string status, string detail)
        {
            lock (_sync)
            {
                _current = current;
                _total = total;
                if (status != null) _status = status;
                if (detail != null) _detail = detail;
            }
        }

        /// <summary>Kết thúc: form đã đóng khi hàm trả về, trước hộp thông báo của người gọi (chưa có handle thì
        /// Load đóng nó); Application.Run trên luồng của nó trả về.</summary>
        public void MarkFinished()
        {
            _finished = true;
            try { if (IsHandleCreated && !IsDisposed) Invoke((MethodInvoker)Close); } catch { }
        }

        private void Apply()
        {
            if (_finished) { timer.Stop(); Close(); return; }
            lock (_sync)
            {
                progressBar.Maximum = Math.Max(1, _total);
                progressBar.Value = Math.Max(0, Math.Min(_current, progressBar.Maximum));
                lblStatus.Text = _status;
                lblDetail.Text = _detail ?? "";
            }
        }
    }
}
