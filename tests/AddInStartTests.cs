/*
 * Starts the add-in on a newly saved document through AddInHost, then checks the ribbon it builds
 * and the licence check that gates its buttons. StartOn is also used by the other test classes. It
 * loads a blank host, writes and saves the text, then loads the host again on that file, so each
 * test begins from a document opened from disk. The licence test reads the licence values under
 * the add-in's current-user key before clearing them and writes them back in its finally block, so
 * a run leaves the stored licence as it found it.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Win32;
using WordAddIn2;
using WordHost;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

// The add-in started as Word starts it (stubs/WordHost), and the licence rules behind every gate.
public class AddInStartTests
{
    /// <summary>
    /// The save loop and the restore loop both walk this array, so saved[i] always belongs to
    /// LicenceValues[i].
    /// </summary>
    static readonly string[] LicenceValues = { "ExpireDate", "Plan", "Signature", "LastRunTime" };

    /// <summary>Saves a new document with the given text into a temp folder and starts the host on it.</summary>
    internal static LoadedAddIn StartOn(string text)
    {
        Services.Ensure();
        string path = Path.Combine(Repo.TempDir(), "doc.docx");
        // A load without a path gives a host with a new document. It is used only to write and
        // save the file; the second load then opens that file as a user would.
        Word.Application word = AddInHost.Load(null).Application;
        word.ActiveDocument.Content.Text = text;
        word.ActiveDocument.SaveAs2(path);
        return AddInHost.Load(path);
    }

    [Fact]
    public void StartShowsTheTabWithItsGroupsAndButtonsAndRunsLoad()
    {
        LoadedAddIn host = StartOn("Bài 1. Tính x");
        Assert.Equal("doc.docx", host.Application.ActiveDocument.Name);
        Assert.StartsWith("Bài 1. Tính x", host.Application.ActiveDocument.Content.Text);

        RibbonBase ribbon = Assert.Single(host.Ribbons);
        // The ribbon the host built and the static Ribbon1.Instance must be the same object.
        Assert.Same(ribbon, Ribbon1.Instance);
        RibbonTab tab = Assert.Single(ribbon.Tabs);
        // The trailing space is part of the label and is compared exactly.
        Assert.Equal("TELLEVIO ", tab.Label);
        Assert.Equal(new[] { "Công cụ Latex, AI", "Công cụ xử lý văn bản" }, tab.Groups.Select(g => g.Label));
        // Cast, not OfType, makes the test throw on any item that is not a RibbonButton, so the 23
        // names below must match every item in order.
        var buttons = tab.Groups.SelectMany(g => g.Items).Cast<RibbonButton>().ToList();
        Assert.Equal(new[] { "button1", "btnMathTypeToLatex", "btnLatexToEquation", "btnChuanHoaChatGPT", "btnOCR",
            "btnTaoDeTuongTuPro", "btnGiaiDePro", "btnChuyenDangPro", "btnCauHinhAI", "btnExportPDF", "button2",
            "button3", "button4", "btnXuongDong", "btnMathTypeToEq", "btnEqToMathType", "btnXoaDongTrang",
            "btnTaoBangDapAn", "btnTronDe", "btnCanChinh", "btnMoWeb", "btnDangKy", "btnCapNhat" }, buttons.Select(b => b.Name));
        Assert.All(buttons, b => Assert.NotNull(b.Image));
        Assert.False(string.IsNullOrEmpty(buttons[0].SuperTip));
    }

    [Fact]
    public void WithoutAMatchingSignatureTheLicenceFailsAndAGatedButtonChangesNothing()
    {
        LoadedAddIn host = StartOn("Bài 1. Tính x");
        var ribbon = (Ribbon1)host.Ribbons[0];
        object[] saved;
        // CreateSubKey opens the key or creates it. A missing value reads as null here, and the
        // finally block turns that null back into a delete.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Ribbon1.REG_PATH))
            saved = LicenceValues.Select(n => k.GetValue(n)).ToArray();
        try
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Ribbon1.REG_PATH))
                foreach (string n in LicenceValues) k.DeleteValue(n, false);
            Assert.False(ribbon.IsLicenseValid());

            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Ribbon1.REG_PATH))
            {
                // The expiry date is a year ahead, so only the signature, which matches nothing,
                // can make the check fail.
                k.SetValue("ExpireDate", DateTime.Now.AddYears(1).ToBinary());
                k.SetValue("Signature", "0123456789ABCDEF0123");
            }
            Assert.False(ribbon.IsLicenseValid());

            string before = host.Application.ActiveDocument.Content.Text;
            var button2 = host.Ribbons[0].Tabs[0].Groups.SelectMany(g => g.Items).Cast<RibbonButton>().Single(b => b.Name == "button2");
            using (var dialogs = new DialogWatcher())
            {
                button2.PerformClick();
                Assert.Contains(dialogs.Messages, m => m.Contains("Tính năng này đang bị khóa"));
            }
            // The gated click must leave the text exactly as it was before.
            Assert.Equal(before, host.Application.ActiveDocument.Content.Text);
        }
        finally
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Ribbon1.REG_PATH))
                for (int i = 0; i < LicenceValues.Length; i++)
                    if (saved[i] == null) k.DeleteValue(LicenceValues[i], false); else k.SetValue(LicenceValues[i], saved[i]);
        }
    }
}
