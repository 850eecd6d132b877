using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// The helper's options, shown as an overlay owned by the native launcher's window. The choice is
/// kept in TEAM_SOLMEBEX_Helper/options.json, which the game's helper module reads.
/// </summary>
public sealed class LauncherOptions : IDisposable {
    readonly IntPtr window; readonly string file; readonly Form overlay; readonly CheckBox skin;
    public LauncherOptions(IntPtr window, string root) {
        this.window = window; file = Path.Combine(root, "TEAM_SOLMEBEX_Helper", "options.json");
        // A missing file reads as false.
        object saved = false;
        if (File.Exists(file)) new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file)).TryGetValue("Skin", out saved);
        skin = new CheckBox { Text = "스킨 사용", Checked = Equals(saved, true), Enabled = false, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(255,224,167), Font = new Font("Malgun Gothic", 10f, FontStyle.Bold) };
        overlay = Overlay(window, skin);
    }
    /// <summary>
    /// A borderless form in the Solmebex colours holding one control, owned by the window.
    /// </summary>
    internal static Form Overlay(IntPtr window, Control content) {
        Form f = new Form { FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, AutoScaleMode = AutoScaleMode.None, BackColor = Color.FromArgb(9,25,43), ForeColor = Color.White };
        f.Controls.Add(content); f.Show(new SecretHelper.WindowOwner(window));
        return f;
    }
    /// <summary>
    /// Places the form over the window on the 577x483 reference grid. If the window's rectangle
    /// can't be read, the form stays where it is.
    /// </summary>
    internal static void Place(Form f, IntPtr window, int left, int top, int right, int bottom) {
        MapLauncher.RECT r; if (!MapLauncher.GetWindowRect(window, out r)) return;
        int w = r.R - r.L, h = r.B - r.T;
        f.Bounds = Rectangle.FromLTRB(r.L + left * w / 577, r.T + top * h / 483, r.L + right * w / 577, r.T + bottom * h / 483);
    }
    public void Tick() { Place(overlay, window, 10, 440, 150, 470); }
    public void Unlock() { skin.Enabled = true; }
    public void Flush() { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, new JavaScriptSerializer().Serialize(new { Skin = skin.Checked })); }
    public void Dispose() { overlay.Dispose(); }
}

/// <summary>
/// The start button shown once the helper is on, an overlay owned by the native launcher's window.
/// A click starts the game folder's SuperTank.exe.
/// </summary>
public sealed class SplitStartButton : IDisposable {
    readonly IntPtr window; readonly Form overlay;
    public SplitStartButton(IntPtr window, string root) {
        this.window = window;
        SolmebexButton start = new SolmebexButton(true) { Text = "게임 시작", Dock = DockStyle.Fill };
        start.Click += delegate {
            try { using (Process.Start(new ProcessStartInfo(Path.Combine(root, "SuperTank.exe")) { WorkingDirectory = root, UseShellExecute = true })) { } }
            catch (Exception ex) { MessageBox.Show(overlay, ex.Message, "TEAM_SOLMEBEX", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        overlay = LauncherOptions.Overlay(window, start);
    }
    public void Tick() { LauncherOptions.Place(overlay, window, 417, 425, 567, 470); }
    public void Dispose() { overlay.Dispose(); }
}

/// <summary>
/// The gate between the game's helper module and the server, through files in
/// TEAM_SOLMEBEX_Helper/gate: the game writes &lt;pid&gt;.request holding its logged-in nickname, and
/// the gate answers with &lt;pid&gt;.granted holding the seconds, or an empty &lt;pid&gt;.denied.
/// </summary>
static class NativeGateService {
    static readonly Dictionary<string, Thread> gates = new Dictionary<string, Thread>(StringComparer.OrdinalIgnoreCase);
    static string Folder(string root) { return Path.Combine(Path.GetFullPath(root), "TEAM_SOLMEBEX_Helper", "gate"); }
    /// <summary>
    /// Starts one thread for the root that looks for requests every 100 ms. A second call for the
    /// same root starts no second thread.
    /// </summary>
    internal static void Authorize(string root) {
        string d = Folder(root); Directory.CreateDirectory(d);
        lock (gates) {
            if (gates.ContainsKey(d)) return;
            Thread t = new Thread(() => {
                // Runs until OwnerExited takes this thread out of the table.
                Thread own;
                while (true) { lock (gates) if (!gates.TryGetValue(d, out own) || own != Thread.CurrentThread) return; try { Serve(d); } catch { } Thread.Sleep(100); }
            }) { IsBackground = true };
            gates[d] = t; t.Start();
        }
    }
    static void Serve(string d) {
        foreach (string request in Directory.GetFiles(d, "*.request")) {
            uint pid, seconds; if (!uint.TryParse(Path.GetFileNameWithoutExtension(request), out pid)) continue;
            string nickname = File.ReadAllText(request, Encoding.UTF8); File.Delete(request);
            if (RemoteAuthorization.Nickname(nickname, pid, out seconds)) File.WriteAllText(Path.Combine(d, pid + ".granted"), seconds.ToString());
            else File.WriteAllText(Path.Combine(d, pid + ".denied"), "");
        }
    }
    /// <summary>
    /// Stops the root's thread and deletes the gate folder. Does nothing where nothing was
    /// authorized.
    /// </summary>
    internal static void OwnerExited(string root) {
        string d = Folder(root); Thread t;
        lock (gates) { if (!gates.TryGetValue(d, out t)) return; gates.Remove(d); }
        t.Join();
        if (Directory.Exists(d)) Directory.Delete(d, true);
    }
}
