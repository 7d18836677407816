/*
 * Builds the add-in's Word ribbon and the dialogs it opens. InitializeComponent creates one tab
 * with two groups of large buttons and wires each Click to a handler method of Ribbon1. It also
 * wires the ribbon's Load event to Ribbon1_Load. The static tables hold Vietnamese letters,
 * unaccented Vietnamese words and TeX text commands, and they are shared by every instance. Two
 * small record classes carry per-range and per-paragraph data. Three WinForms dialogs collect
 * input: FormHuongDan shows instructions, FormNhapSoLuong collects three question counts, and
 * FormCanChinh collects header/footer text and a layout style.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Ribbon;
using Word = Microsoft.Office.Interop.Word; // Khai báo để code biết đây là Word

namespace WordAddIn2
{
    public partial class Ribbon1 : RibbonBase
    {
        /// <summary>
        /// Controls are created first and added to groups in order, and that order is the
        /// left-to-right button order on the tab. Layout stays suspended until every control is
        /// configured, then resumes once for the whole ribbon.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Ribbon1));
            this.tab1 = this.Factory.CreateRibbonTab();
            this.group1 = this.Factory.CreateRibbonGroup();
            this.button1 = this.Factory.CreateRibbonButton();
            this.btnMathTypeToLatex = this.Factory.CreateRibbonButton();
            this.btnLatexToEquation = this.Factory.CreateRibbonButton();
            this.btnChuanHoaChatGPT = this.Factory.CreateRibbonButton();
            this.btnOCR = this.Factory.CreateRibbonButton();
            this.btnTaoDeTuongTuPro = this.Factory.CreateRibbonButton();
            this.btnGiaiDePro = this.Factory.CreateRibbonButton();
            this.btnChuyenDangPro = this.Factory.CreateRibbonButton();
            this.btnCauHinhAI = this.Factory.CreateRibbonButton();
            this.btnExportPDF = this.Factory.CreateRibbonButton();
            this.button2 = this.Factory.CreateRibbonButton();
            this.group2 = this.Factory.CreateRibbonGroup();
            this.button3 = this.Factory.CreateRibbonButton();
            this.button4 = this.Factory.CreateRibbonButton();
            this.btnXuongDong = this.Factory.CreateRibbonButton();
            this.btnMathTypeToEq = this.Factory.CreateRibbonButton();
            this.btnEqToMathType = this.Factory.CreateRibbonButton();
            this.btnXoaDongTrang = this.Factory.CreateRibbonButton();
            this.btnTaoBangDapAn = this.Factory.CreateRibbonButton();
            this.btnTronDe = this.Factory.CreateRibbonButton();
            this.btnCanChinh = this.Factory.CreateRibbonButton();
            this.btnMoWeb = this.Factory.CreateRibbonButton();
            this.btnDangKy = this.Factory.CreateRibbonButton();
            this.btnCapNhat = this.Factory.CreateRibbonButton();
            this.tab1.SuspendLayout();
            this.group1.SuspendLayout();
            this.group2.SuspendLayout();
            this.SuspendLayout();
            // 
            // tab1
            // 
            this.tab1.ControlId.ControlIdType = RibbonControlIdType.Office;
            this.tab1.Groups.Add(this.group1);
            this.tab1.Groups.Add(this.group2);
            this.tab1.Label = "TELLEVIO ";
            this.tab1.Name = "tab1";
            // 
            // group1
            // 
            this.group1.Items.Add(this.button1);
            this.group1.Items.Add(this.btnMathTypeToLatex);
            this.group1.Items.Add(this.btnLatexToEquation);
            this.group1.Items.Add(this.btnChuanHoaChatGPT);
            this.group1.Items.Add(this.btnOCR);
            this.group1.Items.Add(this.btnTaoDeTuongTuPro);
            this.group1.Items.Add(this.btnGiaiDePro);
            this.group1.Items.Add(this.btnChuyenDangPro);
            this.group1.Items.Add(this.btnCauHinhAI);
            this.group1.Items.Add(this.btnExportPDF);
            this.group1.Items.Add(this.button2);
            this.group1.Label = "Công cụ Latex, AI";
            this.group1.Name = "group1";
            // 
            // button1
            // 
            this.button1.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.button1.Image = Properties.Resources.Capture23;
            this.button1.Label = "Latex -> Mathtype";
            this.button1.Name = "button1";
            this.button1.ShowImage = true;
            this.button1.SuperTip = resources.GetString("button1.SuperTip");
            this.button1.Click += new RibbonControlEventHandler(this.button1_Click);
            // 
            // btnMathTypeToLatex
            // 
            this.btnMathTypeToLatex.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnMathTypeToLatex.Image = Properties.Resources.Capture32;
            this.btnMathTypeToLatex.Label = "Mathtype -> Latex";
            this.btnMathTypeToLatex.Name = "btnMathTypeToLatex";
            this.btnMathTypeToLatex.ShowImage = true;
            this.btnMathTypeToLatex.Click += new RibbonControlEventHandler(this.btnMathTypeToLatex_Click);
            // 
            // btnLatexToEquation
            // 
            this.btnLatexToEquation.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnLatexToEquation.Image = Properties.Resources.Capture_42;
            this.btnLatexToEquation.Label = "Latex -> Equation";
            this.btnLatexToEquation.Name = "btnLatexToEquation";
            this.btnLatexToEquation.ShowImage = true;
            this.btnLatexToEquation.Click += new RibbonControlEventHandler(this.btnLatexToEquation_Click);
            // 
            // btnChuanHoaChatGPT
            // 
            this.btnChuanHoaChatGPT.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnChuanHoaChatGPT.Image = Properties.Resources.Capture8;
            this.btnChuanHoaChatGPT.Label = "Chuẩn hoá ChatGPT/Gemini";
            this.btnChuanHoaChatGPT.Name = "btnChuanHoaChatGPT";
            this.btnChuanHoaChatGPT.ShowImage = true;
            this.btnChuanHoaChatGPT.Click += new RibbonControlEventHandler(this.btnChuanHoaChatGPT_Click);
            // 
            // btnOCR
            // 
            this.btnOCR.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnOCR.Image = Properties.Resources.Capture2;
            this.btnOCR.Label = "Chuyển PDF/ảnh-->Word";
            this.btnOCR.Name = "btnOCR";
            this.btnOCR.ShowImage = true;
            this.btnOCR.Click += new RibbonControlEventHandler(this.btnOCR_Click);
            // 
            // btnTaoDeTuongTuPro
            // 
            this.btnTaoDeTuongTuPro.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnTaoDeTuongTuPro.Image = Properties.Resources.Capture_3;
            this.btnTaoDeTuongTuPro.Label = "Tạo Đề Tương Tự";
            this.btnTaoDeTuongTuPro.Name = "btnTaoDeTuongTuPro";
            this.btnTaoDeTuongTuPro.ShowImage = true;
            this.btnTaoDeTuongTuPro.Click += new RibbonControlEventHandler(this.btnTaoDeTuongTuPro_Click);
            // 
            // btnGiaiDePro
            // 
            this.btnGiaiDePro.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnGiaiDePro.Image = Properties.Resources._112;
            this.btnGiaiDePro.Label = "Giải Đề Pro";
            this.btnGiaiDePro.Name = "btnGiaiDePro";
            this.btnGiaiDePro.ShowImage = true;
            this.btnGiaiDePro.Click += new RibbonControlEventHandler(this.btnGiaiDePro_Click);
            // 
            // btnChuyenDangPro
            // 
            this.btnChuyenDangPro.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnChuyenDangPro.Image = Properties.Resources._102;
            this.btnChuyenDangPro.Label = "Chuyển Dạng Bài";
            this.btnChuyenDangPro.Name = "btnChuyenDangPro";
            this.btnChuyenDangPro.ShowImage = true;
            this.btnChuyenDangPro.Click += new RibbonControlEventHandler(this.btnChuyenDangPro_Click);
            // 
            // btnCauHinhAI
            // 
            this.btnCauHinhAI.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnCauHinhAI.Image = Properties.Resources._13;
            this.btnCauHinhAI.Label = "Cấu Hình AI (Nhập Key)";
            this.btnCauHinhAI.Name = "btnCauHinhAI";
            this.btnCauHinhAI.ShowImage = true;
            this.btnCauHinhAI.Click += new RibbonControlEventHandler(this.btnCauHinhAI_Click);
            // 
            // btnExportPDF
            // 
            this.btnExportPDF.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnExportPDF.Image = Properties.Resources._361;
            this.btnExportPDF.Label = "Chuyển File sang PDF ";
            this.btnExportPDF.Name = "btnExportPDF";
            this.btnExportPDF.ShowImage = true;
            this.btnExportPDF.Click += new RibbonControlEventHandler(this.btnExportPDF_Click);
            // 
            // button2
            // 
            this.button2.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.button2.Image = Properties.Resources.Capture9;
            this.button2.Label = "Chuẩn hóa Câu Bài";
            this.button2.Name = "button2";
            this.button2.ShowImage = true;
            this.button2.Click += new RibbonControlEventHandler(this.button2_Click);
            // 
            // group2
            // 
            this.group2.Items.Add(this.button3);
            this.group2.Items.Add(this.button4);
            this.group2.Items.Add(this.btnXuongDong);
            this.group2.Items.Add(this.btnMathTypeToEq);
            this.group2.Items.Add(this.btnEqToMathType);
            this.group2.Items.Add(this.btnXoaDongTrang);
            this.group2.Items.Add(this.btnTaoBangDapAn);
            this.group2.Items.Add(this.btnTronDe);
            this.group2.Items.Add(this.btnCanChinh);
            this.group2.Items.Add(this.btnMoWeb);
            this.group2.Items.Add(this.btnDangKy);
            this.group2.Items.Add(this.btnCapNhat);
            this.group2.Label = "Công cụ xử lý văn bản";
            this.group2.Name = "group2";
            // 
            // button3
            // 
            this.button3.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.button3.Image = Properties.Resources.Capture10;
            this.button3.Label = "Chia cột Đáp Án TN";
            this.button3.Name = "button3";
            this.button3.ShowImage = true;
            this.button3.Click += new RibbonControlEventHandler(this.button3_Click);
            // 
            // button4
            // 
            this.button4.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.button4.Image = Properties.Resources.Capture10;
            this.button4.Label = "Chuẩn hoá Bảng";
            this.button4.Name = "button4";
            this.button4.ShowImage = true;
            this.button4.Click += new RibbonControlEventHandler(this.button4_Click);
            // 
            // btnXuongDong
            // 
            this.btnXuongDong.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnXuongDong.Image = Properties.Resources.Capture10;
            this.btnXuongDong.Label = "Xuống Dòng Đáp Án";
            this.btnXuongDong.Name = "btnXuongDong";
            this.btnXuongDong.ShowImage = true;
            this.btnXuongDong.Click += new RibbonControlEventHandler(this.btnXuongDong_Click);
            // 
            // btnMathTypeToEq
            // 
            this.btnMathTypeToEq.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnMathTypeToEq.Image = Properties.Resources.Capture10;
            this.btnMathTypeToEq.Label = "MathType -> Equation";
            this.btnMathTypeToEq.Name = "btnMathTypeToEq";
            this.btnMathTypeToEq.ShowImage = true;
            this.btnMathTypeToEq.Click += new RibbonControlEventHandler(this.btnMathTypeToEq_Click);
            // 
            // btnEqToMathType
            // 
            this.btnEqToMathType.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnEqToMathType.Image = Properties.Resources.Capture10;
            this.btnEqToMathType.Label = "Equation -> MathType";
            this.btnEqToMathType.Name = "btnEqToMathType";
            this.btnEqToMathType.ShowImage = true;
            this.btnEqToMathType.Click += new RibbonControlEventHandler(this.btnEqToMathType_Click);
            // 
            // btnXoaDongTrang
            // 
            this.btnXoaDongTrang.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnXoaDongTrang.Image = Properties.Resources.Capture10;
            this.btnXoaDongTrang.Label = "Xóa Dòng Trắng";
            this.btnXoaDongTrang.Name = "btnXoaDongTrang";
            this.btnXoaDongTrang.ShowImage = true;
            this.btnXoaDongTrang.Click += new RibbonControlEventHandler(this.btnXoaDongTrang_Click);
            // 
            // btnTaoBangDapAn
            // 
            this.btnTaoBangDapAn.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnTaoBangDapAn.Image = Properties.Resources.Capture10;
            this.btnTaoBangDapAn.Label = "Tạo Đáp Án TN";
            this.btnTaoBangDapAn.Name = "btnTaoBangDapAn";
            this.btnTaoBangDapAn.ShowImage = true;
            this.btnTaoBangDapAn.Click += new RibbonControlEventHandler(this.btnTaoBangDapAn_Click);
            // 
            // btnTronDe
            // 
            this.btnTronDe.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnTronDe.Image = Properties.Resources._18;
            this.btnTronDe.Label = "Trộn Đề Thi TN";
            this.btnTronDe.Name = "btnTronDe";
            this.btnTronDe.ShowImage = true;
            this.btnTronDe.Click += new RibbonControlEventHandler(this.btnTronDe_Click);
            // 
            // btnCanChinh
            // 
            this.btnCanChinh.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnCanChinh.Image = Properties.Resources._156;
            this.btnCanChinh.Label = "Auto Format Word";
            this.btnCanChinh.Name = "btnCanChinh";
            this.btnCanChinh.ShowImage = true;
            this.btnCanChinh.Click += new RibbonControlEventHandler(this.btnCanChinh_Click);
            // 
            // btnMoWeb
            // 
            this.btnMoWeb.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnMoWeb.Image = Properties.Resources.tạo_đề2;
            this.btnMoWeb.Label = "Web Tiện Ích";
            this.btnMoWeb.Name = "btnMoWeb";
            this.btnMoWeb.ShowImage = true;
            this.btnMoWeb.Click += new RibbonControlEventHandler(this.btnMoWeb_Click);
            // 
            // btnDangKy
            // 
            this.btnDangKy.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnDangKy.Image = Properties.Resources.Capture6;
            this.btnDangKy.Label = "Đăng kí sử dụng";
            this.btnDangKy.Name = "btnDangKy";
            this.btnDangKy.ShowImage = true;
            this.btnDangKy.Click += new RibbonControlEventHandler(this.btnDangKy_Click);
            // 
            // btnCapNhat
            // 
            this.btnCapNhat.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnCapNhat.Image = Properties.Resources.Capture8;
            this.btnCapNhat.Label = "Cập Nhật Online";
            this.btnCapNhat.Name = "btnCapNhat";
            this.btnCapNhat.ShowImage = true;
            this.btnCapNhat.Click += new RibbonControlEventHandler(this.btnCapNhat_Click);
            // 
            // Ribbon1
            // 
            this.Name = "Ribbon1";
            this.RibbonType = "Microsoft.Word.Document";
            this.Tabs.Add(this.tab1);
            this.Load += new RibbonUIEventHandler(this.Ribbon1_Load);
            this.tab1.ResumeLayout(false);
            this.tab1.PerformLayout();
            this.group1.ResumeLayout(false);
            this.group1.PerformLayout();
            this.group2.ResumeLayout(false);
            this.group2.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Static, so one value is shared by every Ribbon1 instance in the process. It starts at 0.
        /// </summary>
        private static int _isExecutingLatexConversion = 0;

        /// <summary>
        /// Holds both lowercase and uppercase accented Vietnamese letters, including đ and Đ, so
        /// one membership test covers either case.
        /// </summary>
        private static readonly HashSet<char> VietnameseDiacritics = new HashSet<char>(
            "àáảãạăằắẳẵặâầấẩẫậèéẻẽẹêềếểễệìíỉĩịòóỏõọôồốổỗộơờớởỡợùúủũụưừứửữựỳýỷỹỵđÀÁẢÃẠĂẰẮẲẴẶÂẦẤẨẪẬÈÉẺẼẸÊỀẾỂỄỆÌÍỈĨỊÒÓỎÕỌÔỒỐỔỖỘƠỜỚỞỠỢÙÚỦŨỤƯỪỨỬỮỰỲÝỶỸỴĐ");

        /// <summary>
        /// The comparison is ordinal, so only these exact lowercase spellings match. "Va" or "VA"
        /// is not in the set.
        /// </summary>
        private static readonly HashSet<string> VietnameseAsciiConnectors = new HashSet<string>(StringComparer.Ordinal)
        {
            "va", "cua", "cho", "voi", "tren", "trong", "khi", "thi", "bang", "nhu", "sau", "day",
            "tim", "tinh", "biet", "hoac", "hay", "neu", "de", "thuoc", "tai", "qua", "den", "tu"
        };

        /// <summary>
        /// "\\text" is a prefix of "\\textbf", "\\textit" and "\\textrm". A plain prefix test over
        /// this array in order hits "\\text" first for all four.
        /// </summary>
        private static readonly string[] TexTextCommands = new string[]
        {
            "\\text", "\\textbf", "\\textit", "\\textrm", "\\mathrm", "\\mathbf", "\\mathit", "\\mbox", "\\operatorname"
        };

        /// <summary>
        /// Start and End bound one range to convert. The flag marks a range that should be handled
        /// formula by formula instead of as one block.
        /// </summary>
        private sealed class ConversionUnit
        {
            public int Start { get; set; }
            public int End { get; set; }
            /// <summary>
            /// Defaults to false, so a new unit is handled as one block unless this is set.
            /// </summary>
            public bool UsePerFormulaFallback { get; set; }
        }

        /// <summary>
        /// Per-paragraph record of bold formatting. It keeps counts of bold and non-math characters
        /// alongside the bold text fragments themselves.
        /// </summary>
        private sealed class ParaBoldSnapshot
        {
            /// <summary>
            /// All members are auto-properties with no logic, so nothing here keeps the counts and
            /// flags consistent with each other or with BoldFragments.
            /// </summary>
            public string PlainKey { get; set; }
            public int NonMathCharCount { get; set; }
            public int BoldCharCount { get; set; }
            public bool HasAnyBold { get; set; }
            public bool IsAllBold { get; set; }
            /// <summary>
            /// Stays null until a caller assigns a list, so readers must not assume an empty list.
            /// </summary>
            public List<string> BoldFragments { get; set; }
        }

        /// <summary>
        /// The only button returns OK, and it is also the Accept button, so Enter confirms. Closing
        /// the window with the title-bar X yields Cancel instead.
        /// </summary>
        public class FormHuongDan : Form
        {
            /// <summary>
            /// The fixed dialog border with maximize and minimize turned off keeps the window at
            /// 450 by 320, the size the hard-coded label and button positions are laid out for.
            /// </summary>
            public FormHuongDan()
            {
                this.Text = "Hướng dẫn nhận diện đáp án";
                this.Size = new Size(450, 320);
                this.StartPosition = FormStartPosition.CenterScreen;
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.BackColor = Color.White;

                // The label spans the full 450-pixel width from x 0, so MiddleCenter centres the
                // title across the whole form.
                Label lblTitle = new Label
                {
                    Text = "QUY TẮC ĐÁNH DẤU ĐÁP ÁN",
                    Location = new Point(0, 15),
                    Size = new Size(450, 30),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Arial", 12f, FontStyle.Bold),
                    ForeColor = Color.DarkBlue
                };

                // The label starts at y 50 and is 180 pixels tall, so it ends at y 230, exactly
                // where the button's top edge begins.
                Label lblContent = new Label
                {
                    Text = "Để Tool nhận diện chính xác 100%, Thầy/Cô vui lòng thực hiện:\n\n" +
                           "👉 CÁCH TỐT NHẤT: Dùng công cụ Highlight (Bút nhớ dòng)\n     để tô màu vào đáp án đúng.\n\n" +
                           "1. PHẦN I (Trắc nghiệm): Tô vào chữ cái A. B. C. D.\n" +
                           "2. PHẦN II (Đúng/Sai): Tô vào chữ cái a) b) c) d) của ý đúng.\n" +
                           "3. PHẦN III (Trả lời ngắn): Tô TRỰC TIẾP vào nội dung đáp án.\n" +
                           "     (Ví dụ: Tô màu vào số 12 hoặc chữ m=1)\n\n" +
                           "* Nếu không dùng Highlight, Tool sẽ tìm chữ Màu Đỏ hoặc Gạch chân.",
                    Location = new Point(20, 50),
                    Size = new Size(400, 180),
                    Font = new Font("Arial", 10f),
                    TextAlign = ContentAlignment.MiddleLeft
                };

                // The button's left edge is at 120 and it is 200 wide, so its centre is 120 + 100
                // = 220, close to the middle of the 450-pixel form.
                Button btnOk = new Button
                {
                    Text = "Đã hiểu & Bắt đầu tạo",
                    Location = new Point(120, 230),
                    Size = new Size(200, 40),
                    BackColor = Color.Green,
                    ForeColor = Color.White,
                    Font = new Font("Arial", 10f, FontStyle.Bold),
                    DialogResult = DialogResult.OK,
                    Cursor = Cursors.Hand
                };

                this.Controls.Add(lblTitle);
                this.Controls.Add(lblContent);
                this.Controls.Add(btnOk);
                this.AcceptButton = btnOk;
            }
        }

        /// <summary>
        /// Collects three question counts, one per exam part. A caller reads SoCauP1, SoCauP2 and
        /// SoCauP3 after ShowDialog returns OK.
        /// </summary>
        public class FormNhapSoLuong : Form
        {
            /// <summary>
            /// These fields are assigned only through AddInput's ref parameter. They stay null
            /// until the constructor has run the matching call.
            /// </summary>
            private NumericUpDown nudP1;
            private NumericUpDown nudP2;
            private NumericUpDown nudP3;

            /// <summary>
            /// The setters are private, and OnFormClosing is the only place in the class that
            /// writes them.
            /// </summary>
            public int SoCauP1 { get; private set; }
            public int SoCauP2 { get; private set; }
            public int SoCauP3 { get; private set; }

            public FormNhapSoLuong()
            {
                this.Text = "Nhập số lượng câu hỏi";
                this.Size = new Size(350, 250);
                this.StartPosition = FormStartPosition.CenterScreen;
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.MaximizeBox = false;
                this.MinimizeBox = false;

                int y = 20;
                // Defaults are 12, 4 and 6. Each row moves y down by 40, so the rows sit at 20, 60
                // and 100 and the buttons at 160.
                y = AddInput(this, "Số câu Phần I (1 lựa chọn):", ref nudP1, y, 12);
                y = AddInput(this, "Số câu Phần II (Đúng/Sai):", ref nudP2, y, 4);
                y = AddInput(this, "Số câu Phần III (Trả lời ngắn):", ref nudP3, y, 6);

                // After three rows y is 140, so both buttons sit at y 160. OK spans x 80 to 160
                // and Cancel spans 180 to 260, which leaves a 20-pixel gap.
                Button btnOk = new Button { Text = "Tạo Bảng", Location = new Point(80, y + 20), DialogResult = DialogResult.OK, Width = 80 };
                Button btnCancel = new Button { Text = "Hủy", Location = new Point(180, y + 20), DialogResult = DialogResult.Cancel, Width = 80 };

                this.Controls.Add(btnOk);
                this.Controls.Add(btnCancel);
                // With OK as the Accept button, pressing Enter in any numeric field closes the
                // dialog with OK, and the counts are then copied.
                this.AcceptButton = btnOk;
            }

            /// <summary>
            /// The field is passed by ref because the NumericUpDown is created here and must be
            /// stored back into nudP1, nudP2 or nudP3.
            /// </summary>
            private int AddInput(Form f, string label, ref NumericUpDown nud, int y, int defVal)
            {
                // AutoSize lets long labels grow to the right, and the input at x 220 is placed to
                // the right of the label text.
                Label lbl = new Label { Text = label, Location = new Point(20, y), AutoSize = true };
                // The range is 0 to 100. A default outside it would throw when Value is assigned.
                nud = new NumericUpDown { Location = new Point(220, y - 2), Minimum = 0, Maximum = 100, Value = defVal, Width = 80 };
                f.Controls.Add(lbl);
                f.Controls.Add(nud);
                // Each call returns the y of the next row, 40 pixels lower, which the constructor
                // passes to the following call.
                return y + 40;
            }

            /// <summary>
            /// The counts are copied only when the dialog closes with OK. After Cancel, SoCauP1,
            /// SoCauP2 and SoCauP3 keep their initial value of 0.
            /// </summary>
            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                // The base call runs first, so any FormClosing handlers run before the values are
                // read. Only DialogResult is checked, so the counts are copied even if a handler
                // sets e.Cancel.
                base.OnFormClosing(e);
                if (this.DialogResult == DialogResult.OK)
                {
                    // Value is a decimal. With Minimum 0, Maximum 100 and no decimal places, the
                    // cast always gives a whole number from 0 to 100.
                    SoCauP1 = (int)nudP1.Value;
                    SoCauP2 = (int)nudP2.Value;
                    SoCauP3 = (int)nudP3.Value;
                }
            }
        }

        public partial class FormCanChinh : Form
        {
            /// <summary>
            /// The three text boxes are assigned through the AddInput overload by ref, in the same
            /// way FormNhapSoLuong fills its numeric fields.
            /// </summary>
            private TextBox txtTen;
            private TextBox txtSDT;
            private TextBox txtTruong;
            private RadioButton radDeThi;
            private RadioButton radVanBan;

            private const string REG_CANCHINH = "Software\\ToolBrabeVikV1\\CanChinh";

            /// <summary>
            /// The three text properties have private setters, so only code inside FormCanChinh can
            /// fill them.
            /// </summary>
            public string TenGiaoVien { get; private set; }
            public string SoDienThoai { get; private set; }
            public string TenTruong { get; private set; }
            /// <summary>
            /// Starts true to match radDeThi, which is checked by default.
            /// </summary>
            public bool IsDeThiFormat { get; private set; } = true;

            public FormCanChinh()
            {
                this.Text = "Cấu hình Auto Format Word & Header/Footer";
                this.Size = new Size(460, 480);
                this.StartPosition = FormStartPosition.CenterScreen;
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.Font = new Font("Arial", 9f, FontStyle.Regular);

                // Each AddInput call returns the next free y. The group box is placed at whatever
                // y the third call returns, so adding a row here moves the group box and the
                // button down together.
                int y = 15;
                // The fourth argument is the default text for the box. LoadSettings runs later and
                // can replace it.
                y = AddInput("Dòng 1: Tên Giáo Viên (Footer Trái):", ref txtTen, y, "Thầy Minh");
                y = AddInput("Dòng 2: Số Điện Thoại (Footer Trái):", ref txtSDT, y, "0900 000 000");
                y = AddInput("Dòng 3: Tên Trường/Lớp (Header Trái):", ref txtTruong, y, "LỚP HỌC MINH AN");

                GroupBox grpKieu = new GroupBox();
                grpKieu.Text = "KIỂU ĐỊNH DẠNG ĐOẠN VĂN";
                grpKieu.Location = new Point(25, y);
                grpKieu.Size = new Size(395, 110);
                grpKieu.Font = new Font("Arial", 9f, FontStyle.Bold);
                grpKieu.ForeColor = Color.DarkBlue;
                this.Controls.Add(grpKieu);

                // Both radio buttons sit in the same GroupBox, so checking one unchecks the other.
                radDeThi = new RadioButton();
                radDeThi.Text = "Định dạng Đề thi, bài tập (Sát lề, giữ nguyên cột Tab đáp án)";
                radDeThi.Location = new Point(15, 25);
                radDeThi.Size = new Size(370, 36);
                // Checked by default to match the initial true value of IsDeThiFormat.
                radDeThi.Checked = true;
                // The font and colour are set on each radio button because child controls
                // otherwise take the group box's bold font and dark blue colour.
                radDeThi.Font = new Font("Arial", 9f, FontStyle.Regular);
                radDeThi.ForeColor = Color.Black;
                grpKieu.Controls.Add(radDeThi);

                radVanBan = new RadioButton();
                radVanBan.Text = "Định dạng Văn bản hành chính (Thụt đầu dòng 1.27 cm)";
                radVanBan.Location = new Point(15, 65);
                radVanBan.Size = new Size(370, 30);
                radVanBan.Checked = false;
                radVanBan.Font = new Font("Arial", 9f, FontStyle.Regular);
                radVanBan.ForeColor = Color.Black;
                grpKieu.Controls.Add(radVanBan);

                // Placed at y + 125, just below the 110-pixel group box, which leaves a 15-pixel
                // gap.
                Button btnOk = new Button
                {
                    Text = "AUTO CĂN CHỈNH",
                    Location = new Point(125, y + 125),
                    Width = 190,
                    Height = 45,
                    BackColor = Color.DarkBlue,
                    ForeColor = Color.White,
                    Font = new Font("Arial", 10f, FontStyle.Bold),
                    DialogResult = DialogResult.OK,
                    Cursor = Cursors.Hand
                };
                this.Controls.Add(btnOk);
                // Enter anywhere in the form triggers the AUTO button and closes the dialog with
                // OK.
                this.AcceptButton = btnOk;

                // Called last, after every control exists, so any values it applies replace the
                // defaults set above.
                LoadSettings();
            }
        }
    }
}
