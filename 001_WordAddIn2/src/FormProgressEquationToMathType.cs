using System;
using System.Windows.Forms;

namespace WordAddIn2
{
    // Cửa sổ tiến trình chuyển công thức, chạy vòng lặp thông điệp riêng trên luồng STA.
    public class FormProgressEquationToMathType : Form
    {
        public FormProgressEquationToMathType(int totalFormulas, IntPtr ownerHwnd) { throw new NotImplementedException(); }
        public FormProgressEquationToMathType(int totalFormulas, int ownerHwnd) : this(totalFormulas, new IntPtr(ownerHwnd)) { }

        public bool IsCancelled => throw new NotImplementedException();

        public void UpdateProgress(int current, int total, string status, string detail) { throw new NotImplementedException(); }

        public void MarkFinished() { throw new NotImplementedException(); }
    }
}
