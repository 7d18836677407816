/*
 * Exercises the API key dialog, the online update check and GeminiKeyManager's calls against a
 * local service whose usable keys are listed in keys.txt and whose advertised version is in
 * latest-version.txt. Key tests run inside WithValues, which records the four registry values in
 * Touched, writes the values the test names, deletes the rest, and restores the recorded state
 * afterwards. Dialog tests hand each opened FormQuanLyApiKey to a local async Drive method through
 * DialogWatcher, press its buttons, poll their Enabled flags until work ends, and copy fields out
 * for assertions once the dialog has closed. Update tests swap WORDADDIN2_UPDATE_URL and put it
 * back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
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

// "Cấu Hình AI", "Cập Nhật Online" and GeminiKeyManager against the web-services stand-in (stubs/services).
public class ServicesJobsTests
{
    /// <summary>
    /// Only these four values are recorded and reset; a value passed to WithValues under any other
    /// name is ignored, because the write loop walks this list.
    /// </summary>
    static readonly string[] Touched = { "AI_KeyListJson", "AI_ApiKey", "SharedKeyDate", "SharedKeyCount" };
    static readonly string ServicesDir = Path.Combine(Repo.Root, "stubs", "services");
    /// <summary>
    /// Trimmed first line of keys.txt that is neither blank nor starts with '#'; the file is read
    /// again on every access.
    /// </summary>
    static string PoolKey => File.ReadLines(Path.Combine(ServicesDir, "keys.txt")).First(l => l.Trim().Length > 0 && !l.StartsWith("#")).Trim();
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so each call returns a different key that
    /// still starts with "AIza".
    /// </summary>
    static string WrongKey() => "AIzaWrongKey-" + Guid.NewGuid().ToString("N");

    // Sets the given values under Ribbon1.REG_PATH (null deletes), runs the body, then puts the touched values back.
    static async Task WithValues(Func<Task> body, params (string name, object value)[] values)
    {
        Services.Ensure();
        // Recorded before any write; Registry.GetValue gives the null default when the value is
        // absent, and restoring a null deletes the value again.
        var old = Touched.ToDictionary(n => n, n => Registry.GetValue(@"HKEY_CURRENT_USER\" + Ribbon1.REG_PATH, n, null));
        using (var k = Registry.CurrentUser.CreateSubKey(Ribbon1.REG_PATH))
            foreach (var n in Touched) { var v = values.FirstOrDefault(x => x.name == n).value; if (v == null) k.DeleteValue(n, false); else k.SetValue(n, v); }
        // Restoring in finally keeps the registry as it was found even when an assertion in body
        // throws.
        try { await body(); }
        finally
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Ribbon1.REG_PATH))
                foreach (var kv in old) if (kv.Value == null) k.DeleteValue(kv.Key, false); else k.SetValue(kv.Key, kv.Value);
        }
    }

    /// <summary>
    /// Searches every ribbon, tab and group for a button with this Name; Single throws if none or
    /// more than one matches.
    /// </summary>
    static RibbonButton Ribbon(string name)
    {
        Services.Ensure();
        return WordHost.AddInHost.Load(null).Ribbons.SelectMany(r => r.Tabs).SelectMany(t => t.Groups)
            .SelectMany(g => g.Items).OfType<RibbonButton>().Single(b => b.Name == name);
    }

    /// <summary>
    /// Polls every 100 ms for at most 600 rounds, about 60 seconds, then asserts once more so a
    /// condition that turns true on the last round still passes.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 600 && !done(); i++) await Task.Delay(100);
        Assert.True(done(), "timed out");
    }

    [Fact]
    public async Task KeysAddedInTheDialogAreTestedAndTheSavedOnesAreWhatGetAIKeyReturns()
    {
        string good = PoolKey, wrong = WrongKey();
        List<ApiKeyEntry> entries = null;
        Exception failure = null;
        // async void lets the watcher callback return while this keeps driving the form;
        // exceptions are stored in failure because a throw from an async void method never reaches
        // the awaiting test.
        async void Drive(FormQuanLyApiKey form)
        {
            try
            {
                // Three candidates split by a newline and a comma; the assertions below expect
                // only the first two to be listed, so "AIzaTooShort" is dropped.
                Field<TextBox>(form, "txtInputKeys").Text = good + "\n" + wrong + ", AIzaTooShort";
                var add = Field<Button>(form, "btnAddAndCheck");
                add.PerformClick();
                // Add stays disabled while its checks run, so waiting for it to be enabled again,
                // up to about 60 s, means the statuses are final.
                for (int i = 0; i < 600 && !add.Enabled; i++) await Task.Delay(100);
                // ToList copies the entries as they stand before Save is pressed.
                entries = Field<List<ApiKeyEntry>>(form, "_keyEntries").ToList();
                // No Close follows on the success path, so the ribbon click returns only if saving
                // ends the dialog.
                Field<Button>(form, "btnSave").PerformClick();
            }
            catch (Exception ex) { failure = ex; form.Close(); }
        }

        await WithValues(async () =>
        {
            var button = Ribbon("btnCauHinhAI");
            using (var w = new DialogWatcher(f => { if (f is FormQuanLyApiKey k) Drive(k); return null; }))
            {
                // The click waits for the dialog, so failure and the shown messages are settled
                // when checked.
                UiThread.Run(button.PerformClick);
                Assert.Null(failure);
                Assert.Contains(w.Messages, m => m.Contains("Đã lưu cấu hình API Key thành công!"));
            }
            // Entries keep input order; the good key is ready and enabled while the wrong one is
            // flagged and disabled.
            Assert.Equal(new[] { good, wrong }, entries.Select(e => e.Key));
            Assert.StartsWith("[Sẵn sàng]", entries[0].Status);
            Assert.True(entries[0].IsEnabled);
            Assert.Equal("[Lỗi: Sai mã Key]", entries[1].Status);
            Assert.False(entries[1].IsEnabled);
            // GetAIKey is expected to return only the enabled key, not both saved keys.
            Assert.Equal(good, Ribbon1.GetAIKey());
        });
    }

    [Fact]
    public async Task AKeyAddedWhileAllAreRecheckedLeavesTheCheckToFinish()
    {
        // Three pool keys: the first two are pre-saved through AI_ApiKey, the third is typed in
        // during the recheck.
        string[] keys = File.ReadLines(Path.Combine(ServicesDir, "keys.txt")).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).Take(3).ToArray();
        List<ApiKeyEntry> entries = null;
        bool checkAllDone = false;
        Exception failure = null;
        async void Drive(FormQuanLyApiKey form)
        {
            try
            {
                var checkAll = Field<Button>(form, "btnCheckAll");
                var add = Field<Button>(form, "btnAddAndCheck");
                // Check All is started first and Add is pressed while it may still run; this
                // overlap is what the test covers.
                checkAll.PerformClick();
                Field<TextBox>(form, "txtInputKeys").Text = keys[2];
                add.PerformClick();
                // Waits up to about 30 s for both buttons to be enabled, which marks both jobs as
                // finished.
                for (int i = 0; i < 300 && !(checkAll.Enabled && add.Enabled); i++) await Task.Delay(100);
                // Stored rather than asserted because an assertion inside async void would not
                // fail the test.
                checkAllDone = checkAll.Enabled;
                entries = Field<List<ApiKeyEntry>>(form, "_keyEntries").ToList();
            }
            catch (Exception ex) { failure = ex; }
            // Close runs on both paths, so the ribbon click always returns.
            form.Close();
        }

        await WithValues(async () =>
        {
            var button = Ribbon("btnCauHinhAI");
            using (new DialogWatcher(f => { if (f is FormQuanLyApiKey k) Drive(k); return null; }))
                UiThread.Run(button.PerformClick);
            Assert.Null(failure);
            Assert.True(checkAllDone);
            Assert.Equal(keys, entries.Select(e => e.Key));
            Assert.All(entries, e => Assert.StartsWith("[Sẵn sàng]", e.Status));
        }, ("AI_ApiKey", keys[0] + "," + keys[1]));
    }

    [Fact]
    public async Task UpdateCheckReportsANewerVersionAndTheLatest()
    {
        Services.Ensure();
        // served[0] must appear right after "phiên bản mới" in the first message, and served[1]
        // anywhere in it.
        string[] served = File.ReadLines(Path.Combine(ServicesDir, "latest-version.txt")).Where(l => !l.StartsWith("#")).ToArray();
        var button = Ribbon("btnCapNhat");
        using (var w = new DialogWatcher())
        {
            // Clicked off the UI thread with no wait, so Until polls until the first message
            // appears.
            button.PerformClick();
            await Until(() => w.Messages.Count > 0);
            Assert.Contains("phiên bản mới " + served[0], w.Messages[0]);
            Assert.Contains(served[1], w.Messages[0]);
        }

        string own = Path.Combine(Repo.TempDir(), "latest-version.txt");
        // The add-in's own assembly version is served, so nothing newer is found.
        File.WriteAllText(own, typeof(AutoUpdateManager).Assembly.GetName().Version + "\n");
        string url = Environment.GetEnvironmentVariable("WORDADDIN2_UPDATE_URL");
        // A file URI makes the check read the temporary file instead of the service.
        Environment.SetEnvironmentVariable("WORDADDIN2_UPDATE_URL", new Uri(own).AbsoluteUri);
        try
        {
            using (var w = new DialogWatcher())
            {
                await AutoUpdateManager.CheckForUpdateAsync(true);
                Assert.Contains(w.Messages, m => m.Contains("Bạn đang dùng phiên bản mới nhất"));
            }
        }
        finally { Environment.SetEnvironmentVariable("WORDADDIN2_UPDATE_URL", url); }
    }

    [Fact]
    public async Task AnUnreachableUpdateServerIsReportedNotThrown()
    {
        Services.Ensure();
        string url = Environment.GetEnvironmentVariable("WORDADDIN2_UPDATE_URL");
        // Nothing is expected to answer on port 1, so the request fails and the awaited call must
        // show a message instead of throwing.
        Environment.SetEnvironmentVariable("WORDADDIN2_UPDATE_URL", "http://127.0.0.1:1/update");
        try
        {
            using (var w = new DialogWatcher())
            {
                await AutoUpdateManager.CheckForUpdateAsync(true);
                Assert.Contains(w.Messages, m => m.Contains("Không kiểm tra được bản cập nhật"));
            }
        }
        finally { Environment.SetEnvironmentVariable("WORDADDIN2_UPDATE_URL", url); }
    }

    [Fact]
    public Task APoolKeyAnswersAnUnlicensedUserWithoutKeys() => WithValues(async () =>
    {
        // With every Touched value deleted there is no personal key, and the reply is expected to
        // equal the question.
        Assert.Equal("Xin chào", await GeminiKeyManager.CallGeminiRawAsync(Ask("Xin chào")));
    });

    [Fact]
    public Task ADeadPersonalKeyIsSkipped() => WithValues(async () =>
    {
        var log = new List<string>();
        // The callback locks log in case it is called from more than one thread.
        Assert.Equal("Câu hỏi", await GeminiKeyManager.CallGeminiRawAsync(Ask("Câu hỏi"), m => { lock (log) log.Add(m); }));
        Assert.Contains(log, m => m.Contains("API Key cá nhân không hợp lệ"));
    }, ("AI_ApiKey", WrongKey()));

    [Fact]
    public Task ConcurrentBatchCallsShareTheOnlyPersonalKeyWithoutSharedAllowance() => WithValues(async () =>
    {
        // The first call leaves the key's next slot 5s ahead, so the first batch call holds the key while it waits.
        Assert.Equal("Xin chào", await GeminiKeyManager.CallGeminiRawAsync(Ask("Xin chào")));
        // A shared count of 10 for today is the day limit, as the last test shows, so both batch
        // calls can succeed only by sharing the single personal key.
        var first = GeminiKeyManager.CallGeminiParallelBatchAsync(Ask("Câu 1"));
        var second = GeminiKeyManager.CallGeminiParallelBatchAsync(Ask("Câu 2"));
        Assert.Equal(new[] { "Câu 1", "Câu 2" }, await Task.WhenAll(first, second));
    }, ("AI_ApiKey", PoolKey), ("SharedKeyDate", DateTime.Now.ToString("yyyyMMdd")), ("SharedKeyCount", 10));

    [Fact]
    public Task ABadRequestEndsTheCallWithItsMessage() => WithValues(async () =>
    {
        // A body without contents; the HTTP 400 status and the service's text must surface in the
        // exception.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => GeminiKeyManager.CallGeminiRawAsync(new { generationConfig = new { maxOutputTokens = 2 } }));
        Assert.Contains("HTTP 400", ex.Message);
        Assert.Contains("contents is not specified", ex.Message);
    });

    [Fact]
    public Task TheSharedKeyDayLimitStopsAnUnlicensedUserWithNoKey() => WithValues(async () =>
    {
        // No personal key and the shared count already at 10 for today, so the call must throw
        // naming the limit.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => GeminiKeyManager.CallGeminiRawAsync(Ask("Xin chào")));
        Assert.Contains("quá giới hạn 10 lượt Key chung", ex.Message);
    }, ("SharedKeyDate", DateTime.Now.ToString("yyyyMMdd")), ("SharedKeyCount", 10));
}
