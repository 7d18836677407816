/*
 * Tests exam shuffling along two paths: Ribbon1's Word-based methods reached by reflection, and
 * ExamOpenXmlMixer working on .docx bytes. Docx types text into the active Word document and saves
 * it, Paragraphs and Text read paragraphs back from word/document.xml, and Marked spots highlight,
 * underline or red answer marks. TronDe fills the FormTronDe dialog with fixed answers, runs
 * TronDeThi, and puts a folder first on PATH while it runs so that opening the output folder
 * writes that folder's path to explorer.log. Assertions check that each version keeps labels in
 * order, permutes option texts, drops marks, and that the combined key follows where each correct
 * option landed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using WordAddIn2;
using WordHost;
using Xunit;
using static Lookups;
using Word = Microsoft.Office.Interop.Word;

// "Trộn Đề Thi TN": the exam shuffled into versions by ExamOpenXmlMixer, with the combined key built through Word.
public class ShuffleExamTests
{
    /// <summary>
    /// WordprocessingML namespace; every element lookup below qualifies names with it.
    /// </summary>
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>The .docx bytes of a document typed into Word (paragraphs split at '\r'), after edit.</summary>
    static byte[] Docx(string text, Action<Word.Document> edit = null)
    {
        // The active document's content is replaced, so earlier text is lost; each '\r' starts a
        // new paragraph.
        Word.Document doc = AddInHost.Load(null).Application.ActiveDocument;
        doc.Content.Text = text;
        edit?.Invoke(doc);
        string path = Path.Combine(Repo.TempDir(), "exam.docx");
        // Each call saves into a new temporary folder under the same file name.
        doc.SaveAs2(path);
        return File.ReadAllBytes(path);
    }

    /// <summary>Each paragraph of a saved .docx, tables included, in order.</summary>
    static List<XElement> Paragraphs(string path)
    {
        using (var zip = new ZipArchive(File.OpenRead(path)))
        using (var s = zip.GetEntry("word/document.xml").Open())
            return XDocument.Load(s).Descendants(W + "p").ToList();
    }

    /// <summary>
    /// Joins only w:t text; tabs and breaks are separate elements and drop out.
    /// </summary>
    static string Text(XElement e) => string.Concat(e.Descendants(W + "t").Select(t => t.Value));

    /// <summary>
    /// A paragraph counts as marked if any run has a highlight, an underline, or colour FF0000, the
    /// forms Word saves for the marks set in these tests.
    /// </summary>
    static bool Marked(XElement e) => e.Descendants(W + "highlight").Any() || e.Descendants(W + "u").Any() ||
        e.Descendants(W + "color").Any(c => (string)c.Attribute(W + "val") == "FF0000");

    /// <summary>Presses "Trộn Đề Thi TN" with 2 versions titled "Kiểm tra" into dir; the messages shown.</summary>
    static List<string> TronDe(LoadedAddIn host, string dir)
    {
        string log = Path.Combine(dir, "explorer.log"), path = Environment.GetEnvironmentVariable("PATH");
        // PATH and the log variable are put back in finally even if TronDeThi throws.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo.Root, "stubs", "explorer") + ":" + path);
        Environment.SetEnvironmentVariable("EXPLORER_STANDIN_LOG", log);
        var answers = new DialogWatcher(f =>
        {
            // Only the shuffle dialog is filled in and accepted; other forms get null.
            if (!(f is Ribbon1.FormTronDe)) return null;
            // Reads a private instance field of the dialog by name.
            T F<T>(string n) => (T)f.GetType().GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
            F<TextBox>("txtThuMuc").Text = dir;
            F<TextBox>("txtTieuDe").Text = "Kiểm tra";
            // Two versions, which the tests expect as codes 101 and 102.
            F<NumericUpDown>("nudSoLuong").Value = 2;
            F<ComboBox>("cboKieuTron").SelectedIndex = 0;
            F<CheckBox>("chkGhiNho").Checked = false;
            return DialogResult.OK;
        });
        try
        {
            using (answers)
                typeof(Ribbon1).GetMethod("TronDeThi", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host.Ribbons[0], null);
            // The log may appear only after TronDeThi returns, so wait up to 100 × 50 ms.
            for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(50);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("EXPLORER_STANDIN_LOG", null);
        }
        return answers.Messages;
    }

    [Fact]
    public void TronDeWritesTheVersionsAndTheCombinedKeyThenShowsTheFolder()
    {
        // Three parts holding questions 1 to 4; the marks set below make "12", "Hà Nội", options
        // a) and c), and the short answer "4" correct.
        var host = AddInStartTests.StartOn("Trường THPT A\rPhần I. Trắc nghiệm\rCâu 1. Tính 5 + 7\rA. 12\rB. 13\rC. 14\rD. 15\r" +
            "Câu 2. Thủ đô của Việt Nam\rA. Huế\rB. Hà Nội\rC. Đà Nẵng\rD. Vinh\rPhần II. Đúng sai\rCâu 3. Xét hàm số y = x\r" +
            "a) đồng biến\rb) nghịch biến\rc) qua gốc\rd) là hằng\rPhần III. Trả lời ngắn\rCâu 4. Tính 2 + 2. Đáp số: 4");
        Word.Document doc = host.Application.ActiveDocument;
        At(doc, "12").HighlightColorIndex = Word.WdColorIndex.wdYellow;
        At(doc, "B. Hà Nội").Font.Color = Word.WdColor.wdColorRed;
        At(doc, "đồng biến").HighlightColorIndex = Word.WdColorIndex.wdYellow;
        At(doc, "qua gốc").Font.Underline = Word.WdUnderline.wdUnderlineSingle;
        // One-character range covering only the final "4", so the short answer is marked without
        // its label.
        doc.Range(At(doc, "số: 4").End - 1, At(doc, "số: 4").End).HighlightColorIndex = Word.WdColorIndex.wdYellow;

        string dir = Repo.TempDir();
        List<string> messages = TronDe(host, dir);
        // The success message must report question counts per part.
        Assert.Contains(messages, m => m.StartsWith("Thành công") && m.Contains("Phần I: 2 câu") && m.Contains("Phần III: 1 câu"));
        Assert.Equal(dir, File.ReadAllText(Path.Combine(dir, "explorer.log")).Trim());
        // Saved stays true, so the run leaves the source document unmodified.
        Assert.True(doc.Saved);

        var source = new Dictionary<string, string[]>
        {
            ["Tính 5 + 7"] = new[] { "12", "13", "14", "15" },
            ["Thủ đô của Việt Nam"] = new[] { "Huế", "Hà Nội", "Đà Nẵng", "Vinh" },
            ["Xét hàm số y = x"] = new[] { "đồng biến", "nghịch biến", "qua gốc", "là hằng" },
        };
        var key = Paragraphs(Path.Combine(dir, "DAP_AN_TONG_HOP.docx")).Select(Text).ToList();
        // Versions are numbered from 101, so two versions give 101 and 102.
        foreach (int maDe in new[] { 101, 102 })
        {
            List<XElement> body = Paragraphs(Path.Combine(dir, $"Kiểm tra - Ma de {maDe}.docx"));
            List<string> ps = body.Select(Text).ToList();
            // The marked short answer is left out of the printed question.
            Assert.Contains("Câu 4. Tính 2 + 2. Đáp số: ", ps);
            var keyP1 = new List<(int, string)>();
            string keyP2 = null;
            foreach (var q in source)
            {
                // Stems are found by ending text because their printed numbers can change; the
                // next check only allows "Câu 1." to "Câu 3.".
                int at = ps.FindIndex(p => p.EndsWith(q.Key));
                Assert.Matches(@"^Câu [1-3]\. ", ps[at]);
                string[] labels = q.Key.StartsWith("Xét") ? new[] { "a) ", "b) ", "c) ", "d) " } : new[] { "A. ", "B. ", "C. ", "D. " };
                string[] opts = ps.Skip(at + 1).Take(4).ToArray();
                // Marks must be removed from each of the four printed options.
                Assert.DoesNotContain(body.Skip(at + 1).Take(4), Marked);
                // Labels stay in A-D or a-d order while the sorted texts match the source, so only
                // the texts are permuted.
                Assert.Equal(labels, opts.Select(o => o.Substring(0, 3)));
                Assert.Equal(q.Value.OrderBy(o => o), opts.Select(o => o.Substring(3)).OrderBy(o => o));
                // Marked statements become Đ and the rest S; with no shuffling this gives
                // "Đ|S|Đ|S".
                if (q.Key.StartsWith("Xét")) keyP2 = string.Join("|", opts.Select(o => o.EndsWith("đồng biến") || o.EndsWith("qua gốc") ? "Đ" : "S"));
                else keyP1.Add((at, opts.Single(o => o.EndsWith("12") || o.EndsWith("Hà Nội")).Substring(0, 1)));
            }
            // The combined key: per version its code, then per part a "Câu"/"Đáp án" table in printed order.
            int k = key.IndexOf($"MÃ {maDe}");
            // After the version's code line, c1, c2 and c3 are the first three "Đáp án" cells,
            // those of parts I, II and III.
            int c1 = key.IndexOf("Đáp án", k), c2 = key.IndexOf("Đáp án", c1 + 1), c3 = key.IndexOf("Đáp án", c2 + 1);
            Assert.Equal(keyP1.OrderBy(a => a.Item1).Select(a => a.Item2), key.Skip(c1 + 1).Take(2));
            Assert.Equal(keyP2, key[c2 + 1]);
            Assert.Equal("4", key[c3 + 1]);
        }
    }

    [Fact]
    public void TronDeOnADocumentNeverSavedLeavesItWithoutAFile()
    {
        // A fresh host whose document has never been saved.
        var host = AddInHost.Load(null);
        Word.Document doc = host.Application.ActiveDocument;
        doc.Content.Text = "Câu 1. Tính 1 + 1\rA. 2\rB. 3";
        string dir = Repo.TempDir();
        Assert.Contains(TronDe(host, dir), m => m.StartsWith("Thành công"));
        Assert.True(File.Exists(Path.Combine(dir, "Kiểm tra - Ma de 102.docx")));
        // An empty Path means the source is still not saved to a file, and one open document means
        // no extra document is left open.
        Assert.Equal("", doc.Path);
        Assert.Equal(1, host.Application.Documents.Count);
    }

    [Fact]
    public void WordEngineFindsTheMarkedOptionsAfterLettersEndingWordsInTheStem()
    {
        // Stems with "ABC." and "ba." end words in letters before a period; only the real option
        // lines may be taken as options.
        var host = AddInStartTests.StartOn("Phần I. Trắc nghiệm\rCâu 1. Cho tam giác ABC. Chọn đúng\rA. x\rB. y\rC. z\rD. t\r" +
            "Phần II. Đúng sai\rCâu 2. Cho hàm số bậc ba.\ra) p\rb) q\rc) r\rd) s");
        Word.Document doc = host.Application.ActiveDocument;
        At(doc, "C. z").HighlightColorIndex = Word.WdColorIndex.wdYellow;
        At(doc, "a) p").Font.Color = Word.WdColor.wdColorRed;
        var data = (Ribbon1.ExamData)typeof(Ribbon1).GetMethod("ParseExamDocument_EngineRAM", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(host.Ribbons[0], new object[] { doc });
        Assert.Equal("C", data.Part1.Single().CorrectAnswer);
        Assert.Equal("Đ|S|S|S", data.Part2.Single().CorrectAnswer);
    }

    [Fact]
    public void PartHeadingsAndQuestionStartsAsTheRegexesAcceptThem()
    {
        var exam = ExamOpenXmlMixer.ParseDocxExam(Docx("Đề kiểm tra\rCâu 1: trước mọi phần\rA. x\rB. y\rPHẦN 2: Đúng sai\r" +
            "Hướng dẫn phần 2\r[#] Câu 05: mệnh đề\ra) p\rb) q\rPart III - Short\rQuestion 3) tính\rCâu trả lời ghi số\rC5. tiếp\r" +
            "Phần V. Khác\rCÂU 7. cuối"));

        // Only the line before any question or heading becomes preface.
        Assert.Equal(new[] { "Đề kiểm tra" }, exam.PrefaceElements.Select(ExamOpenXmlMixer.GetElementText));
        Assert.Equal(new[] { 1, 2, 3 }, exam.Parts.Select(p => p.PartNumber));
        var (p1, p2, p3) = (exam.Parts[0], exam.Parts[1], exam.Parts[2]);
        // A question before any heading opens Part I; an unknown numeral (V) joins Part I too.
        Assert.Equal("Phần I", p1.Title);
        // The unrecognised heading "Phần V. Khác" is kept as a header element of Part I.
        Assert.Equal(new[] { "Phần V. Khác" }, p1.HeaderElements.Select(ExamOpenXmlMixer.GetElementText));
        Assert.Equal(new[] { 1, 5 }, p1.Questions.Select(q => q.OriginalNumber));
        Assert.Equal(new[] { "A", "B" }, p1.Questions[0].Options.Select(o => o.Letter));
        // Both the heading and the guidance line under it are header elements of part 2.
        Assert.Equal(2, p2.HeaderElements.Count);
        Assert.Equal("true_false", p2.Questions.Single().Type);
        Assert.Equal(new[] { "a", "b" }, p2.Questions[0].Options.Select(o => o.Letter));
        Assert.Equal(new[] { "short_answer", "short_answer" }, p3.Questions.Select(q => q.Type));
        Assert.Equal(2, p3.Questions[0].IntroElements.Count);
    }

    [Fact]
    public void OptionsInATableAndAStemWithExtraOptionLinesAreShuffledWithTheirText()
    {
        byte[] bytes = Docx("Câu 1. Chọn đáp án\rA. 10\rB. 20\rC. 30\rD. 40\rCâu 2. Cho các ý\ra) ý một\rb) ý hai\r" +
            "A. một\rB. hai\rC. ba\rD. bốn", doc =>
        {
            At(doc, "20").HighlightColorIndex = Word.WdColorIndex.wdYellow;
            // The four option paragraphs become a 2 × 2 table, one option per cell.
            At(doc, "A. 10\rB. 20\rC. 30\rD. 40\r").ConvertToTable(Word.WdTableFieldSeparator.wdSeparateByParagraphs, 2, 2);
        });
        var exam = ExamOpenXmlMixer.ParseDocxExam(bytes);
        var q1 = exam.Parts.Single().Questions[0];
        Assert.NotNull(q1.TableContainer);
        Assert.Equal("B", q1.CorrectAnswer);
        // Question 2 counts all six option-like lines as options.
        Assert.Equal(6, exam.Parts[0].Questions[1].Options.Count);

        string dir = Repo.TempDir();
        // One version is generated into dir; Single takes its key.
        var key = ExamOpenXmlMixer.ShuffleAndGenerateAllExams(bytes, exam, 1, 1, "", "", "Đề", "", "", "", dir, false).Single();
        List<string> ps = Paragraphs(Path.Combine(dir, "Đề - Ma de 101.docx")).Select(Text).ToList();
        int q1At = ps.FindIndex(p => p.EndsWith("Chọn đáp án")), q2At = ps.FindIndex(p => p.EndsWith("Cho các ý"));
        string[] cells = ps.Skip(q1At + 1).Take(4).ToArray();
        Assert.Equal(new[] { "A. ", "B. ", "C. ", "D. " }, cells.Select(c => c.Substring(0, 3)));
        Assert.Equal(new[] { "10", "20", "30", "40" }, cells.Select(c => c.Substring(3)).OrderBy(c => c));
        // KeyP1 follows printed order, so its index depends on which question prints first.
        Assert.Equal(cells.Single(c => c.EndsWith("20")).Substring(0, 1), key.KeyP1[q1At < q2At ? 0 : 1]);
        // Six option-like lines: the first four get A-D, the rest keep their own labels.
        string[] opts = ps.Skip(q2At + 1).Take(6).ToArray();
        Assert.Equal(new[] { "A. ", "B. ", "C. ", "D. " }, opts.Take(4).Select(c => c.Substring(0, 3)));
        // Ordinal sorting compares by code point, so the order of accented words does not depend
        // on culture.
        Assert.Equal(new[] { "ba", "bốn", "hai", "một", "ý hai", "ý một" }, opts.Select(c => c.Substring(3)).OrderBy(c => c, StringComparer.Ordinal));
    }

    // The Word-built engine's pieces: the key page after a version, and the new label on a copied question.
    static void Invoke(LoadedAddIn host, string name, params object[] args) =>
        typeof(Ribbon1).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host.Ribbons[0], args);

    [Fact]
    public void TheKeyPageStartsANewPageWithItsCodeLineAboveTheHeading()
    {
        var host = AddInStartTests.StartOn("Câu 1. Tính");
        Word.Document doc = host.Application.ActiveDocument;
        Invoke(host, "CreateAnswerKeyPage", doc, 101, new List<string> { "A" }, new List<string>(), new List<string>());
        // The page must start with a page break ('\f') and put the code line above the heading.
        Assert.Contains("\fMã đề 101\rHƯỚNG DẪN CHẤM VÀ BIỂU ĐIỂM\r", doc.Content.Text);
    }

    [Fact]
    public void ANewLabelLeavesADecimalInTheQuestionText()
    {
        var host = AddInStartTests.StartOn("Câu 3 Tính 2.5 + 1");
        Word.Document doc = host.Application.ActiveDocument;
        // Relabelling with "Câu 1: " must not cut the text at the decimal point in "2.5".
        Invoke(host, "CleanPastedQuestion", doc.Content, "Câu 1: ");
        Assert.Contains("Tính 2.5 + 1", doc.Content.Text);
    }
}
