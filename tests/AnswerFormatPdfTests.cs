/*
 * Runs three ribbon jobs on a document the host opened: the answer-key tables, the document
 * auto-format, and the PDF export. Private Ribbon1 methods are called through reflection. A
 * DialogWatcher answers each job's dialogs by setting their private controls and returning a
 * result, and it collects the message boxes shown. Outputs are checked in Word's tables and text,
 * in the saved .docx XML, and in the text pdftotext reads back from the PDF.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Win32;
using WordAddIn2;
using WordHost;
using Xunit;
using static Lookups;
using Word = Microsoft.Office.Interop.Word;

// "Tạo Đáp Án TN", "Auto Format Word" and "Chuyển File sang PDF", run on a document the host opened.
public class AnswerFormatPdfTests
{
    /// <summary>
    /// The methods take no arguments, so Invoke gets null as its argument list.
    /// </summary>
    static object Call(Ribbon1 r, string name) =>
        typeof(Ribbon1).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(r, null);

    static void Set(object o, string field, Action<Control> set) =>
        set((Control)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o));

    /// <summary>
    /// Cell text ends with the paragraph mark and the end-of-cell mark \a, and both are trimmed
    /// before comparing.
    /// </summary>
    static string Cell(Word.Table t, int r, int c) => t.Cell(r, c).Range.Text.TrimEnd('\r', '\a');

    [Fact]
    public void TaoDapAnReadsHighlightAndRedMarksIntoThreeTablesAtTheEnd()
    {
        LoadedAddIn host = AddInStartTests.StartOn("Câu 1. Chọn\rA. một\rB. hai\rC. ba\rD. bốn\rCâu 2. Chọn tiếp\rA. x\rB. y\rC. z\rD. t\r" +
            "Câu 3. Xét mệnh đề\ra) p\rb) q\rc) r trên (c; d)\rd) s\rCâu 4. Xét tiếp\ra) p\rb) q\rc) r\rd) s\r" +
            "Câu 5. Tính\rĐáp số: 12\rCâu 6. Tìm m\rĐáp số: m=1");
        var r = (Ribbon1)host.Ribbons[0];
        Word.Document doc = host.Application.ActiveDocument;
        At(doc, "C. ba").HighlightColorIndex = Word.WdColorIndex.wdYellow;
        At(doc, "B. y").Font.Color = Word.WdColor.wdColorRed;
        // Paragraphs 1 and 3 of the Câu 3 block, "a)" and "c)", are highlighted as the true
        // statements.
        At(doc, "a) p\rb) q\rc) r").Paragraphs[1].Range.HighlightColorIndex = Word.WdColorIndex.wdYellow;   // Câu 3: a and c; "d)" in c's text is no label
        At(doc, "a) p\rb) q\rc) r").Paragraphs[3].Range.HighlightColorIndex = Word.WdColorIndex.wdYellow;
        // Paragraph 5 counted from "Câu 4." is "d) s", the only true statement of question 4.
        doc.Range(At(doc, "Câu 4.").Start, doc.Content.End).Paragraphs[5].Range.Font.Color = Word.WdColor.wdColorRed;   // Câu 4: d
        At(doc, "12").HighlightColorIndex = Word.WdColorIndex.wdYellow;
        At(doc, "m=1").Font.Color = Word.WdColor.wdColorRed;

        using (var dialogs = new DialogWatcher(f =>
        {
            if (f is Ribbon1.FormNhapSoLuong)
                foreach (string n in new[] { "nudP1", "nudP2", "nudP3" }) Set(f, n, c => ((NumericUpDown)c).Value = 2);
            return f is Ribbon1.FormHuongDan || f is Ribbon1.FormNhapSoLuong ? DialogResult.OK : (DialogResult?)null;
        }))
        {
            Call(r, "TaoBangDapAnTN");
            Assert.Contains(dialogs.Messages, m => m.Contains("Đã tạo bảng đáp án"));
        }

        // One table per part type: multiple choice, true/false and short answer.
        Assert.Equal(3, doc.Tables.Count);
        Word.Table t1 = doc.Tables[1], t2 = doc.Tables[2], t3 = doc.Tables[3];
        // Table 1 reads the marked option letter: C is highlighted in question 1 and B is red in
        // question 2.
        Assert.Equal(new[] { "Câu", "1", "2", "Đáp án", "C", "B" }, new[] { (1, 1), (1, 2), (1, 3), (2, 1), (2, 2), (2, 3) }.Select(x => Cell(t1, x.Item1, x.Item2)));
        // Table 2 lists question 3 as Đ S Đ S and question 4 as S S S Đ, one column per question,
        // read top to bottom.
        Assert.Equal(new[] { "3", "Đ", "S", "Đ", "S", "4", "S", "S", "S", "Đ" }, new[] { 2, 3 }.SelectMany(c => Enumerable.Range(1, 5).Select(rw => Cell(t2, rw, c))));
        Assert.Equal(new[] { "5", "12", "6", "m=1" }, new[] { 2, 3 }.SelectMany(c => new[] { Cell(t3, 1, c), Cell(t3, 2, c) }));
        string text = doc.Content.Text;
        // The tables and their part headings are placed after the last question.
        Assert.True(text.IndexOf("Phần 1 (3,0 điểm)") > text.IndexOf("Đáp số: m=1") && text.IndexOf("Phần 2 (4,0 điểm)") > text.IndexOf("Phần 1 (3,0 điểm)"));
        // ScreenUpdating must be back on after the job.
        Assert.True(host.Application.ScreenUpdating);
    }

    [Fact]
    public void TaoDapAnStopsWithoutChangesWhenEitherDialogIsCancelled()
    {
        LoadedAddIn host = AddInStartTests.StartOn("Câu 1. Chọn\rA. một\rB. hai");
        var r = (Ribbon1)host.Ribbons[0];
        Word.Document doc = host.Application.ActiveDocument;
        string before = doc.Content.Text;
        // First the guide is cancelled, then the count dialog. In both cases nothing may be shown
        // and the text must stay as it was.
        foreach (Type cancelled in new[] { typeof(Ribbon1.FormHuongDan), typeof(Ribbon1.FormNhapSoLuong) })
            using (var dialogs = new DialogWatcher(f => f.GetType() == cancelled ? DialogResult.Cancel
                : f is Ribbon1.FormHuongDan || f is Ribbon1.FormNhapSoLuong ? DialogResult.OK : (DialogResult?)null))
            {
                Call(r, "TaoBangDapAnTN");
                Assert.Empty(dialogs.Messages);
            }
        Assert.Equal(before, doc.Content.Text);
        Assert.True(host.Application.ScreenUpdating);
    }

    [Fact]
    public void AutoFormatSavesA4MarginsCleanTextAndTheHeaderAndFooterWithAPageField()
    {
        // A Letter-sized document with default 1-inch margins.
        string path = Path.Combine(Repo.TempDir(), "doc.docx");
        Word.Document blank = AddInHost.Load(null).Application.ActiveDocument;
        blank.Content.Text = "Câu 1:  Tính  x ,y .\v   Hết\r\r\rCâu 2.";
        blank.SaveAs2(path);
        using (var z = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            var e = z.GetEntry("word/document.xml");
            XDocument x; using (var s = e.Open()) x = XDocument.Load(s);
            XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            var pgSz = x.Descendants(w + "pgSz").Single(); pgSz.SetAttributeValue(w + "w", 12240); pgSz.SetAttributeValue(w + "h", 15840);
            e.Delete(); using (var s = z.CreateEntry("word/document.xml").Open()) x.Save(s);
        }
        Services.Ensure();
        LoadedAddIn host = AddInHost.Load(path);
        Word.Document doc = host.Application.ActiveDocument;

        // The add-in keeps the teacher details under this key, so they are saved before the run
        // and put back afterwards.
        const string key = @"Software\ToolBrabeVikV1\CanChinh";
        string[] names = { "TenGiaoVien", "SoDienThoai", "TenTruong", "IsDeThiFormat" };
        var saved = names.Select(n => Registry.GetValue(@"HKEY_CURRENT_USER\" + key, n, null)).ToArray();
        try
        {
            using (var dialogs = new DialogWatcher(f =>
            {
                if (!(f is Ribbon1.FormCanChinh)) return null;
                Set(f, "txtTen", c => c.Text = "Cô Lan"); Set(f, "txtSDT", c => c.Text = "0912 345 678"); Set(f, "txtTruong", c => c.Text = "Trường THPT An Phú");
                return DialogResult.OK;
            }))
            {
                Call((Ribbon1)host.Ribbons[0], "CanChinhTaiLieu");
                Assert.Contains(dialogs.Messages, m => m.Contains("Đã căn chỉnh xong"));
            }
        }
        finally
        {
            using (var k = Registry.CurrentUser.CreateSubKey(key))
                for (int i = 0; i < names.Length; i++) if (saved[i] == null) k.DeleteValue(names[i], false); else k.SetValue(names[i], saved[i]);
        }
        // Double spaces collapse, spaces before "," and "." go, a line break becomes a paragraph,
        // leading spaces are trimmed, and empty paragraphs are removed.
        Assert.Equal("Câu 1: Tính x,y.\rHết\rCâu 2.\r", doc.Content.Text);
        doc.Save();

        using (var z = ZipFile.OpenRead(path))
        {
            XDocument Part(string n) { using (var s = z.GetEntry(n).Open()) return XDocument.Load(s); }
            XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            var sect = Part("word/document.xml").Descendants(w + "sectPr").Single();
            // 11906 × 16838 twentieths of a point is A4, 210 × 297 mm.
            Assert.Equal(("11906", "16838"), ((string)sect.Element(w + "pgSz").Attribute(w + "w"), (string)sect.Element(w + "pgSz").Attribute(w + "h")));
            var mar = sect.Element(w + "pgMar");
            // 850 twentieths of a point is about 1.5 cm for the top, bottom and right margins, and
            // 1134 is 2 cm for the left.
            Assert.Equal(new[] { "850", "850", "850", "1134" }, new[] { "top", "bottom", "right", "left" }.Select(a => (string)mar.Attribute(w + a)));
            // Joins the run text and field instructions of the first header or footer part, so a
            // PAGE field shows as its instruction word.
            string Text(string kind) => string.Concat(Part(z.Entries.Single(e => e.FullName.StartsWith("word/" + kind)).FullName).Descendants()
                .Where(e => e.Name == w + "t" || e.Name == w + "instrText").Select(e => e.Value));
            Assert.Contains("TRƯỜNG THPT AN PHÚ", Text("header"));
            // The footer holds the teacher's name, the phone number and "Trang" followed by a PAGE
            // field.
            Assert.Matches("GV: Cô Lan .*SĐT: 0912 345 678.*Trang +PAGE", Text("footer"));
        }
    }

    [Fact]
    public void ExportPdfPrintsTheTextToTheChosenFileAndRestoresThePrinter()
    {
        LoadedAddIn host = AddInStartTests.StartOn("Câu 1. Tính độ dài (cạnh) AB\rĐáp số: 12");
        // A non-default printer is set first, so the job must put it back after printing.
        host.Application.ActivePrinter = "Máy in phòng 2";
        string pdf = Path.Combine(Repo.TempDir(), "đề.pdf");
        var button = host.Ribbons[0].Tabs[0].Groups.SelectMany(g => g.Items).Cast<RibbonButton>().Single(b => b.Name == "btnExportPDF");
        using (var dialogs = new DialogWatcher(f =>
        {
            // The save dialog is recognised as an unowned form whose combo box already proposes
            // "doc.pdf", the document name with a .pdf ending.
            if (!(f.Owner == null && f.Controls.OfType<ComboBox>().Any(c => c.Text == "doc.pdf"))) return null;
            f.Controls.OfType<ComboBox>().Single(c => c.Text == "doc.pdf").Text = pdf;
            f.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
            return null;
        }))
        {
            button.PerformClick();
            Assert.Contains(dialogs.Messages, m => m.Contains("Đã xuất PDF thành công"));
        }
        Assert.Equal("Máy in phòng 2", host.Application.ActivePrinter);

        // pdftotext writes the PDF's text to standard output in UTF-8, so the Vietnamese text and
        // the non-ASCII path can be compared.
        var p = Process.Start(new ProcessStartInfo("pdftotext", $"-enc UTF-8 \"{pdf}\" -") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 });
        string text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Contains("Câu 1. Tính độ dài (cạnh) AB\nĐáp số: 12", text);
    }
}
