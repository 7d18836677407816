/*
 * Builds the Windows Forms dialogs and data holders that sit inside Ribbon1 for exam shuffling.
 * FormCanChinh and FormTronDe work the same way: the constructor builds the controls, fills them
 * from a per-user registry key, and on closing with OK copies the trimmed control values into
 * public properties and writes them back to the registry. FormTronDe collects exam-header text, a
 * version count of 1 to 24, a mode from 1 to 3 and a required output folder, and saves only when
 * its remember box is checked. QuestionBlock, ExamKeyData and ExamData are plain containers with
 * lists that start empty, never null. FormOcrPanel's shown part declares only its controls, scan
 * state and a native loader import.
 */
using Microsoft.Office.Tools.Ribbon;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Drawing;
using System.Text.Json.Serialization;


namespace WordAddIn2
{
    public partial class Ribbon1
    {

        #region FormCanChinh
        public partial class FormCanChinh : System.Windows.Forms.Form
        {
            /// <summary>
            /// Adds a bold label at y and a text box 22 pixels below it, and assigns the new box to
            /// the caller's field through the ref parameter. The return value is the next free row,
            /// so calls can be chained: y = 20 puts the label at 20, the box at 42 and returns 80.
            /// </summary>
            private int AddInput(string label, ref TextBox txt, int y, string defVal)
            {
                Label lbl = new Label() { Text = label, Location = new Point(25, y), AutoSize = true, Font = new Font("Arial", 9, FontStyle.Bold) };
                txt = new TextBox() { Location = new Point(25, y + 22), Width = 395, Text = defVal, Font = new Font("Times New Roman", 11) };
                this.Controls.Add(lbl); this.Controls.Add(txt);
                return y + 60;
            }

            /// <summary>
            /// Runs only when the registry key already exists. Only non-empty strings replace the
            /// text box defaults, so a blank saved value leaves the default in place. Any
            /// exception, such as a value that cannot be converted, is discarded, and every control
            /// not yet set keeps its default.
            /// </summary>
            private void LoadSettings()
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REG_CANCHINH))
                    {
                        if (key != null)
                        {
                            string ten = key.GetValue("TenGiaoVien") as string;
                            string sdt = key.GetValue("SoDienThoai") as string;
                            string truong = key.GetValue("TenTruong") as string;
                            object isDe = key.GetValue("IsDeThiFormat");

                            // Each field is checked on its own, so a key that holds only some of
                            // the values still restores those values.
                            if (!string.IsNullOrEmpty(ten)) txtTen.Text = ten;
                            if (!string.IsNullOrEmpty(sdt)) txtSDT.Text = sdt;
                            if (!string.IsNullOrEmpty(truong)) txtTruong.Text = truong;
                            // The two radio buttons are set to opposite states so that exactly one
                            // format is selected after loading.
                            if (isDe != null)
                            {
                                bool b = Convert.ToBoolean(isDe);
                                radDeThi.Checked = b;
                                radVanBan.Checked = !b;
                            }
                        }
                    }
                }
                catch { }
            }

            /// <summary>
            /// CreateSubKey opens the key, or creates it on the first save, so this works on a
            /// first run. As in LoadSettings, any error is discarded and the dialog still closes
            /// normally.
            /// </summary>
            private void SaveSettings()
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REG_CANCHINH))
                    {
                        if (key != null)
                        {
                            key.SetValue("TenGiaoVien", txtTen.Text.Trim());
                            key.SetValue("SoDienThoai", txtSDT.Text.Trim());
                            key.SetValue("TenTruong", txtTruong.Text.Trim());
                            // SetValue stores a bool as its string form, and Convert.ToBoolean in
                            // LoadSettings reads that string back.
                            key.SetValue("IsDeThiFormat", radDeThi.Checked);
                        }
                    }
                }
                catch { }
            }

            /// <summary>
            /// The base handler runs first, then the values are captured. Nothing is copied or
            /// saved unless the form closes with OK, so cancelling leaves the public properties and
            /// the registry as they were.
            /// </summary>
            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                base.OnFormClosing(e);
                if (this.DialogResult == DialogResult.OK)
                {
                    TenGiaoVien = txtTen.Text.Trim();
                    SoDienThoai = txtSDT.Text.Trim();
                    TenTruong = txtTruong.Text.Trim();
                    IsDeThiFormat = radDeThi.Checked;
                    // Unlike FormTronDe, this form saves on every OK close and has no option to
                    // skip saving.
                    SaveSettings();
                }
            }
        }
        #endregion

        #region ========== TRỘN ĐỀ THI TRẮC NGHIỆM ==========

        /// <summary>
        /// Holds an integer start and end pair for one question and its correct answer.
        /// CorrectAnswer starts as an empty string, so it is non-null unless a caller sets it to
        /// null.
        /// </summary>
        public class QuestionBlock
        {
            public int StartPos { get; set; }
            public int EndPos { get; set; }
            public string CorrectAnswer { get; set; } = "";
        }
        /// <summary>
        /// Answer-key record for one exam version, numbered by MaDe, with three key lists that are
        /// created empty.
        /// </summary>
        public class ExamKeyData
        {
            public int MaDe { get; set; }

            public List<string> KeyP1 { get; set; } = new List<string>();
            public List<string> KeyP2 { get; set; } = new List<string>();
            public List<string> KeyP3 { get; set; } = new List<string>();
        }


        /// <summary>
        /// Groups question blocks into four lists. They are public fields rather than properties,
        /// and each one starts empty.
        /// </summary>
        public class ExamData
        {
            public List<QuestionBlock> Part1 = new List<QuestionBlock>();
            public List<QuestionBlock> Part2 = new List<QuestionBlock>();
            public List<QuestionBlock> Part3 = new List<QuestionBlock>();
            public List<QuestionBlock> Part4 = new List<QuestionBlock>();
            /// <summary>
            /// The sum is computed again on every read, so it always matches the current list
            /// counts, and it is 0 for a new instance.
            /// </summary>
            public int TotalQuestions => Part1.Count + Part2.Count + Part3.Count + Part4.Count;
        }


        /// <summary>
        /// Input form cho trộn đề thi trắc nghiệm - Hỗ trợ lưu trực tiếp thư mục.
        /// </summary>

        public class FormTronDe : System.Windows.Forms.Form
        {
            /// <summary>
            /// HKCU subkey used by both LoadSavedSettings and SaveSettings, so the form can restore
            /// its previous inputs when it opens.
            /// </summary>
            private const string REG_TRONDE = @"Software\ToolBrabeVikV1\TronDe";

            private TextBox txtSoGD;
            private TextBox txtTruong;
            private TextBox txtTieuDe;
            private TextBox txtMonThi;
            private TextBox txtNamHoc;
            private TextBox txtThoiGian;
            private TextBox txtThuMuc;
            private System.Windows.Forms.NumericUpDown nudSoLuong;
            private ComboBox cboKieuTron;
            private CheckBox chkChenTieuDe;
            private CheckBox chkGhiNho;

            /// <summary>
            /// Each public property has a private setter and is assigned only in OnFormClosing on
            /// an OK close. After any other close, the strings stay null and the numbers stay 0.
            /// </summary>
            public string SoGD { get; private set; }
            public string Truong { get; private set; }
            public string TieuDe { get; private set; }
            public string MonThi { get; private set; }
            public string NamHoc { get; private set; }
            public string ThoiGian { get; private set; }
            /// <summary>
            /// Taken from the numeric box, so it always falls between 1 and 24 when set.
            /// </summary>
            public int SoLuongDe { get; private set; }
            public string ThuMucLuu { get; private set; }
            /// <summary>
            /// Mode number from 1 to 3, one more than the combo box index (see OnFormClosing).
            /// </summary>
            public int KieuTron { get; private set; }
            public bool ChenTieuDe { get; private set; }

            /// <summary>
            /// Builds every control with a fixed position, then calls LoadSavedSettings as its last
            /// step. That call must come after the controls exist: if it ran earlier, the writes to
            /// null text boxes would throw, the catch would discard the error, and nothing would be
            /// restored.
            /// </summary>
            public FormTronDe()
            {
                // Formatting the window
                {
                    this.Text = "Cấu hình Trộn Đề Thi";
                    this.Size = new Size(560, 545);
                    // With AutoScroll set below, a window smaller than its content shows scroll
                    // bars instead of cutting off controls.
                    this.MinimumSize = new Size(520, 480);
                    this.StartPosition = FormStartPosition.CenterScreen;
                    this.FormBorderStyle = FormBorderStyle.Sizable;
                    this.MaximizeBox = true;
                    this.MinimizeBox = false;
                    this.AutoScroll = true;
                    this.Font = new Font("Arial", 9, FontStyle.Regular);

                    // HướNG DẫN FORMAT QUAN TRọNG (RED WARNING)
                    GroupBox grpNote = new GroupBox();
                    grpNote.Text = "LƯU Ý QUAN TRọNG TRƯỚ C KHI TRộN";
                    grpNote.Location = new Point(20, 10);
                    grpNote.Size = new Size(505, 78);
                    // Anchoring left and right lets the group boxes stretch with the window. That
                    // stretching raises the Resize event that the header group uses to lay out its
                    // two columns.
                    grpNote.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                    grpNote.Font = new Font("Arial", 9, FontStyle.Bold);
                    grpNote.ForeColor = Color.Red;
                    this.Controls.Add(grpNote);

                    Label lblNote = new Label();
                    lblNote.Location = new Point(12, 18);
                    lblNote.Size = new Size(480, 54);
                    lblNote.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                    lblNote.Font = new Font("Arial", 8.5f, FontStyle.Regular);
                    lblNote.ForeColor = Color.Black;
                    lblNote.Text = "1. CẤU TRÚC ĐỀ: Đặt tên các phần là Phần I, Phần II, Phần III...\n" +
                                   "   Đầu mỗi câu bắt đầu bằng: Câu 1, Câu 2...\n" +
                                   "2. ĐỊNH DẠNG ĐÁP ÁN: Bôi HIGHLIGHT (Vàng hoặc Đỏ) vào các đáp án đúng.";
                    grpNote.Controls.Add(lblNote);

                    // KHUNG NHẬP THÔNG TIN TIÊU ĐỀ (RESPONSIVE)
                    GroupBox grpHeader = new GroupBox();
                    grpHeader.Text = "THÔNG TIN KHUNG TIÊU ĐỀ (IN Ở ĐẦU ĐỀ THI)";
                    grpHeader.Location = new Point(20, 94);
                    grpHeader.Size = new Size(505, 212);
                    grpHeader.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                    grpHeader.Font = new Font("Arial", 9, FontStyle.Bold);
                    grpHeader.ForeColor = Color.DarkBlue;
                    this.Controls.Add(grpHeader);

                    // The left column starts at x = 15 and the right column at x = 260, with rows
                    // 46 pixels apart (20, 66, 112), and each box is 225 wide. This matches the
                    // layout the resize handler computes for a client width of about 505.
                    this.AddFormItem(grpHeader, "Sở / Phòng GD&ĐT:", ref txtSoGD, 15, 20, 225, "SỞ GIÁO DỤC VÀ ĐÀO TẠO");
                    this.AddFormItem(grpHeader, "Trường / Đơn vị thi:", ref txtTruong, 15, 66, 225, "HẢI PHÒNG");
                    this.AddFormItem(grpHeader, "Năm học:", ref txtNamHoc, 15, 112, 225, "2025 - 2026");

                    // The right-column labels are kept so the resize handler can move them
                    // together with their text boxes.
                    Label lblTieuDe = this.AddFormItem(grpHeader, "Tên kỳ thi:", ref txtTieuDe, 260, 20, 225, "KIỂM TRA KHẢO SÁT CHẤT LƯỢNG");
                    Label lblMonThi = this.AddFormItem(grpHeader, "Môn thi:", ref txtMonThi, 260, 66, 225, "TOÁN");
                    Label lblThoiGian = this.AddFormItem(grpHeader, "Thời gian làm bài (phút):", ref txtThoiGian, 260, 112, 225, "90");

                    // Dynamically adapt width of child items based on parent size
                    grpHeader.Resize += (s, ev) =>
                    {
                        // Splits the client width into two columns with 45 pixels for margins and
                        // the gap. For example, a width of 505 gives (505 - 45) / 2 = 230.
                        int childW = (grpHeader.ClientSize.Width - 45) / 2;
                        // Below the limit (client width 405 or less, giving 180 or less), nothing
                        // is moved, and the last layout stays in place.
                        if (childW > 180)
                        {
                            txtSoGD.Width = childW;
                            txtTruong.Width = childW;
                            txtNamHoc.Width = childW;
                            // The right column starts 30 pixels after the left column's width. A
                            // width of 230 puts it at x = 260.
                            int rx = childW + 30;
                            if (lblTieuDe != null) lblTieuDe.Left = rx;
                            txtTieuDe.Left = rx;
                            txtTieuDe.Width = childW;
                            if (lblMonThi != null) lblMonThi.Left = rx;
                            txtMonThi.Left = rx;
                            txtMonThi.Width = childW;
                            if (lblThoiGian != null) lblThoiGian.Left = rx;
                            txtThoiGian.Left = rx;
                            txtThoiGian.Width = childW;
                        }
                    };

                    // Option chen tiêu đề checkbox - Under grpHeader
                    this.chkChenTieuDe = new System.Windows.Forms.CheckBox();
                    this.chkChenTieuDe.Text = "Tự động chèn khung tiêu đề chuẩn vào đầu đề thi";
                    this.chkChenTieuDe.Location = new System.Drawing.Point(15, 160);
                    this.chkChenTieuDe.AutoSize = true;
                    // Starts checked, and a saved ChenTieuDe value can override it.
                    this.chkChenTieuDe.Checked = true;
                    this.chkChenTieuDe.Font = new System.Drawing.Font("Arial", 8.5f, System.Drawing.FontStyle.Regular);
                    this.chkChenTieuDe.ForeColor = System.Drawing.Color.Black;
                    grpHeader.Controls.Add(this.chkChenTieuDe);

                    this.chkGhiNho = new System.Windows.Forms.CheckBox();
                    this.chkGhiNho.Text = "Ghi nhớ thông tin tiêu đề cho các lần trộn sau";
                    this.chkGhiNho.Location = new System.Drawing.Point(15, 184);
                    this.chkGhiNho.AutoSize = true;
                    // This setting is never written to the registry, so it starts checked every
                    // time the form opens. It only controls whether OnFormClosing saves; loading
                    // always happens.
                    this.chkGhiNho.Checked = true;
                    this.chkGhiNho.Font = new System.Drawing.Font("Arial", 8.5f, System.Drawing.FontStyle.Regular);
                    this.chkGhiNho.ForeColor = System.Drawing.Color.Black;
                    grpHeader.Controls.Add(this.chkGhiNho);

                    // KHUNG CẤU HÌNH TRỘN ĐỀ
                    GroupBox grpMixer = new GroupBox();
                    grpMixer.Text = "CẤU HÌNH TRộN ĐỀ";
                    grpMixer.Location = new Point(20, 312);
                    grpMixer.Size = new Size(505, 126);
                    grpMixer.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                    grpMixer.Font = new Font("Arial", 9, FontStyle.Bold);
                    grpMixer.ForeColor = Color.DarkGreen;
                    this.Controls.Add(grpMixer);

                    // Số Lượng Mã Đề
                    Label lblSoLuong = new Label() { Text = "Số mã đề:", Location = new Point(15, 18), AutoSize = true, Font = new Font("Arial", 8.5f, FontStyle.Bold), ForeColor = Color.Black };
                    // The range 1 to 24 matches the clamp in LoadSavedSettings, so a restored
                    // value can never fall outside the box's range.
                    nudSoLuong = new System.Windows.Forms.NumericUpDown() { Location = new Point(15, 36), Width = 95, Minimum = 1, Maximum = 24, Value = 4, Font = new Font("Arial", 9) };
                    grpMixer.Controls.Add(lblSoLuong);
                    grpMixer.Controls.Add(nudSoLuong);

                    // Kiểu Trộn
                    Label lblKieuTron = new Label() { Text = "Chế độ trộn:", Location = new Point(125, 18), AutoSize = true, Font = new Font("Arial", 8.5f, FontStyle.Bold), ForeColor = Color.Black };
                    // DropDownList allows choosing only from the list, so SelectedIndex stays
                    // between 0 and 2 once it has been set.
                    cboKieuTron = new ComboBox() { Location = new Point(125, 36), Width = 360, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Arial", 9), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
                    cboKieuTron.Items.Add("1. Trộn toàn bộ (Cả câu hỏi và đáp án)");
                    cboKieuTron.Items.Add("2. Chỉ trộn câu hỏi (Giữ nguyên vị trí đáp án)");
                    cboKieuTron.Items.Add("3. Chỉ trộn đáp án (Giữ nguyên thứ tự câu hỏi)");
                    // The order of the items sets the index, and each index plus one becomes
                    // KieuTron. Reordering them changes what each stored mode means.
                    cboKieuTron.SelectedIndex = 0;
                    grpMixer.Controls.Add(lblKieuTron);
                    grpMixer.Controls.Add(cboKieuTron);

                    // Khu vực chọn thư mục lưu đề thi
                    Label lblThuMuc = new Label() { Text = "Thư mục lưu đề thi:", Location = new Point(15, 68), AutoSize = true, Font = new Font("Arial", 8.5f, FontStyle.Bold), ForeColor = Color.Black };
                    // Read-only, so the folder can only come from the browse dialog or from a
                    // saved setting.
                    txtThuMuc = new System.Windows.Forms.TextBox() { Location = new Point(15, 88), Width = 405, ReadOnly = true, Font = new Font("Arial", 9), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
                    Button btnBrowse = new Button() { Text = "Chọn...", Location = new Point(425, 86), Width = 60, Height = 25, Cursor = Cursors.Hand, Font = new Font("Arial", 8.5f, FontStyle.Bold), Anchor = AnchorStyles.Top | AnchorStyles.Right };
                    // The folder dialog is disposed after each use. The path is taken only when
                    // the user confirms, so cancelling keeps the current folder.
                    btnBrowse.Click += (s, ev) =>
                    {
                        using (FolderBrowserDialog fbd = new FolderBrowserDialog())
                        {
                            fbd.Description = "Chọn thư mục lưu bộ đề thi";
                            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                            {
                                txtThuMuc.Text = fbd.SelectedPath;
                            }
                        }
                    };
                    grpMixer.Controls.Add(lblThuMuc);
                    grpMixer.Controls.Add(txtThuMuc);
                    grpMixer.Controls.Add(btnBrowse);

                    // NÚT BẮT ĐẦU TRỘN
                    Button btnOK = new Button()
                    {
                        Text = "BẮ T ĐẦU TRộN ĐỀ THI",
                        Location = new Point(145, 448),
                        Width = 260,
                        Height = 42,
                        Anchor = AnchorStyles.Bottom,
                        BackColor = Color.DarkBlue,
                        ForeColor = Color.White,
                        Font = new Font("Arial", 10.5f, FontStyle.Bold),
                        DialogResult = System.Windows.Forms.DialogResult.OK,
                        Cursor = Cursors.Hand
                    };
                    // Because the button has DialogResult set to OK, clicking it closes the dialog
                    // with OK. Making it the AcceptButton lets the Enter key do the same.
                    this.Controls.Add(btnOK);
                    this.AcceptButton = btnOK;

                    // Keep button centered in the form
                    this.Resize += (s, ev) =>
                    {
                        // Centres the button horizontally but never closer than 15 pixels to the
                        // left edge. For example, a client width of 544 gives (544 - 260) / 2 =
                        // 142.
                        btnOK.Left = Math.Max(15, (this.ClientSize.Width - btnOK.Width) / 2);
                    };

                    // Auto-fit vertically to screen if needed
                    this.Load += (s, ev) =>
                    {
                        // Uses the monitor that shows the form, so the limit follows multi-monitor
                        // setups.
                        var scr = Screen.FromControl(this);
                        // If the window is taller than the working area minus a 20-pixel margin,
                        // it is shortened and moved 10 pixels below the top of that area. For
                        // example, a 520-pixel working area turns 545 into 500. The height cannot
                        // drop below MinimumSize (480).
                        if (this.Height > scr.WorkingArea.Height - 20)
                        {
                            this.Height = scr.WorkingArea.Height - 20;
                            this.Top = scr.WorkingArea.Top + 10;
                        }
                    };
                }

                // Load preferences on open
                this.LoadSavedSettings();
            }

            /// <summary>
            /// Same pattern as FormCanChinh.AddInput, but the label and box go into the given group
            /// box at a chosen x and width, with the box 18 pixels below the label. The label is
            /// returned so the caller can move it later, and the new box is written to the caller's
            /// field through ref.
            /// </summary>
            private Label AddFormItem(GroupBox grp, string label, ref TextBox txt, int x, int y, int width, string defVal)
            {
                Label lbl = new Label()
                {
                    Text = label,
                    Location = new Point(x, y),
                    AutoSize = true,
                    Font = new Font("Arial", 8.5f, FontStyle.Bold),
                    ForeColor = Color.Black
                };
                txt = new TextBox()
                {
                    Location = new Point(x, y + 18),
                    Width = width,
                    Text = defVal,
                    Font = new Font("Arial", 9, FontStyle.Regular)
                };
                grp.Controls.Add(lbl);
                grp.Controls.Add(txt);
                return lbl;
            }

            /// <summary>
            /// Restores the inputs only when the key exists. Empty strings do not replace the
            /// defaults, and any read or conversion error stops the restore silently. Values set
            /// before the error stay in place.
            /// </summary>
            private void LoadSavedSettings()
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REG_TRONDE))
                    {
                        if (key != null)
                        {
                            string soGD = key.GetValue("SoGD") as string;
                            string trg = key.GetValue("Truong") as string;
                            string td = key.GetValue("TieuDe") as string;
                            string mt = key.GetValue("MonThi") as string;
                            string nh = key.GetValue("NamHoc") as string;
                            string tg = key.GetValue("ThoiGian") as string;
                            string thu = key.GetValue("ThuMucLuu") as string;
                            object sl = key.GetValue("SoLuongDe");
                            object kt = key.GetValue("KieuTron");
                            object ct = key.GetValue("ChenTieuDe");

                            // Only non-empty strings are applied, so a blank saved field keeps its
                            // built-in default rather than being cleared.
                            if (!string.IsNullOrEmpty(soGD)) txtSoGD.Text = soGD;
                            if (!string.IsNullOrEmpty(trg)) txtTruong.Text = trg;
                            if (!string.IsNullOrEmpty(td)) txtTieuDe.Text = td;
                            if (!string.IsNullOrEmpty(mt)) txtMonThi.Text = mt;
                            if (!string.IsNullOrEmpty(nh)) txtNamHoc.Text = nh;
                            if (!string.IsNullOrEmpty(tg)) txtThoiGian.Text = tg;
                            if (!string.IsNullOrEmpty(thu)) txtThuMuc.Text = thu;
                            // Clamped to the box's 1 to 24 range, because assigning an
                            // out-of-range Value to a NumericUpDown throws. A stored 30 becomes 24
                            // and a stored 0 becomes 1.
                            if (sl != null) nudSoLuong.Value = Math.Max(1, Math.Min(24, Convert.ToInt32(sl)));
                            // The stored value is the 0-based combo box index, not the 1-based
                            // KieuTron, and it is clamped to 0..2. A stored 5 selects index 2.
                            if (kt != null) cboKieuTron.SelectedIndex = Math.Max(0, Math.Min(2, Convert.ToInt32(kt)));
                            if (ct != null) chkChenTieuDe.Checked = Convert.ToBoolean(ct);
                        }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Writes the current control values to the same key that LoadSavedSettings reads,
            /// creating the key if it does not exist. Any error is discarded.
            /// </summary>
            private void SaveSettings()
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REG_TRONDE))
                    {
                        if (key != null)
                        {
                            key.SetValue("SoGD", txtSoGD.Text.Trim());
                            key.SetValue("Truong", txtTruong.Text.Trim());
                            key.SetValue("TieuDe", txtTieuDe.Text.Trim());
                            key.SetValue("MonThi", txtMonThi.Text.Trim());
                            key.SetValue("NamHoc", txtNamHoc.Text.Trim());
                            key.SetValue("ThoiGian", txtThoiGian.Text.Trim());
                            key.SetValue("ThuMucLuu", txtThuMuc.Text.Trim());
                            // Stored as an int, which the registry saves as a DWORD, and read back
                            // by Convert.ToInt32.
                            key.SetValue("SoLuongDe", (int)nudSoLuong.Value);
                            // Saves the 0-based index to match the clamp in LoadSavedSettings, not
                            // the KieuTron value.
                            key.SetValue("KieuTron", cboKieuTron.SelectedIndex);
                            key.SetValue("ChenTieuDe", chkChenTieuDe.Checked);
                        }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Runs the checks only for an OK close. Any other close skips them, so the public
            /// properties keep their defaults.
            /// </summary>
            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                base.OnFormClosing(e);
                if (this.DialogResult == System.Windows.Forms.DialogResult.OK)
                {
                    // Check bắt buộc thư mục
                    if (string.IsNullOrEmpty(txtThuMuc.Text))
                    {
                        System.Windows.Forms.MessageBox.Show("Vui lòng chọn 'Thư mục lưu đề thi' trước khi bắt đầu!", "Lỗi", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                        // Cancelling the close keeps the dialog open so the user can choose a
                        // folder. Nothing is copied or saved until a later OK close passes this
                        // check.
                        e.Cancel = true;
                        return;
                    }

                    SoGD = txtSoGD.Text.Trim();
                    Truong = txtTruong.Text.Trim();
                    TieuDe = txtTieuDe.Text.Trim();
                    MonThi = txtMonThi.Text.Trim();
                    NamHoc = txtNamHoc.Text.Trim();
                    ThoiGian = txtThoiGian.Text.Trim();
                    // The numeric box holds only whole numbers, so the cast loses nothing.
                    SoLuongDe = (int)nudSoLuong.Value;
                    ThuMucLuu = txtThuMuc.Text.Trim();
                    // Combo box index 0 maps to mode 1, index 1 to mode 2, and index 2 to mode 3.
                    KieuTron = cboKieuTron.SelectedIndex + 1; // 1: Cả hai, 2: Chỉ câu hỏi, 3: Chỉ đáp án

                    // Get checkbox settings
                    ChenTieuDe = chkChenTieuDe.Checked;

                    // Ghi nhớ vào Registry
                    if (chkGhiNho.Checked)
                    {
                        // Saving happens only after the folder check has passed, so a cancelled
                        // close never writes to the registry.
                        SaveSettings();
                    }
                }
            }
        }
        // ========== FORM OCR (AUTO PASTE + 2-PASS TÔ VÀNG) ==========
        public partial class FormOcrPanel : System.Windows.Forms.Form
        {
            /// <summary>
            /// The owning ribbon instance that this panel works with.
            /// </summary>
            private Ribbon1 _ribbon;
            private Button btnSelectFile;
            private Panel pnlDropPaste;
            private Label lblPasteHint;
            private FlowLayoutPanel flowImages;
            private Button btnSelectAll;
            private Button btnDeselectAll;
            private Button btnClearAll;
            private CheckBox chkPreviewBbox;
            private CheckBox chkFilterHeaderFooter;
            private Label lblPastedCount;
            private Button btnStartScanPasted;
            private Label lblStatus;

            /// <summary>
            /// Controls for the scan view, which are separate from the file-selection and paste
            /// controls above.
            /// </summary>
            private Panel pnlScan;
            private Panel pnlControl;
            private Panel pnlTerminal;
            private Button btnPauseResume;
            private Button btnCancel;
            private TextBox txtConsole;
            private ProgressBar progressBar;
            private PictureBox picCurrentScan;
            private Label lblThumbTitle;
            private System.Windows.Forms.Label lblPercentBig;
            private System.Windows.Forms.Label lblCurrentAction;
            private System.Windows.Forms.Label lblOverallStats;

            // DASHBOARD UI ELEMENTS
            private DoubleBufferedPanel pnlOverallCard;
            private Label lblBadge;
            private Label lblBatchHeader;
            private Label lblMapHeader;
            private Panel pnlOverallTrack;
            private Panel pnlOverallFill;
            private FlowLayoutPanel flowPageMap;
            /// <summary>
            /// Start time and page counters used by the dashboard progress display.
            /// </summary>
            private DateTime _scanStartTime;
            private int _dashboardTotalPages;
            private int _dashboardDonePages;

            /// <summary>
            /// Pause flag, which starts false, so a new scan runs straight away.
            /// </summary>
            private bool _isPaused = false;
            /// <summary>
            /// Token source used to cancel a running scan. It is null until one is created.
            /// </summary>
            private System.Threading.CancellationTokenSource _cts;
            /// <summary>
            /// Guard flag that starts false and is shared by the selection-related handlers.
            /// </summary>
            private bool _isUpdatingSelection = false;

            /// <summary>
            /// Imports the Win32 LoadLibrary function with ANSI string marshaling. It returns a
            /// module handle, or IntPtr.Zero if the library cannot be loaded.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
            private static extern IntPtr LoadLibrary(string dllToLoad);
        }
        #endregion
    }
}
