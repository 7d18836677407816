using Microsoft.Office.Tools.Ribbon;

namespace WordAddIn2
{
    partial class Ribbon1 : RibbonBase
    {
        private System.ComponentModel.IContainer components = (null);

        internal RibbonTab tab1;
        internal RibbonGroup group1;
        internal RibbonGroup group2;
        internal RibbonButton button1;
        internal RibbonButton btnMathTypeToLatex;
        internal RibbonButton btnLatexToEquation;
        internal RibbonButton btnChuanHoaChatGPT;
        internal RibbonButton btnOCR;
        internal RibbonButton btnTaoDeTuongTuPro;
        internal RibbonButton btnGiaiDePro;
        internal RibbonButton btnChuyenDangPro;
        internal RibbonButton btnCauHinhAI;
        internal RibbonButton btnExportPDF;
        internal RibbonButton button2;
        internal RibbonButton button3;
        internal RibbonButton button4;
        internal RibbonButton btnXuongDong;
        internal RibbonButton btnMathTypeToEq;
        internal RibbonButton btnEqToMathType;
        internal RibbonButton btnXoaDongTrang;
        internal RibbonButton btnTaoBangDapAn;
        internal RibbonButton btnTronDe;
        internal RibbonButton btnCanChinh;
        internal RibbonButton btnMoWeb;
        internal RibbonButton btnDangKy;
        internal RibbonButton btnCapNhat;

        public Ribbon1() : base(Globals.Factory.GetRibbonFactory())
        {
            this.InitializeComponent();
        }
    }
    partial class ThisRibbonCollection
    {
        internal Ribbon1 Ribbon1
        {
            get { return this.GetRibbon<Ribbon1>(); }
        }
    }
}
