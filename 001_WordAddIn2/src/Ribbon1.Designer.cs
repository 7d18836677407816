using Microsoft.Office.Tools.Ribbon;

namespace WordAddIn2
{
    partial class Ribbon1 : RibbonBase
    {
        private System.ComponentModel.IContainer components = (null);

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
