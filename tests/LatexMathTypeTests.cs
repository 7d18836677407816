using System;
using System.IO;
using System.Linq;
using WordHost;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

public class LatexMathTypeTests
{
    [Fact]
    public void ScratchToggle()
    {
        Word.Application word = AddInHost.Load(null).Application;
        var doc = word.ActiveDocument;
        doc.Content.Text = "Tính $x^2$ và \\(\\frac{a}{b}\\) và $${y}$$ xong $a{$ hết";
        doc.Content.Select();
        word.Run("MTCommand_TeXToggle");
        Assert.Equal(3, doc.InlineShapes.Count);
        Assert.Equal("Equation.DSMT4", doc.InlineShapes[1].OLEFormat.ProgID);
        string p = Path.Combine(Repo.TempDir(), "a.docx");
        doc.SaveAs2(p);
        var d2 = word.Documents.Open(p);
        d2.Content.Select();
        word.Run("MTCommand_TeXToggle");
        Assert.Equal("Tính $x^2$ và $\\frac{a}{b}$ và \\[y\\] xong $a{$ hết\r", d2.Content.Text);
    }
}
