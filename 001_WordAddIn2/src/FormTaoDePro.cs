using System;
using System.Windows.Forms;

namespace WordAddIn2
{
    // "Tạo Đề Tương Tự": sinh đề mới tương tự đề trong ảnh/PDF.
    public class FormTaoDePro : Form
    {
        private readonly Ribbon1 _ribbon;

        public FormTaoDePro(Ribbon1 ribbon)
        {
            _ribbon = ribbon;
            throw new NotImplementedException();
        }
    }
}
