/*
 * xUnit tests drive the launcher, both as the built Launcher.exe and SuperTank.exe run in fresh
 * temporary game folders and by calling its types directly. Stand builds those folders and owns
 * one shared server.py process, bound to the loopback port in TEAM_SOLMEBEX_ORIGIN. Each test that
 * needs the server calls Stand.Serve first, which replaces any earlier server so that test sees
 * only its own settings. Processes are found by name or command line, and RemoteAuthorization
 * keeps static session state, so the tests depend on running one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// A running SuperTank.exe changes what Load, the map loop and Check do, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Game folders made from the build and the stand-ins, and the server stand-in on the loopback
/// port that TEAM_SOLMEBEX_ORIGIN names (run.sh sets it).
/// </summary>
static class Stand {
    /// <summary>
    /// Bin is the test build output, from which the launcher binaries are copied; Origin is null
    /// when the variable is unset, which Serve rejects.
    /// </summary>
    internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory, Origin = Environment.GetEnvironmentVariable("TEAM_SOLMEBEX_ORIGIN");
    /// <summary>
    /// Password and Registered are passed to server.py on every start, so they are the only
    /// password and nickname it accepts.
    /// </summary>
    internal const string Password = "solmebex-test", Registered = "솔메벡스";
    /// <summary>
    /// The single running server.py process, shared by all tests; null until the first Serve.
    /// </summary>
    static Process server;
    /// <summary>
    /// Kills the server when the test domain unloads or the process exits, so no python process
    /// outlives the run.
    /// </summary>
    static Stand() { EventHandler stop = (s, e) => { if (server != null && !server.HasExited) server.Kill(); }; AppDomain.CurrentDomain.DomainUnload += stop; AppDomain.CurrentDomain.ProcessExit += stop; }
    internal static void Serve(params string[] settings) {
        if (Origin == null || !new Uri(Origin).IsLoopback) throw new InvalidOperationException("TEAM_SOLMEBEX_ORIGIN must name the loopback stand-in");
        // The previous server is killed and awaited so its port is free before the new one binds
        // it.
        if (server != null) { server.Kill(); server.WaitForExit(); }
        int port = new Uri(Origin).Port;
        // Extra settings such as "--release dir --version v" are appended after the fixed port,
        // password and nickname flags.
        server = Process.Start(new ProcessStartInfo("python3", string.Join(" ", new[] { Path.Combine(Bin, "../../../../stubs/server.py"), "--port", port.ToString(), "--password", Password, "--nickname", Registered }.Concat(settings))) { UseShellExecute = false });
        // Polls until the port accepts a connection: attempts i = 0..100 each sleep 100 ms after a
        // failure, and the 102nd failure is rethrown, about 10 seconds in all.
        for (int i = 0; ; i++) { try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { if (i > 100) throw; Thread.Sleep(100); } }
    }
    internal static Process Start(string file, params string[] args) {
        // Each argument is wrapped in double quotes so paths with spaces stay one argument; stderr
        // is decoded as UTF-8 so the Korean messages compare correctly.
        var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8 };
        return Process.Start(info);
    }
    /// <summary>
    /// A unique folder per call, so tests never share files.
    /// </summary>
    internal static string Temp() { string d = Path.Combine(Path.GetTempPath(), "solmebex-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    /// <summary>
    /// A game folder with Launcher.exe, the stand-ins, a blank Valley map and blank installed maps.
    /// </summary>
    internal static string Game() {
        string root = Temp();
        Directory.CreateDirectory(Path.Combine(root, "lang", "zh_CN")); Directory.CreateDirectory(Path.Combine(root, "TEAM_SOLMEBEX_Maps", "Valley"));
        // These five files must exist in the build output or File.Copy throws.
        foreach (string f in new[] { "Launcher.exe", "libuser32.so", "libgdi32.so", "TEAMLauncher.exe", "SuperTank.exe" }) File.Copy(Path.Combine(Bin, f), Path.Combine(root, f));
        // Every map and stage file is created empty, so the Valley map fails the content check
        // until a test writes real content.
        foreach (string f in new[] { "TEAM_SOLMEBEX_Maps/Valley/00.i16", "stageN_16b.i16", "stageN_16f.i16", "lang/zh_CN/stageN_16b.i16", "lang/zh_CN/stageN_16f.i16" }) File.WriteAllBytes(Path.Combine(root, f), new byte[0]);
        return root;
    }
    /// <summary>
    /// A release folder: the game folder's Launcher.exe and SuperTank.exe, and a Valley map.
    /// </summary>
    internal static string Release(string root, string valley) {
        string release = Temp(); Directory.CreateDirectory(Path.Combine(release, "TEAM_SOLMEBEX_Maps", "Valley"));
        // Copies from the given game folder, so the release carries the same binaries as the
        // install.
        foreach (string f in new[] { "Launcher.exe", "SuperTank.exe" }) File.Copy(Path.Combine(root, f), Path.Combine(release, f));
        // The Valley map gets the given text, which tests compare after installing or checking.
        File.WriteAllText(Path.Combine(release, "TEAM_SOLMEBEX_Maps", "Valley", "00.i16"), valley);
        return release;
    }
    /// <summary>
    /// Searches only the direct children of open forms; Single throws unless exactly one control of
    /// type T is showing, so an earlier overlay must be disposed first.
    /// </summary>
    internal static T Overlay<T>() { return Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<T>()).Single(); }
    /// <summary>
    /// Polls up to 300 times at 100 ms, about 30 seconds, then evaluates done once more so a
    /// condition met at the last moment still counts.
    /// </summary>
    internal static bool Until(Func<bool> done) { for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(100); return done(); }
}

public class LauncherTests {
    /// <summary>
    /// Runs the launcher in check-only mode and reads stderr to the end before waiting, so a full
    /// pipe cannot stall the child.
    /// </summary>
    static void Verify(string root, int code, string error) {
        using (Process p = Stand.Start("mono", Path.Combine(Stand.Bin, "Launcher.exe"), "--verify-only", root)) {
            string e = p.StandardError.ReadToEnd(); p.WaitForExit();
            Assert.Equal(code, p.ExitCode); Assert.Contains(error, e);
        }
    }
    [Fact]
    public void VerifyOnlyChecksTheValleyMapAndLeavesARunningGamesMaps() {
        string root = Stand.Game(), zh = Path.Combine(root, "lang", "zh_CN", "stageN_16f.i16");
        // The blank Valley map fails the check with exit code 1.
        Verify(root, 1, "밸리 배경 파일 검증 실패");
        File.Delete(Path.Combine(root, "TEAM_SOLMEBEX_Maps", "Valley", "00.i16"));
        // With the map deleted, the error names the missing file.
        Verify(root, 1, "00.i16");
        using (Process game = Stand.Start(Path.Combine(root, "SuperTank.exe"))) try {
            // While the game runs the installed map is reused, so matching maps pass and a
            // differing one is left as it is.
            Verify(root, 0, "");
            File.WriteAllText(zh, "old");
            Verify(root, 1, "게임을 종료한 뒤 런처를 다시 실행해 주세요.");
            // The differing map is still "old", so the check did not overwrite it.
            Assert.Equal("old", File.ReadAllText(zh));
        } finally { game.Kill(); }
    }
    [Fact]
    public void StartRunsTheNativeLauncherUntilItIsClosed() {
        // server.py is needed because the launcher contacts it at startup.
        Stand.Serve(); string root = Stand.Game(), native = Path.Combine(root, "TEAMLauncher.exe");
        using (Process game = Stand.Start(Path.Combine(root, "SuperTank.exe")))
        using (Process launcher = Stand.Start("mono", Path.Combine(root, "Launcher.exe"))) try {
            // pgrep -f matches the full command line, so this waits until TEAMLauncher.exe from
            // this folder is running.
            Assert.True(Stand.Until(() => { using (Process pgrep = Stand.Start("pgrep", "-f", native)) { pgrep.WaitForExit(); return pgrep.ExitCode == 0; } }));
            // Past the 10 seconds Main waits for the window, into SecretHelper.Watch.
            Thread.Sleep(11000);
            Assert.False(launcher.HasExited);
            Stand.Start("pkill", "-f", native).WaitForExit();
            // Once the native launcher is killed, Launcher.exe must exit with 0 within 10 seconds.
            Assert.True(launcher.WaitForExit(10000)); Assert.Equal(0, launcher.ExitCode);
        } finally { game.Kill(); }
    }
    [Fact]
    public void UpdateInstallsTheReleaseThroughTheScript() {
        string root = Stand.Game(), marker = Path.Combine(root, "TEAM_SOLMEBEX_Helper", "server-release.txt");
        // The release advertised as version 2.0-r130 carries "valley" as its Valley map.
        Stand.Serve("--release", Stand.Release(root, "valley"), "--version", "2.0-r130");
        // The launcher itself must finish within 60 seconds with exit code 0.
        using (Process launcher = Stand.Start("mono", Path.Combine(root, "Launcher.exe"))) { Assert.True(launcher.WaitForExit(60000)); Assert.Equal(0, launcher.ExitCode); }
        // The marker is polled because it may appear only after the launcher process has exited.
        Assert.True(Stand.Until(() => File.Exists(marker)));
        // The marker content must parse as a GUID.
        Guid id; Assert.True(Guid.TryParse(File.ReadAllText(marker), out id));
        Assert.Equal("valley", File.ReadAllText(Path.Combine(root, "TEAM_SOLMEBEX_Maps", "Valley", "00.i16")));
    }
    [Fact]
    public void CheckIgnoresOldRevisionsAndOnlyRecordsAMatchingRelease() {
        // The local Valley map is set to match the release, so only the revision changes between
        // the two servers.
        string root = Stand.Game(), release = Stand.Release(root, "valley"), marker = Path.Combine(root, "TEAM_SOLMEBEX_Helper", "server-release.txt");
        File.WriteAllText(Path.Combine(root, "TEAM_SOLMEBEX_Maps", "Valley", "00.i16"), "valley");
        Stand.Serve("--release", release, "--version", "2.0-r127");
        // At r127 Check returns false and leaves no marker.
        Assert.False(ServerUpdates.Check(root, null)); Assert.False(File.Exists(marker));
        Stand.Serve("--release", release, "--version", "2.0-r128");
        // At r128 Check still returns false but records the release in the marker.
        Assert.False(ServerUpdates.Check(root, null)); Assert.True(File.Exists(marker));
    }
    /// <summary>
    /// Uppercase hex without dashes, as BitConverter gives after the dashes are removed.
    /// </summary>
    static string Sha(string body) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(body))).Replace("-", ""); }
    /// <summary>
    /// Size defaults to 1 because every test body is one character; passing 2 gives a size
    /// mismatch.
    /// </summary>
    static string Declare(string path, string body, int size = 1) { return "{\"Path\":\"" + path + "\",\"SHA256\":\"" + Sha(body) + "\",\"Size\":" + size + "}"; }
    /// <summary>
    /// Extracts a zip holding the manifest (unless null) and payload/name for each name, body pair.
    /// </summary>
    static string Refusal(string[] manifest, params string[] payload) {
        // Each call uses its own temporary folder, so the zips never collide.
        string dir = Stand.Temp(), zip = Path.Combine(dir, "release.zip");
        using (ZipArchive a = ZipFile.Open(zip, ZipArchiveMode.Create)) {
            // Every entry sits under TEAM-SOLMEBEX-AutoInstall/, next to manifest.json and the
            // payload folder.
            Action<string, string> add = (name, body) => { using (StreamWriter w = new StreamWriter(a.CreateEntry("TEAM-SOLMEBEX-AutoInstall/" + name).Open())) w.Write(body); };
            if (manifest != null) add("manifest.json", "{\"Files\":[" + string.Join(",", manifest) + "]}");
            // payload holds name, body pairs, so its length must be even or payload[i + 1] throws.
            for (int i = 0; i < payload.Length; i += 2) add("payload/" + payload[i], payload[i + 1]);
        }
        // Extract must throw IOException; the message is returned for the caller to compare.
        return Assert.Throws<IOException>(() => ServerUpdates.Extract(zip, Path.Combine(dir, "payload"))).Message;
    }
    [Fact]
    public void ExtractRefusesFaultyReleases() {
        string[] both = { Declare("Launcher.exe", "L"), Declare("SuperTank.exe", "S") };
        // Launcher.exe appears twice in the zip.
        Assert.Equal("Duplicate ZIP entry", Refusal(both, "Launcher.exe", "L", "Launcher.exe", "L", "SuperTank.exe", "S"));
        Assert.Equal("Missing install manifest", Refusal(null, "Launcher.exe", "L", "SuperTank.exe", "S"));
        // A declared path that climbs out with ../ is refused.
        Assert.Equal("Update file is not allowed", Refusal(new[] { Declare("../Launcher.exe", "L") }, "../Launcher.exe", "L"));
        Assert.Equal("Update file size mismatch", Refusal(new[] { Declare("Launcher.exe", "L", 2) }, "Launcher.exe", "L"));
        // The manifest hashes "X" while the payload holds "L".
        Assert.Equal("Update payload hash mismatch", Refusal(new[] { Declare("Launcher.exe", "X") }, "Launcher.exe", "L"));
        // Launcher.exe alone passes every file check but leaves SuperTank.exe undelivered.
        Assert.Equal("Incomplete application update", Refusal(new[] { Declare("Launcher.exe", "L") }, "Launcher.exe", "L"));
    }
    [Fact]
    public void SecretGateOpensOnTheSeventhQuickClickInside() {
        // Starts just below the wrap of Environment.TickCount.
        SecretGate gate = new SecretGate(); int now = int.MaxValue - 300;
        for (int i = 0; i < 6; i++) Assert.False(gate.Click(true, now += 100));
        Assert.True(gate.Click(true, now += 100));
        for (int i = 0; i < 6; i++) gate.Click(true, now += 100);
        // A click outside resets the count, so the next run again needs seven clicks.
        Assert.False(gate.Click(false, now += 100));
        for (int i = 0; i < 6; i++) Assert.False(gate.Click(true, now += 100));
        Assert.True(gate.Click(true, now += 100));
        for (int i = 0; i < 6; i++) gate.Click(true, now += 100);
        // An 801 ms gap is too slow, so this click starts a new run as its first click.
        Assert.False(gate.Click(true, now += 801));
        for (int i = 0; i < 5; i++) Assert.False(gate.Click(true, now += 800));
        // With 800 ms gaps this is the seventh click after the 801 one, so 800 ms still counts as
        // quick.
        Assert.True(gate.Click(true, now += 800));
    }
    [Fact]
    public void PasswordDialogClosesOnlyOnTheServersYes() {
        Stand.Serve();
        using (SolmebexPasswordDialog dialog = new SolmebexPasswordDialog(SecretHelper.PasswordMatches)) {
            dialog.Show();
            // Collects controls one level deep, since the input and run button may sit inside a
            // container.
            Control[] all = dialog.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>())).ToArray();
            TextBox input = all.OfType<TextBox>().Single(); SolmebexButton run = all.OfType<SolmebexButton>().Single(b => b.Text.StartsWith("도우미 실행"));
            input.Text = "wrong"; run.PerformClick();
            // A wrong password keeps the dialog open with no result and no session.
            Assert.Equal(DialogResult.None, dialog.DialogResult); Assert.False(RemoteAuthorization.Active);
            Assert.Contains(all.OfType<Label>(), l => l.Text == "비밀번호가 올바르지 않습니다.");
            input.Text = Stand.Password; run.PerformClick();
            // The correct password closes with OK and leaves RemoteAuthorization active.
            Assert.Equal(DialogResult.OK, dialog.DialogResult); Assert.True(RemoteAuthorization.Active);
        }
        using (SolmebexPasswordDialog dialog = new SolmebexPasswordDialog(SecretHelper.PasswordMatches)) {
            // The cancel button is searched among the dialog's direct children only.
            dialog.Show(); dialog.Controls.OfType<SolmebexButton>().Single(b => b.Text == "취소").PerformClick();
            Assert.Equal(DialogResult.Cancel, dialog.DialogResult);
        }
    }
    [Fact]
    public void NicknameNeedsASessionAndARegisteredName() {
        Stand.Serve(); uint seconds;
        Assert.False(RemoteAuthorization.Authenticate("wrong"));
        // Before any successful Authenticate, even the registered name is refused.
        Assert.False(RemoteAuthorization.Nickname(Stand.Registered, 42, out seconds));
        Assert.True(RemoteAuthorization.Authenticate(Stand.Password));
        // After authenticating, the registered name is accepted with seconds between 1 and 15.
        Assert.True(RemoteAuthorization.Nickname(Stand.Registered, 42, out seconds)); Assert.InRange(seconds, 1u, 15u);
        Assert.False(RemoteAuthorization.Nickname("모르는이름", 42, out seconds));
    }
    static string Ask(string root, string nickname) {
        var info = new ProcessStartInfo(Path.Combine(root, "SuperTank.exe")) { UseShellExecute = false, RedirectStandardOutput = true };
        info.EnvironmentVariables["TEAM_SOLMEBEX_NICKNAME"] = nickname;
        // The game's first stdout line is its answer; the game is killed whatever it printed.
        using (Process game = Process.Start(info)) try { return game.StandardOutput.ReadLine(); } finally { game.Kill(); }
    }
    [Fact]
    public void GateAnswersTheGameWithTheServersVerdict() {
        Stand.Serve(); string root = Stand.Game(), gate = Path.Combine(root, "TEAM_SOLMEBEX_Helper", "gate");
        // Without the helper password there is no session, so a request is denied.
        Assert.False(RemoteAuthorization.Authenticate(""));
        // Authorize makes the launcher answer requests written into the gate folder.
        NativeGateService.Authorize(root);
        File.WriteAllText(Path.Combine(gate, "4242.request"), Stand.Registered);
        // A request named by a process id is answered with a .denied file of the same id.
        Assert.True(Stand.Until(() => File.Exists(Path.Combine(gate, "4242.denied"))));
        // The request file is consumed once answered.
        Assert.False(File.Exists(Path.Combine(gate, "4242.request")));
        Assert.True(RemoteAuthorization.Authenticate(Stand.Password)); SecretHelper.Start(root);
        Assert.Equal("denied", Ask(root, "모르는이름"));
        string granted = Ask(root, Stand.Registered); Assert.StartsWith("granted ", granted);
        // "granted " is 8 characters, so Substring(8) is the seconds value, expected between 1 and
        // 15.
        Assert.InRange(int.Parse(granted.Substring(8)), 1, 15);
        NativeGateService.OwnerExited(root);
        // OwnerExited removes the whole gate folder.
        Assert.False(Directory.Exists(gate));
    }
    [Fact]
    public void OptionsUnlockAndKeepTheSkinChoice() {
        string root = Stand.Game();
        using (Form host = new Form()) {
            host.Show();
            using (LauncherOptions options = new LauncherOptions(host.Handle, root)) {
                // The skin checkbox starts unchecked and disabled until Unlock.
                CheckBox skin = Stand.Overlay<CheckBox>(); Assert.False(skin.Checked); Assert.False(skin.Enabled);
                // GetWindowRect fails here, so Tick leaves the overlay where it is.
                Form overlay = skin.FindForm(); var before = overlay.Bounds; options.Tick(); Assert.Equal(before, overlay.Bounds);
                options.Unlock(); Assert.True(skin.Enabled);
                // Flush writes the choice to options.json in the helper folder.
                skin.Checked = true; options.Flush();
            }
            // The file holds exactly one Skin flag.
            Assert.Equal("{\"Skin\":true}", File.ReadAllText(Path.Combine(root, "TEAM_SOLMEBEX_Helper", "options.json")));
            // A new options overlay reads the file back, so the checkbox starts checked.
            using (new LauncherOptions(host.Handle, root)) Assert.True(Stand.Overlay<CheckBox>().Checked);
        }
    }
    [Fact]
    public void StartButtonStartsTheGame() {
        string root = Stand.Game();
        using (Form host = new Form()) {
            host.Show();
            // The button is clicked while the overlay exists, then disposed before polling.
            using (new SplitStartButton(host.Handle, root)) Stand.Overlay<SolmebexButton>().PerformClick();
        }
        Process[] games = null;
        // games is captured by the lambda so the found process can be killed afterwards.
        Assert.True(Stand.Until(() => (games = Process.GetProcessesByName("SuperTank")).Length == 1));
        games[0].Kill();
    }
}
