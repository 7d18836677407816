/*
 * Drives the three AI exam forms end to end and checks what they write into Word, plus their
 * prompt building and reply parsing. Each end-to-end test runs inside WithSharedKeysOnly, which
 * clears the personal AI key values and restores them afterwards. RunForm opens the form on a UI
 * thread, fills its private fields through reflection, presses the start button, and closes the
 * form once that button is enabled again. The written document is saved and reopened before its
 * text and formatting are compared, so the checks read what reached the file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Win32;
using WordAddIn2;
using Xunit;
using static Lookups;
using Word = Microsoft.Office.Interop.Word;

// "Giải Đề Pro", "Chuyển Dạng Bài" and "Tạo Đề Tương Tự": each form's own code, behind its gate, against the Gemini
// stand-in (stubs/services), which reads the test's exam pages with tesseract.
public class AiExamJobsTests
{
    /// <summary>
    /// Question lines printed on the page images. The expected documents show the four inline
    /// options split into "A.40" and so on, one per paragraph.
    /// </summary>
    const string Q1 = "Câu 1. Tính tổng của 12 và 30.", Options1 = "A. 40    B. 42    C. 44    D. 46", Q2 = "Câu 2. Tìm x biết x + 5 = 9.";
    static readonly string[] KeyValues = { "AI_KeyListJson", "AI_ApiKey", "SharedKeyDate", "SharedKeyCount" };

    /// <summary>A white page with the lines printed in black, as a scanned exam page.</summary>
    static Bitmap Page(params string[] lines)
    {
        // Each line takes 60 px plus a 120 px margin, so five lines give a 1200×420 page with text
        // rows at y = 60, 120, …, 300.
        var bmp = new Bitmap(1200, 120 + 60 * lines.Length);
        using (var g = Graphics.FromImage(bmp))
        using (var font = new Font("DejaVu Sans", 26, GraphicsUnit.Pixel))
        {
            g.Clear(Color.White);
            for (int i = 0; i < lines.Length; i++) g.DrawString(lines[i], font, Brushes.Black, 60, 60 + 60 * i);
        }
        return bmp;
    }

    /// <summary>
    /// Both helpers reach only non-public instance members. A wrong name makes GetField or
    /// GetMethod return null, and the call then throws.
    /// </summary>
    static void SetField(object o, string name, object value) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
    static object Call(object o, string name, params object[] args) =>
        o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);

    /// <summary>Runs the body with no personal key and today's shared-key allowance unused, then puts the values back.</summary>
    static void WithSharedKeysOnly(Action body)
    {
        Services.Ensure();
        // Registry.GetValue returns null for a missing value, and the finally block deletes those
        // values again instead of writing null.
        var old = KeyValues.ToDictionary(n => n, n => Registry.GetValue(@"HKEY_CURRENT_USER\" + Ribbon1.REG_PATH, n, null));
        using (var k = Registry.CurrentUser.CreateSubKey(Ribbon1.REG_PATH))
            foreach (var n in KeyValues) k.DeleteValue(n, false);
        try { body(); }
        finally
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Ribbon1.REG_PATH))
                foreach (var kv in old) if (kv.Value == null) k.DeleteValue(kv.Key, false); else k.SetValue(kv.Key, kv.Value);
        }
    }

    /// <summary>
    /// On a UI thread: open() shows a form of type T (and pumps until it closes); the form gets fill(), its start button
    /// is pressed, and once the run is over the form is closed. The formula dispatcher's mode question gets its default
    /// answer. Returns the message boxes shown.
    /// </summary>
    static List<string> RunForm<T>(Action open, Action<T> fill, string startButton) where T : Form
    {
        // Set inside Drive and checked after the form closes, because an exception in an async
        // void method would not reach the test.
        Exception failure = null;
        // Drive is async void so the dialog watcher's callback returns at once while the run goes
        // on inside the form's own message loop.
        async void Drive(T form)
        {
            try
            {
                fill(form);
                var start = Field<Button>(form, startButton);
                start.PerformClick();
                // Polls the start button, which stays disabled while the run lasts: 600 × 100 ms
                // allows at most one minute.
                for (int i = 0; i < 600 && !start.Enabled; i++) await Task.Delay(100);
            }
            catch (Exception ex) { failure = ex; }
            // Closing the form ends ShowDialog inside open, which lets UiThread.Run return.
            form.Close();
        }

        // Every form of type T is driven. The LaTeX mode chooser is answered OK, and any other
        // form gets null, which leaves it to its own code.
        using (var w = new DialogWatcher(f => { if (f is T t) Drive(t); return f is FormChonCheDoChuyenLatex ? DialogResult.OK : (DialogResult?)null; }))
        {
            UiThread.Run(open);
            Assert.Null(failure);
            // The list is copied under the same lock the watcher holds, so boxes added during the
            // copy cannot break the enumeration.
            lock (w.Messages) return w.Messages.ToList();
        }
    }

    /// <summary>A form's async member run on a UI thread, as the form runs it, pumping until it ends (at most a minute).</summary>
    static T OnUiThread<T>(Func<Task<T>> call)
    {
        T result = default(T);
        UiThread.Run(() =>
        {
            var task = call();
            // DoEvents lets the task's continuations run on this UI thread: 1200 × 50 ms gives the
            // one-minute limit.
            for (int i = 0; i < 1200 && !task.IsCompleted; i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.True(task.IsCompleted, "the call ends");
            // Result is read only after the task has completed, so it never blocks the thread the
            // task needs.
            result = task.Result;
        });
        return result;
    }

    /// <summary>The document as saved and opened again.</summary>
    static Word.Document Saved(Word.Document doc)
    {
        // Saving and reopening makes the assertions read the text as stored in the .docx, not the
        // live in-memory ranges.
        string path = Path.Combine(Repo.TempDir(), "saved.docx");
        doc.SaveAs2(path);
        return doc.Application.Documents.Open(path);
    }

    [Fact]
    public void GiaiDeProWritesEachQuestionAndItsSolution() => WithSharedKeysOnly(() =>
    {
        var host = AddInStartTests.StartOn("");
        var ribbon = (Ribbon1)host.Ribbons[0];
        // The page holds both questions with their solutions, and _pastedImage stands in for an
        // image the user pasted.
        var messages = RunForm<FormGiaiDePro>(() => new FormGiaiDePro(ribbon).ShowDialog(),
            f => SetField(f, "_pastedImage", Page(Q1, Options1, "Lời giải: 12 + 30 = 42. Chọn B.", Q2, "Lời giải: x = 9 - 5 = 4.")), "btnSolve");
        Assert.Contains(messages, m => m.Contains("Đã giải và dán kết quả thành công vào Word!"));
        var doc = Saved(host.Application.ActiveDocument);
        // Each "Lời giải:" line becomes a bold "Lời giải chi tiết:" paragraph followed by the
        // solution text.
        Assert.Equal("Câu 1. Tính tổng của 12 và 30.\rA.40\rB.42\rC.44\rD.46\rLời giải chi tiết:\r12 + 30 = 42. Chọn B.\r\r" +
                     "Câu 2. Tìm x biết x + 5 = 9.\rLời giải chi tiết:\rx = 9 - 5 = 4.\r\r\r", doc.Content.Text);
        // Word reports true as -1 and false as 0 through Font.Bold.
        Assert.Equal(-1, At(doc, "Lời giải chi tiết:").Font.Bold);
        Assert.Equal(0, At(doc, "x = 9 - 5 = 4.").Font.Bold);
    });

    [Fact]
    public void ChuyenDangProWritesTheQuestionsUnderTheirTypes() => WithSharedKeysOnly(() =>
    {
        var host = AddInStartTests.StartOn("");
        var ribbon = (Ribbon1)host.Ribbons[0];
        var messages = RunForm<FormChuyenDangPro>(() => new FormChuyenDangPro(ribbon).ShowDialog(), f =>
        {
            // The pasted page holds only the two questions, without answers.
            SetField(f, "_pastedImage", Page(Q1, Options1, Q2));
            // These two settings ask for two essay questions. The expected text lists Q2 and then
            // Q1 under PHẦN IV, besides Q1 under PHẦN I.
            Field<CheckBox>(f, "chkTuLuan").Checked = true;
            Field<NumericUpDown>(f, "numTuLuan").Value = 2;
        }, "btnStart");
        Assert.Contains(messages, m => m.Contains("Chuyển dạng câu hỏi thành công!"));
        var doc = Saved(host.Application.ActiveDocument);
        Assert.Equal("\r--- CÁC CÂU HỎI ĐÃ ĐƯỢC CHUYỂN DẠNG (GDPT 2018) ---\r\rPHẦN I. CÂU HỎI TRẮC NGHIỆM NHIỀU PHƯƠNG ÁN LỰA CHỌN\r" +
                     "Câu 1: Tính tổng của 12 và 30.\rA.40\rB.42\rC.44\rD.46\r\r\rPHẦN IV. CÂU HỎI TỰ LUẬN\r" +
                     "Câu 1: Tìm x biết x + 5 = 9.\r\rCâu 2: Tính tổng của 12 và 30.\r\r\r", doc.Content.Text);
        // Part headings are written in dark red.
        Assert.Equal(Word.WdColor.wdColorDarkRed, At(doc, "PHẦN IV. CÂU HỎI TỰ LUẬN").Font.Color);
    });

    [Fact]
    public void TaoDeTuongTuWritesTheNewExamFromTheButton() => WithSharedKeysOnly(() =>
    {
        // The cursor is placed at the end of the existing text, so the new exam must follow it
        // without reformatting it.
        const string mine = "Câu 2. Một câu khác có sẵn.";
        var host = AddInStartTests.StartOn(mine);
        host.Application.ActiveDocument.Range(mine.Length, mine.Length).Select();
        var button = host.Ribbons[0].Tabs[0].Groups.SelectMany(g => g.Items).OfType<RibbonButton>().Single(b => b.Name == "btnTaoDeTuongTuPro");
        var messages = RunForm<FormTaoDePro>(() =>
        {
            button.PerformClick();
            var form = Application.OpenForms.OfType<FormTaoDePro>().Single();
            // The button opens the form modelessly, so this loop keeps the UI thread pumping until
            // Drive closes and disposes it (3500 × 20 ms, at most 70 s).
            for (int i = 0; i < 3500 && !form.IsDisposed; i++) { Application.DoEvents(); Thread.Sleep(20); }
        }, f =>
        {
            // The form's private page list is filled directly, in page order.
            var pages = Field<List<Image>>(f, "_pages");
            pages.Add(Page("SỞ GIÁO DỤC VÀ ĐÀO TẠO", "TRƯỜNG THPT AN BÌNH", "ĐỀ KIỂM TRA GIỮA KỲ I", "MÔN: TOÁN 10", "THỜI GIAN: 45 PHÚT",
                           "PHẦN I. TRẮC NGHIỆM", Q1, Options1));
            var figurePage = Page("PHẦN II. TỰ LUẬN", Q2, "", "", "");
            // A black box at x 450–750, y 190–340 covers the three blank rows below Q2, a figure
            // the reply can crop from page index 1.
            using (var g = Graphics.FromImage(figurePage)) g.FillRectangle(Brushes.Black, 450, 190, 300, 150);
            pages.Add(figurePage);
        }, "btnStart");
        Assert.Contains(messages, m => m.Contains("Tạo đề tương tự thành công!"));
        var doc = Saved(host.Application.ActiveDocument);
        Assert.Equal(mine + "\rSỞ GIÁO DỤC VÀ ĐÀO TẠO\rTRƯỜNG THPT AN BÌNH\rĐỀ KIỂM TRA GIỮA KỲ I\rMÔN: TOÁN 10\rTHỜI GIAN: 45 PHÚT\r\r" +
                     "PHẦN I. TRẮC NGHIỆM\rCâu 1: Tính tổng của 12 và 30.\rA.40\rB.42\rC.44\rD.46\r\r" +
                     "PHẦN II. TỰ LUẬN\rCâu 1: Tìm x biết x + 5 = 9.\r\u0001\r\r", doc.Content.Text);
        var first = doc.Paragraphs[1].Range;
        // The user's own first paragraph keeps left alignment and is not bold after the insert.
        Assert.Equal((mine + "\r", Word.WdParagraphAlignment.wdAlignParagraphLeft, 0), (first.Text, first.ParagraphFormat.Alignment, first.Font.Bold));
        // The saved .docx must hold exactly one media entry. Its centre pixel being dark shows the
        // crop came from the black box.
        using (var z = ZipFile.OpenRead(doc.FullName))
        using (var s = z.Entries.Single(en => en.FullName.StartsWith("word/media/")).Open())
        using (var img = new Bitmap(s))
            Assert.True(img.GetPixel(img.Width / 2, img.Height / 2).GetBrightness() < 0.2f, "the figure is cut from the second page");
    });

    [Fact]
    public void EachPromptCarriesTheFormsSettings()
    {
        // Settings set to false must leave their parts out: neither PHẦN II nor PHẦN IV appears in
        // the prompt. The counts 3 and 2 come from the true settings.
        string p = (string)Call(new FormChuyenDangPro(null), "BuildPrompt", true, 3, false, 1, true, 2, false, 4, "Vận dụng (Tư duy phối hợp)", true);
        Assert.Contains("Mức độ nhận thức: Vận dụng (Tư duy phối hợp)", p);
        Assert.Contains("Sinh đúng 3 câu hỏi trắc nghiệm", p);
        Assert.Contains("Sinh đúng 2 câu hỏi yêu cầu điền đáp số", p);
        Assert.DoesNotContain("PHẦN II.", p);
        Assert.DoesNotContain("PHẦN IV.", p);

        string t = (string)Call(new FormTaoDePro(null), "BuildPrompt", 3);
        // With 3 pages the prompt numbers them from 0 to 2, the same base as pageIndex in the
        // replies.
        Assert.Contains("3 ẢNH là các trang của một đề thi gốc (theo thứ tự trang 0 đến trang 2)", t);
    }

    [Fact]
    public void RepliesAreCleanedAndParsed() => WithSharedKeysOnly(() =>
    {
        // The stand-in answers a request without images with its own text, so the reply is the one written here.
        string reply = "```json\n[{\"type\":\"trac_nghiem\",\"content\":\"Tính $@@frac{1}{2} + \\alpha$\" + \" nhé\"," +
                       "\"options\":[\"A. $@@sqrt{4}$\",\"B. $@@begin{cases} x @@@@ y @@end{cases}$\"],\"Answer\":\"A\",\"explanation\":\"Vì $1 @@ne 2$\"}]\n```";
        // CallGeminiAPI is private and returns a Task, so it is invoked through reflection and
        // awaited by pumping the UI thread.
        var cd = OnUiThread(() => (Task<ChuyenDangResponse>)Call(new FormChuyenDangPro(null), "CallGeminiAPI", Ask(reply)));
        var q = Assert.Single(cd.Questions);
        Assert.Equal("trac_nghiem", q.Type);
        Assert.Equal(@"Tính $\frac{1}{2} + \alpha$ nhé", q.Content);
        Assert.Equal(new[] { @"A. $\sqrt{4}$", @"B. $\begin{cases} x \\ y \end{cases}$" }, q.Options);
        Assert.Equal("A", q.Answer);
        Assert.Equal(@"Vì $1 \ne 2$", q.Explanation);

        // The same cleaning applies to the exam shape, down to the nested part titles and option
        // strings.
        reply = "```json\n{\"header\":{\"subject\":\"MÔN: TOÁN\"},\"parts\":[{\"partTitle\":\"PHẦN I. $@@Delta$\",\"questions\":[" +
                "{\"content\":\"Câu 1. Cho $@@frac{a}{b}$\",\"options\":[\"A. $@@pi$\",\"B. 2\"],\"hasImage\":true,\"imageBox\":[10,20,300,400],\"pageIndex\":1}]}]}\n```";
        var exam = OnUiThread(() => (Task<GenExamResponse>)Call(new FormTaoDePro(null), "CallGeminiAPI", Ask(reply)));
        Assert.Equal("MÔN: TOÁN", exam.Header.Subject);
        var part = Assert.Single(exam.Parts);
        Assert.Equal(@"PHẦN I. $\Delta$", part.PartTitle);
        var e = Assert.Single(part.Questions);
        Assert.Equal(@"Câu 1. Cho $\frac{a}{b}$", e.Content);
        Assert.Equal(new[] { @"A. $\pi$", "B. 2" }, e.Options);
        Assert.True(e.HasImage);
        // imageBox and pageIndex pass through as numbers, telling the form where to crop which
        // page.
        Assert.Equal(new[] { 10, 20, 300, 400 }, e.ImageBox);
        Assert.Equal(1, e.PageIndex);
    });
}
