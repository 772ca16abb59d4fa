/*
 * Tests that drive ExampleMod the way the example host does: each action goes through
 * Program.Frame while the console is redirected, so answers to Yes/No questions come from a
 * prepared input string and everything shown is captured as text. Each test gets new temporary
 * desktop and data folders. The report ID and password are read back from the captured output, and
 * the zip written to the desktop is then opened with that password. PlayMaker's global bools show
 * whether the description window is holding the player.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using BugReporter;
using Example;
using HutongGames.PlayMaker;
using Ionic.Zip;
using MSCLoader;
using Xunit;

// The tests share the console, the environment and PlayMaker's globals, so they run one at a time in this class.
public class BugReporterTests : IDisposable
{
    /// <summary>
    /// The desktop folder has a random name, so it starts empty; DesktopZip can then expect exactly
    /// one zip in it.
    /// </summary>
    readonly string desktop = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    /// <summary>
    /// The data layout is config.txt, logs/a.log and logs/sub/b.txt; the entry names the tests
    /// expect in the zips come from it.
    /// </summary>
    public BugReporterTests()
    {
        Directory.CreateDirectory(desktop);
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
        // With the host cleared, only a test that sets this variable reaches a server.
        Environment.SetEnvironmentVariable("BUGREPORTER_HOST", null);
        Directory.CreateDirectory(Path.Combine(data, "logs", "sub"));
        File.WriteAllText(Path.Combine(data, "config.txt"), "cfg=1");
        File.WriteAllText(Path.Combine(data, "logs", "a.log"), "log line");
        File.WriteAllText(Path.Combine(data, "logs", "sub", "b.txt"), "b");
    }

    public void Dispose()
    {
        Directory.Delete(desktop, true);
        Directory.Delete(data, true);
    }

    // The mod as the example loads it, with a Report for each path.
    ExampleMod LoadMod(params string[] args)
    {
        // Arguments starting with "--" pass through as flags; the others become paths under data.
        // For example, "logs" becomes data/logs, which ExampleMod turns into a folder Report named
        // "logs". ModSettings must run before OnLoad, or OnLoad throws (see
        // BugReporterWithoutSettingsThrows).
        var mod = new ExampleMod(args.Select(a => a.StartsWith("--") ? a : Path.Combine(data, a)).ToArray());
        mod.ModSettings();
        mod.OnLoad();
        return mod;
    }

    // Runs the player's actions, one a frame, with the answers to Yes/No messages; returns what was shown.
    static string Play(Mod mod, string answers, params string[] actions)
    {
        var shown = new StringWriter();
        Console.SetOut(shown);
        // Each Yes/No message reads one line from this input. With an empty answer string ReadLine
        // returns null, so the answer counts as "no".
        Console.SetIn(new StringReader(answers));
        foreach (string action in actions) { Program.Frame(mod, action); }
        return shown.ToString();
    }

    /// <summary>
    /// Takes the first non-space run after the label, e.g. "Password: ab12" gives "ab12"; it
    /// returns an empty string if the label was never shown.
    /// </summary>
    static string Shown(string output, string label) => Regex.Match(output, label + ": (\\S+)").Groups[1].Value;

    // Each file entry of the zip with its text, read with the password.
    static Dictionary<string, string> Entries(Stream zipStream, string password)
    {
        using (ZipFile zip = ZipFile.Read(zipStream))
        {
            // Folder entries are skipped, so the keys are only file paths, with '/' as separator.
            return zip.Entries.Where(e => !e.IsDirectory).ToDictionary(e => e.FileName, e =>
            {
                var text = new MemoryStream();
                e.ExtractWithPassword(text, password);
                return System.Text.Encoding.UTF8.GetString(text.ToArray());
            });
        }
    }

    /// <summary>
    /// Single throws unless exactly one zip was written.
    /// </summary>
    string DesktopZip() => Directory.GetFiles(desktop, "*.zip").Single();

    /// <summary>
    /// An unknown name is created as false.
    /// </summary>
    static bool Bool(string name) => FsmVariables.GlobalVariables.FindFsmBool(name).Value;

    [Fact]
    public void SetupModSettingsAddsTheSettingsAndGenerateWarnsBeforeTheGameIsEntered()
    {
        var mod = new ExampleMod(new string[0]);
        mod.ModSettings();

        Assert.Equal(new[] { "ReportRequestWebsite", "BugReportUploadAgree", "BugReportGenerate" },
            Settings.Get(mod).Where(s => s.ID != null).Select(s => s.ID));
        // The seven settings are the three with IDs plus four text or header lines.
        Assert.Equal(7, Settings.Get(mod).Count);
        // Generate before OnLoad only warns and writes nothing.
        Assert.Contains("Please first enter the game", Play(mod, "", "BugReportGenerate"));
        Assert.Empty(Directory.GetFiles(desktop));
    }

    [Fact]
    public void BugReporterWithoutSettingsThrows()
    {
        var mod = new ExampleMod(new string[0]);
        var error = Assert.Throws<Exception>(() => mod.OnLoad());
        Assert.StartsWith("BugReporter buttons not setup", error.Message);
    }

    [Fact]
    public void GenerateWritesAnEncryptedZipAndYesWithoutAgreeingDoesNotUpload()
    {
        var mod = LoadMod("--no-description", "config.txt", "logs");

        string output = Play(mod, "y\n", "BugReportGenerate");

        string zip = DesktopZip();
        // The name is built from the shown report ID, the mod's Version "1.0" and two
        // dash-separated number groups.
        Assert.Matches("^\\[" + Shown(output, "ID of report") + "\\]_1.0_[0-9-]+_[0-9-]+\\.zip$", Path.GetFileName(zip));
        using (var file = File.OpenRead(zip))
        {
            var entries = Entries(file, Shown(output, "Password"));
            // A file report's file goes under its name ("config/"); a folder report keeps paths
            // relative to the folder.
            Assert.Equal(new[] { "config/config.txt", "logs/a.log", "logs/sub/b.txt" }, entries.Keys.OrderBy(k => k));
            Assert.Equal("log line", entries["logs/a.log"]);
            // The first read consumed the stream, so it is rewound before trying the wrong
            // password.
            file.Position = 0;
            Assert.Throws<BadPasswordException>(() => Entries(file, "wrong"));
        }
        // Answering y without ticking BugReportUploadAgree only shows this notice.
        Assert.Contains("You can only upload to the server after you have", output);
    }

    [Fact]
    public void SeveralFoldersOfOneReportAreNumbered()
    {
        var mod = LoadMod("--no-description");
        mod.reports.Add(new Report(new[] { Path.Combine(data, "config.txt") }));
        // Two folders in one report are numbered by their order in files: Logs0 for logs and Logs1
        // for logs/sub.
        mod.reports.Add(new Report("Logs") { files = new[] { Path.Combine(data, "logs"), Path.Combine(data, "logs", "sub") }, directory = true });

        string output = Play(mod, "n\n", "BugReportGenerate");

        using (var file = File.OpenRead(DesktopZip()))
        {
            var entries = Entries(file, Shown(output, "Password")).Keys.OrderBy(k => k).ToList();
            Assert.Equal(new[] { "Logs0/a.log", "Logs0/sub/b.txt", "Logs1/b.txt" }, entries.Take(3));
            Assert.EndsWith("/config.txt", entries.Last());
        }
    }

    [Fact]
    public void GenerateWithDescriptionStopsThePlayerAndWritesTheDescriptionBesideTheReport()
    {
        var mod = LoadMod("config.txt");
        // Frame appends "\n" to typed text, so 74 characters become 75, the minimum; the 73 used
        // below give 74 and are refused.
        string description = new string('x', 74);

        // Opening the description window sets both PlayerStop and PlayerInMenu.
        Play(mod, "", "BugReportGenerate");
        Assert.True(Bool("PlayerStop") && Bool("PlayerInMenu"));

        string output = Play(mod, "n\n", description, "Generate");
        Assert.False(Bool("PlayerStop") || Bool("PlayerInMenu"));

        string zip = DesktopZip();
        string password = Shown(output, "Password");
        Assert.Equal(password.ToLower(), password);
        // With a description the name changes to ID, mod ID and version. The outer zip is read
        // without a password; only the inner report.zip is encrypted, and its entries sit under
        // "Report/".
        Assert.Equal("[" + Shown(output, "ID of report") + "]_ExampleMod_v1.0.zip", Path.GetFileName(zip));
        using (ZipFile outer = ZipFile.Read(zip))
        {
            var report = new MemoryStream();
            outer["report.zip"].Extract(report);
            report.Position = 0;
            Assert.Equal("cfg=1", Entries(report, password)["Report/config/config.txt"]);
            var text = new MemoryStream();
            outer["description.txt"].Extract(text);
            Assert.Equal(description + "\n", System.Text.Encoding.UTF8.GetString(text.ToArray()));
        }
    }

    [Fact]
    public void ShortDescriptionIsRefusedAndCancelFreesThePlayer()
    {
        var mod = LoadMod("config.txt");

        string output = Play(mod, "", "BugReportGenerate", new string('x', 73), "Generate");
        Assert.Contains("Please enter atleast 75 characters", output);
        Assert.True(Bool("PlayerStop") && Bool("PlayerInMenu"));

        // Cancel closes the window. "Generate" is not a setting ID, so after that the click has no
        // window to land on and no zip is written.
        Play(mod, "", "Cancel", new string('x', 80), "Generate");
        Assert.False(Bool("PlayerStop") || Bool("PlayerInMenu"));
        Assert.Empty(Directory.GetFiles(desktop));
    }

    [Fact]
    public void YesWithoutTheServerAddressShowsUnreachable()
    {
        var mod = LoadMod("--no-description", "config.txt");
        // Typing the agree ID ticks the checkbox; with no host set, the upload reports the server
        // as unreachable.
        Assert.Contains("Server unreachable", Play(mod, "y\n", "BugReportUploadAgree", "BugReportGenerate"));
    }

    [Fact]
    public void YesUploadsTheReportToTheServer()
    {
        // PHP's built-in server on port 80 serves report_upload.php from the stubs folder, four
        // levels above the test binary.
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        using (Process server = Process.Start(new ProcessStartInfo("php", "-S 127.0.0.1:80 report_upload.php") { WorkingDirectory = stubs, UseShellExecute = false, RedirectStandardError = true }))
        {
            try
            {
                // Polls for up to 50 × 100 ms = 5 s until the port accepts connections.
                for (int i = 0; i < 50 && !Listening(); i++) { Thread.Sleep(100); }
                Environment.SetEnvironmentVariable("BUGREPORTER_HOST", "127.0.0.1");
                var mod = LoadMod("--no-description", "config.txt");

                string output = Play(mod, "y\n", "BugReportUploadAgree", "BugReportGenerate");

                string id = Shown(output, "ID of report");
                Assert.Contains("Report " + id + " has been uploaded", output);
                // The server stores the upload as ExampleMod_<ID>.zip, and it must match the
                // desktop zip byte for byte.
                string uploaded = Path.Combine(stubs, "uploads", "ExampleMod_" + id + ".zip");
                Assert.Equal(File.ReadAllBytes(DesktopZip()), File.ReadAllBytes(uploaded));
                File.Delete(uploaded);
            }
            finally { server.Kill(); }
        }
    }

    static bool Listening()
    {
        // A connection that succeeds means the server is up; a SocketException means it is not
        // yet.
        try { using (new TcpClient("127.0.0.1", 80)) { return true; } }
        catch (SocketException) { return false; }
    }
}
