/*
 * Calls the private editing steps of Ribbon1 directly, in the order their handlers use, and
 * compares the resulting text and formatting. Start opens the text through AddInStartTests.StartOn
 * and returns the ribbon with the active document. The steps rewrite headings, question labels,
 * option labels, line breaks, blank lines, answer columns and Markdown tables. Several tests first
 * turn part of the text into a Word table, so the steps must also handle tables already present.
 */
using System.Linq;
using System.Reflection;
using WordAddIn2;
using Xunit;
using static Lookups;
using Word = Microsoft.Office.Interop.Word;

// The exam-editing jobs of group 2 ("Chuẩn hóa Câu Bài", "Xuống Dòng Đáp Án", "Xóa Dòng Trắng", "Chia cột Đáp Án TN",
// "Chuẩn hoá Bảng"), each run as its handler runs it after the licence gate, on a document the host opened.
public class EditingJobsTests
{
    static (Ribbon1, Word.Document) Start(string text)
    {
        var host = AddInStartTests.StartOn(text);
        return ((Ribbon1)host.Ribbons[0], host.Application.ActiveDocument);
    }

    /// <summary>
    /// Both public and non-public methods are searched, so a step keeps working here if its
    /// visibility changes.
    /// </summary>
    static object Call(Ribbon1 r, string name, params object[] args) =>
        typeof(Ribbon1).GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(r, args);

    [Fact]
    public void ChuanHoaCauBaiNamesPartsAndQuestionsRelabelsOptionsAndRepairsBold()
    {
        // Part headings, question words and option labels are mixed on purpose, and questions are
        // numbered 1, 5 and 7.
        var (r, doc) = Start("Phần 1. Trắc nghiệm\rBài 1. Cho hàm số y\ra. 1\rb) 2\rPhần 2: Đúng sai\rCâu 5. Xét mệnh đề\r" +
                             "A. mệnh đề\rPhần 3: Trả lời ngắn\rBài 7: Tính x");
        At(doc, "Câu 5. Xét mệnh đề").Font.Bold = 1;

        // The order matters: headings are named first, so that the option relabelling can tell
        // which part each line is in.
        Call(r, "ChuanHoaTieuDePhan", doc);
        Call(r, "ChuanHoaTuKhoaBaiSangCau", doc);
        Call(r, "ChuanHoaDapAn_LineByLine", doc);
        // Renumbering counts across the whole document: Bài 1, Câu 5 and Bài 7 become Câu 1, 2 and
        // 3.
        Call(r, "DanhLaiSoThuTuCau", doc);
        // Question 5 was bold over its whole line; afterwards only its label stays bold.
        r.FixBoldBleeding(doc.Content);

        Assert.Equal("PHẦN I: Trắc nghiệm\rCâu 1: Cho hàm số y\rA. 1\rB. 2\rPHẦN II: Đúng sai\rCâu 2: Xét mệnh đề\r" +
                     "a) mệnh đề\rPHẦN III: Trả lời ngắn\rCâu 3: Tính x\r", doc.Content.Text);
        Assert.Equal(Word.WdColor.wdColorRed, At(doc, "PHẦN II:").Font.Color);
        Assert.Equal(Word.WdColor.wdColorBlue, At(doc, "Câu 2:").Font.Color);
        Assert.Equal(-1, At(doc, "Câu 2:").Font.Bold);
        Assert.Equal(0, At(doc, "Xét mệnh đề").Font.Bold);
        Assert.Equal(-1, At(doc, "B.").Font.Bold);
    }

    [Fact]
    public void OptionLabelsFollowThePartTheyAreIn()
    {
        // Headings typed in capitals: the Find leaves them, the mode switch reads them. III must not count as II.
        var (r, doc) = Start("c) trước\rPHẦN II. Đúng sai\rB. y\r  d. z\rPHẦN III. Ngắn\rd) k\rA. đã đúng");
        Call(r, "ChuanHoaDapAn_LineByLine", doc);
        // Before any heading, options take the "C." form. Under PHẦN II they become "b)", and the
        // leading spaces of "  d." are kept. Under PHẦN III they become "D." again.
        Assert.Equal("C. trước\rPHẦN II. Đúng sai\rb) y\r  d) z\rPHẦN III. Ngắn\rD. k\rA. đã đúng\r", doc.Content.Text);
        Assert.Equal(-1, At(doc, "D.").Font.Bold);
        Assert.Equal(0, At(doc, "b)").Font.Bold);
        // A label already in the right form is neither rewritten nor bolded.
        Assert.Equal(0, At(doc, "A. đã").Font.Bold);
    }

    [Fact]
    public void XuongDongSplitsInlineOptionsFlattensAnswerTablesAndClearsIndents()
    {
        // A tab separates C from B in the inline options, and question 2's "a)" and "b)" sit
        // inside the text rather than at line starts.
        var (r, doc) = Start("Câu 1: Tính\rA. 1 B. 2\tC. 3 D. 4\r  Câu 2: Chọn a) và b)\rA. x\rB. y\rC. z\rD. t\rHết");
        doc.Paragraphs[1].Range.ParagraphFormat.LeftIndent = 36;
        At(doc, "A. x\rB. y\rC. z\rD. t\r").ConvertToTable(Word.WdTableFieldSeparator.wdSeparateByParagraphs, 2, 2);
        Assert.Equal(1, doc.Tables.Count);

        Word.Range rng = doc.Content;
        // The answer table is flattened first, so that the inline split sees its options as plain
        // paragraphs.
        Call(r, "PhaBoBangDapAn", rng);
        Call(r, "TachDongDapAnAnToan", rng);
        Call(r, "XuLyHauKySatLe", rng);

        Assert.Equal(0, doc.Tables.Count);
        Assert.Equal("Câu 1: Tính\rA. 1\rB. 2\rC. 3\rD. 4\rCâu 2: Chọn a) và b)\rA. x\rB. y\rC. z\rD. t\rHết\r", doc.Content.Text);
        Assert.Equal(0f, doc.Paragraphs[1].Range.ParagraphFormat.LeftIndent);
        // Paragraph 3, "B. 2", was split out of an inline line and is justified by the
        // post-processing step.
        Assert.Equal(Word.WdParagraphAlignment.wdAlignParagraphJustify, doc.Paragraphs[3].Range.ParagraphFormat.Alignment);
    }

    [Fact]
    public void XoaDongTrangKeepsOneParagraphMarkInsideTheSelectionOnly()
    {
        var (r, doc) = Start("A\r\r\r\rB\r\r\rC");
        // Range 0–7 covers "A", four paragraph marks, "B" and one mark. The four marks after A
        // collapse to one, while the marks after B stay because the selection ends there.
        doc.Range(0, 7).Select();
        r.CleanExtraBlankParagraphs(doc.Application.Selection.Range);
        Assert.Equal("A\rB\r\r\rC\r", doc.Content.Text);
    }

    [Fact]
    public void ChiaCotTurnsEachAnswerGroupIntoABorderlessTable()
    {
        // The tab in "A. 1\tmột" and the empty paragraph inside the first group test that the
        // grouping copes with both.
        var (r, doc) = Start("Câu 1: x\rA. 1\tmột\rB. 2\r\rC. 3\rD. 4\rCâu 2: y\rA. một\rB. hai\rC. ba\rD. bốn\rHết");
        At(doc, "A. một\rB. hai\rC. ba\rD. bốn\r").ConvertToTable(Word.WdTableFieldSeparator.wdSeparateByParagraphs, 2, 2);

        // With a fixed 4 columns, both groups are built, the existing 2×2 table included, and the
        // call returns their count.
        Assert.Equal(2, Call(r, "ProcessSplitColumns", doc.Content, 4));

        Assert.Equal(2, doc.Tables.Count);
        foreach (Word.Table t in doc.Tables)
        {
            Assert.Equal((1, 4), (t.Rows.Count, t.Columns.Count));
            Assert.Equal(0, t.Borders.Enable);
        }
        // "\r\a" closes each cell and each row, the tab became a space, and the empty paragraph
        // between B and C is gone.
        Assert.Equal("Câu 1: x\rA. 1 một\r\aB. 2\r\aC. 3\r\aD. 4\r\a\r\aCâu 2: y\rA. một\r\aB. hai\r\aC. ba\r\aD. bốn\r\a\r\aHết\r",
            doc.Content.Text);
    }

    [Fact]
    public void AutomaticColumnsFollowTheLongestOption()
    {
        string longText = new string('x', 36);
        var (r, doc) = Start("A. 1\rB. 2\rC. 3\rD. 4\rA. mười một ký\rB. 2\rC. 3\rD. 4\rA. " + longText + "\rB. 2\rC. 3\rD. 4");

        // -1 chooses the column count per group. Three groups are processed, but only two become
        // tables.
        Assert.Equal(3, Call(r, "ProcessSplitColumns", doc.Content, -1));

        var tables = doc.Tables.Cast<Word.Table>().ToList();
        // The short options fit 4 across, "mười một ký" gives 2 × 2, and the 36-character option
        // keeps its group as plain lines.
        Assert.Equal(new[] { (1, 4), (2, 2) }, tables.Select(t => (t.Rows.Count, t.Columns.Count)));
        Assert.EndsWith("\r\aA. " + longText + "\rB. 2\rC. 3\rD. 4\r", doc.Content.Text);
    }

    [Fact]
    public void ChuanHoaBangTurnsTheSelectedMarkdownIntoATableKeepingPipesInsideDollars()
    {
        // The pipes inside $…$ belong to the formula, and "|---|" marks the separator row.
        var (r, doc) = Start("Bảng:\r| x | $|a|$ | 2 |\r|---|---|---|\r| y | 3 | 4 |\rHết");
        At(doc, "| x | $|a|$ | 2 |\r|---|---|---|\r| y | 3 | 4 |\r").Select();

        Call(r, "MarkdownToWordTable", doc.Application.Selection.Range);

        Word.Table t = doc.Tables[1];
        // The separator row is dropped, giving 2 rows of 3 cells. The middle cell keeps its pipes,
        // and the first row is bold as a header.
        Assert.Equal((2, 3), (t.Rows.Count, t.Columns.Count));
        Assert.Equal("$|a|$\r\a", t.Cell(1, 2).Range.Text);
        Assert.Equal(-1, t.Rows[1].Range.Font.Bold);
        Assert.Equal("Bảng:\rx\r\a$|a|$\r\a2\r\a\r\ay\r\a3\r\a4\r\a\r\aHết\r", doc.Content.Text);
    }
}
