using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Tools.Ribbon;
using Word = Microsoft.Office.Interop.Word;

namespace WordAddIn2
{
    // Các thành viên mà các nút còn gọi tới nhưng chưa có thân hàm; mỗi nhóm được viết cùng chức năng gọi nó.
    public partial class Ribbon1
    {
    }
}
