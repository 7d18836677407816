/*
 * Runs the LaTeX and equation jobs of Ribbon1 on documents the host opened, then the cleaning
 * rules those jobs use. Equations are checked in the saved document.xml as OMML: an equation
 * counts as built up when it holds structure elements. A DialogWatcher collects each job's result
 * message and, for the ChatGPT clean-up, answers No to the offer that follows it. The final tests
 * call the cleaning methods and LatexNormalizer on plain strings.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using WordAddIn2;
using Xunit;
using static Lookups;
using Word = Microsoft.Office.Interop.Word;

// "Latex -> Equation", "Chuẩn hoá ChatGPT/Gemini" and "MathType -> Equation", each run as its handler runs it after the
// licence gate, on a document the host opened; then the LaTeX cleaning rules they rest on.
public class LatexEquationTests
{
    /// <summary>
    /// The Office Math namespace, where Word stores equations as m:oMath elements.
    /// </summary>
    static readonly XNamespace M = "http://schemas.openxmlformats.org/officeDocument/2006/math";

    static object Call(Ribbon1 r, string name, params object[] args) =>
        typeof(Ribbon1).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(r, args);

    /// <summary>The equations of the saved document, as OMML.</summary>
    static XElement[] SavedEquations(Word.Document doc)
    {
        doc.Save();
        using (var z = ZipFile.OpenRead(doc.FullName))
        using (var s = z.GetEntry("word/document.xml").Open())
            return XDocument.Load(s).Descendants(M + "oMath").ToArray();
    }

    /// <summary>
    /// m:e and m:num appear only in built-up structures such as fractions, roots and scripts, so
    /// linear text lacks them.
    /// </summary>
    static bool BuiltUp(XElement oMath) => oMath.Descendants().Any(e => e.Name == M + "e" || e.Name == M + "num");

    [Fact]
    public void LatexToEquationBuildsEveryDelimiterFormAndKeepsAHealthyEquationBuiltUp()
    {
        // A healthy Word equation first, saved as OMML and opened again.
        var first = AddInStartTests.StartOn("Cho $\\dfrac{1}{2}$ và $$x^2+1$$.\rBiết \\(\\sqrt{x}\\) và \\[a_n\\]\rĐã có y^2");
        Word.Range eq = At(first.Application.ActiveDocument, "y^2");
        eq.OMaths.Add(eq);
        eq.OMaths[1].BuildUp();
        string path = first.Application.ActiveDocument.FullName;
        first.Application.ActiveDocument.Save();
        // Reopening gives a document whose equation was read back from OMML, which the job must
        // leave built up.
        var host = WordHost.AddInHost.Load(path);
        Word.Document doc = host.Application.ActiveDocument;

        using (var dialogs = new DialogWatcher())
        {
            Call((Ribbon1)host.Ribbons[0], "ChuyenLatexSangEquationWord");
            // Only the four delimited formulas are counted; the existing equation is not.
            Assert.Contains(dialogs.Messages, m => m.Contains("thành công 4 công thức"));
        }

        Assert.Equal("Cho 12 và x2+1.\rBiết x và an\rĐã có y2\r", doc.Content.Text);
        XElement[] saved = SavedEquations(doc);
        Assert.Equal(5, saved.Length);
        Assert.All(saved, e => Assert.True(BuiltUp(e), e.ToString()));
        // Linearize turns each equation back into its linear text, which shows \dfrac was built as
        // \frac.
        var linear = Enumerable.Range(1, 5).Select(i => { var om = doc.Content.OMaths[i]; om.Linearize(); return om.Range.Text; });
        Assert.Equal(new[] { @"\frac{1}{2}", "x^2+1", @"\sqrt{x}", "a_n", "y^2" }, linear);
    }

    [Fact]
    public void ChatGptCleanUpMakesFormulasUnitsAndMarkdownAndNoToTheOfferEndsTheJob()
    {
        // Bold Markdown, inline \(…\), a bracketed (S>0), a display \[…\] spread over three
        // paragraphs and two forms of a unit exponent are all in one text.
        var host = AddInStartTests.StartOn("**Câu 1.** Hình vuông cạnh \\(a = 2\\) cm có diện tích (S>0)\r\\[\rS = a^2\r\\]\rĐáp số: 4 cm^2 hay 4 cm$^2$.");
        Word.Document doc = host.Application.ActiveDocument;
        At(doc, "Hình vuông").Font.Italic = 1;
        // Answering No to the MathType offer ends the job, so the offer is the only message
        // collected.
        using (var dialogs = new DialogWatcher(f => f.Text.Contains("Chuyển sang MathType") ? DialogResult.No : (DialogResult?)null))
        {
            Call((Ribbon1)host.Ribbons[0], "ChuanHoaChatGPTGemini");
            string offer = Assert.Single(dialogs.Messages);
            Assert.Contains("Đã xử lý 1 thẻ Markdown", offer);
            Assert.Contains("Đã xử lý 1 khối inline math \\(...\\)", offer);
        }

        // \(a = 2\) gains braces inside $…$, the three-paragraph display becomes one line, and
        // both unit forms end as $cm^2$.
        Assert.Equal("Câu 1. Hình vuông cạnh ${a = 2}$ cm có diện tích $S>0$\r$S = a^2$\rĐáp số: 4 $cm^2$ hay 4 $cm^2$.\r", doc.Content.Text);
        Assert.Equal(-1, At(doc, "Câu 1.").Font.Bold);
        Assert.Equal(0, At(doc, "Hình vuông").Font.Bold);
        // A small formula made from brackets leaves the rest of its paragraph's formatting alone.
        Assert.Equal(-1, At(doc, "Hình vuông").Font.Italic);
        // Refusing the offer leaves no MathType objects in the document.
        Assert.Equal(0, doc.Content.InlineShapes.Count);
    }

    [Fact]
    public void MathTypeToEquationTurnsInlineAndDisplayMathTypeObjectsIntoWordEquations()
    {
        var host = AddInStartTests.StartOn("Cho $x^2$ và \\[\\frac{a}{b}\\] hết");
        Word.Document doc = host.Application.ActiveDocument;
        doc.Content.Select();
        // The TeX toggle turns both delimited formulas into MathType objects, as the count of 2
        // inline shapes confirms.
        host.Application.Run("MTCommand_TeXToggle");
        Assert.Equal(2, doc.Content.InlineShapes.Count);
        // The cursor is collapsed at the start, so the job sees no selection.
        doc.Range(0, 0).Select();

        using (var dialogs = new DialogWatcher())
        {
            Call((Ribbon1)host.Ribbons[0], "ChuyenMathTypeSangEquation");
            Assert.Contains(dialogs.Messages, m => m.Contains("Đã xử lý 2 công thức"));
        }
        Assert.Equal("Cho x2 và ab hết\r", doc.Content.Text);
        Assert.Equal(0, doc.Content.InlineShapes.Count);
        XElement[] saved = SavedEquations(doc);
        Assert.Equal(2, saved.Length);
        Assert.All(saved, e => Assert.True(BuiltUp(e)));
    }

    [Fact]
    public void MathTypeToEquationConvertsTheWholeDocumentFromAnywhereTheCursorIs()
    {
        // Nothing selected and no MathType object: the whole document is converted, $…$ and \[…\] alike,
        // even when the cursor stands after them.
        var host = AddInStartTests.StartOn("Đầu $a^2$ giữa \\[\\sqrt{x}\\] cuối");
        Word.Document doc = host.Application.ActiveDocument;
        // The cursor is collapsed just before the final paragraph mark.
        doc.Range(doc.Content.End - 1, doc.Content.End - 1).Select();
        using (var dialogs = new DialogWatcher())
        {
            Call((Ribbon1)host.Ribbons[0], "ChuyenMathTypeSangEquation");
            Assert.Contains(dialogs.Messages, m => m.Contains("Đã xử lý 2 công thức"));
        }
        Assert.Equal("Đầu a2 giữa x cuối\r", doc.Content.Text);
        Assert.All(SavedEquations(doc), e => Assert.True(BuiltUp(e)));
    }

    [Fact]
    public void MathTypeToEquationOnASelectionLeavesTheFormulasAfterIt()
    {
        var host = AddInStartTests.StartOn("Đầu $a^2$ giữa\rSau $b^2$ và \\[c_1\\] cuối");
        Word.Document doc = host.Application.ActiveDocument;
        // Only the first paragraph is selected, so only its $a^2$ counts, and the formulas of the
        // second paragraph stay as typed.
        doc.Paragraphs[1].Range.Select();
        using (var dialogs = new DialogWatcher())
        {
            Call((Ribbon1)host.Ribbons[0], "ChuyenMathTypeSangEquation");
            Assert.Contains(dialogs.Messages, m => m.Contains("Đã xử lý 1 công thức"));
        }
        Assert.Equal("Đầu a2 giữa\rSau $b^2$ và \\[c_1\\] cuối\r", doc.Content.Text);
    }

    [Fact]
    public void CleaningRulesMakeLatexThatWordCanBuildUp()
    {
        var r = (Ribbon1)AddInStartTests.StartOn("x").Ribbons[0];
        // CleanAILatexForWord handles AI output. CleanLatexForWord holds the rules both share, as
        // the comments below group them.
        string Ai(string s) => (string)Call(r, "CleanAILatexForWord", s);
        string Plain(string s) => (string)Call(r, "CleanLatexForWord", s);

        // AI output: display fractions, broken commands, style commands, line breaks.
        Assert.Equal(@"\frac{a}{b}+\frac{1}{x}", Ai(@"\dfrac{a}{b}+\tfrac{1}{x}"));
        // Parentheses after a broken \frac become brace groups, and \displaystyle goes.
        Assert.Equal(@"\frac{1}{x+1}", Ai("\\displaystyle \\frac(1)(x+1)"));
        Assert.Equal(@"\sqrt{2} x", Ai("\\text{sqrt}(2)\r\n x"));
        // Shared rules: % is escaped (else LaTeX drops the rest), \left/\right of ( and [ go,
        // MathType's derivative and align become what Word builds.
        Assert.Equal(@"50\%+(x+1)", Plain("50%+\\left(x+1\\right)"));
        // Redundant brace groups and ^{'} fold into a plain prime inside ordinary parentheses.
        Assert.Equal(@"y=(d')", Plain("y={({{d}^{'}})}"));
        Assert.Equal(@"\begin{aligned} & x \\ & y \end{aligned}", Plain("\\begin{align} & x \\\\\n & y \\end{align}"));
        // Whitespace-only input gives an empty string.
        Assert.Equal("", Ai("  "));
    }

    [Fact]
    public void UnitsWithExponentsEndInsideOneDollarPairOutsideFormulasOnly()
    {
        // Exponents written as $^2$, ${^3}$, {^2}, ² and ^2 are mixed. The formula $x = 3 cm^2$
        // and the non-unit em^2 must stay as they are.
        var host = AddInStartTests.StartOn("5 cm$^2$, 6 dm${^3}$, $7 m{^2}$, 8 km²; 9 mm^2 và $x = 3 cm^2$, em^2");
        Call((Ribbon1)host.Ribbons[0], "ChuanHoaDonViDoLuong", host.Application.ActiveDocument.Content);
        // 6 dm${^3}$ ends as $dm^3$: the exponent's braces go and one dollar pair encloses unit
        // and exponent.
        Assert.Equal("5 $cm^2$, 6 $dm^3$, $7 m^2$, 8 $km^2$; 9 $mm^2$ và $x = 3 cm^2$, em^2\r",
            host.Application.ActiveDocument.Content.Text);
    }

    [Fact]
    public void OcrTextKeepsMathTokenizedInsideABareSpanAndPadsOnlyRowsThatLackCells()
    {
        // Dollars inside a command's arguments are removed, and the whole command or interval is
        // wrapped in one $…$ span.
        Assert.Equal(@"Tính $\frac{a}{2}$ trên $(-\infty; b)$", LatexNormalizer.NormalizeDocumentText(@"Tính \frac{$a$}{2} trên (-\infty; $b$)"));
        // The second row's first column is the first row's rowspan cell.
        string table = "<table><tr><td rowspan=\"2\">A</td><td>B</td></tr><tr><td>C</td></tr></table>";
        // The rowspan cell already fills the second row's first column, so no empty cell is added.
        // The table only gains a newline on each side.
        Assert.Equal("\n" + table + "\n", LatexNormalizer.NormalizeDocumentText(table));
    }
}
