/*
 * This code draws the launcher's owner-painted buttons, talks to a remote JSON API over HTTPS for
 * password and nickname authorization, and runs a server-driven update. RemoteAuthorization keeps
 * one bearer token and its expiry as shared static state under a lock, so Authenticate must
 * succeed before Nickname or any authorized Request can work. ServerUpdates.Check asks the server
 * for the latest release and downloads its zip through RemoteAuthorization.Download, which checks
 * the size and SHA-256. It then extracts the allow-listed payload into a fresh temp folder. If any
 * installed file differs, it hands a job file to an embedded PowerShell script and asks the native
 * launcher to close; otherwise it records the release id so later runs skip it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Owner-drawn button: the gold flag chooses a warm orange palette, otherwise a dark blue one, and
/// hover brightens only the top gradient color.
/// </summary>
public class SolmebexButton : Button {
    /// <summary>
    /// Set by mouse enter and leave, and each change calls Invalidate so the hover colors are
    /// repainted at once.
    /// </summary>
    bool hot;
    readonly bool primary;
    /// <summary>
    /// When true, OnPaint draws a white X in place of Text.
    /// </summary>
    public bool DrawClose { get; set; }
    public SolmebexButton(bool gold) {
        primary = gold;
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand;
        Font = new Font("Malgun Gothic", 11, FontStyle.Bold);
        // UserPaint with AllPaintingInWmPaint makes OnPaint draw the whole face, and double
        // buffering keeps hover repaints from flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnPaint(PaintEventArgs e) {
        // Width-1 and Height-1 keep the 1-pixel DrawRectangle border inside the client area; a
        // full-size rectangle would lose its right and bottom edges.
        Rectangle r = new Rectangle(0,0,Width-1,Height-1);
        // A 90-degree LinearGradientBrush runs top to bottom, so a is the top color and b the
        // fixed bottom color.
        Color a = primary ? (hot?Color.FromArgb(255,198,77):Color.FromArgb(251,166,34)) : Color.FromArgb(hot?37:23,hot?76:54,hot?98:75);
        Color b = primary ? Color.FromArgb(201,86,9) : Color.FromArgb(12,33,51);
        using (LinearGradientBrush brush = new LinearGradientBrush(r,a,b,90)) { e.Graphics.FillRectangle(brush,r); }
        using (Pen p = new Pen(primary?Color.FromArgb(255,221,145):Color.FromArgb(81,125,150))) e.Graphics.DrawRectangle(p,r);
        if (DrawClose) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // m is the half-length of each stroke; on a 31x31 button the center is 15,15 and both
            // lines span 11 to 19.
            float cx = (Width - 1) / 2f, cy = (Height - 1) / 2f, m = 4;
            using (Pen p = new Pen(Color.White, 1.2f)) { e.Graphics.DrawLine(p, cx - m, cy - m, cx + m, cy + m); e.Graphics.DrawLine(p, cx - m, cy + m, cx + m, cy - m); }
        } else TextRenderer.DrawText(e.Graphics,Text,Font,r,Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine);
        // The focus cue is inset 4 pixels so it stays clear of the border.
        if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics,new Rectangle(4,4,Width-8,Height-8));
    }
}

/// <summary>
/// Static client shared by every caller; token and expires are read and written only while holding
/// sync.
/// </summary>
static class RemoteAuthorization {
    internal const string ProductionOrigin = "https://nordetia.com";
    /// <summary>
    /// Read once when the type initializes; Request still rejects a non-HTTPS origin unless the
    /// host is loopback.
    /// </summary>
    static string origin = Environment.GetEnvironmentVariable("TEAM_SOLMEBEX_ORIGIN") ?? ProductionOrigin;
    static readonly object sync = new object();
    static string token; static DateTime expires;
    /// <summary>
    /// True only while a token is held and the current UTC time is before its expiry.
    /// </summary>
    internal static bool Active { get { lock (sync) return token != null && DateTime.UtcNow < expires; } }
    /// <summary>
    /// Only Authenticate writes this, clearing it on entry and setting it to the exception message
    /// on failure.
    /// </summary>
    internal static string LastError = "";
    internal static string Origin { get { return origin; } }
    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters; callers require the server to echo it,
    /// tying each reply to its own request.
    /// </summary>
    internal static string Nonce() { byte[] b=new byte[32]; using (RandomNumberGenerator r=RandomNumberGenerator.Create()) r.GetBytes(b); return BitConverter.ToString(b).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Returns null for a missing or non-string value, so the equality checks that follow fail
    /// instead of throwing.
    /// </summary>
    static string Str(Dictionary<string, object> d, string key) { object o; return d.TryGetValue(key, out o) && o is string ? (string)o : null; }
    /// <summary>
    /// A missing key yields 0; in Authenticate that becomes the Unix epoch, which fails the "expiry
    /// in the future" test.
    /// </summary>
    internal static long Number(Dictionary<string, object> d, string key) { object o; return d.TryGetValue(key, out o) ? Convert.ToInt64(o) : 0; }
    /// <summary>
    /// Sends GET when body is null, otherwise POST with a JSON body, and returns the reply as a
    /// dictionary; every failure surfaces as an exception.
    /// </summary>
    internal static Dictionary<string, object> Request(string path, object body, bool auth) {
        // The route must stay under /api/ and hold no "..", because it is appended directly to
        // origin.
        if (!path.StartsWith("/api/", StringComparison.Ordinal) || path.Contains("..")) throw new InvalidOperationException("Invalid server route");
        Uri u = new Uri(origin + path);
        // Plain HTTP is accepted only for loopback hosts.
        if (u.Scheme != Uri.UriSchemeHttps && !u.IsLoopback) throw new InvalidOperationException("HTTPS is required");
        // This setting is process-wide and applies to every later HTTPS connection, including the
        // one in Download.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(u);
        // Redirects are not followed, and the status check below rejects any response other than
        // 200.
        r.Method = body == null ? "GET" : "POST"; r.AllowAutoRedirect = false;
        r.Timeout = 5000; r.ReadWriteTimeout = 5000; r.UserAgent = "Mozilla/5.0 TEAM-SOLMEBEX-Launcher/2.0";
        r.Accept = "application/json"; r.Proxy = WebRequest.DefaultWebProxy;
        if (auth) {
            // The expiry check and the header assignment happen under one lock, so a token cleared
            // by a concurrent Authenticate is never sent.
            lock (sync) { if (token == null || DateTime.UtcNow >= expires) throw new InvalidOperationException("인증 시간이 만료됐습니다. 런처에서 다시 인증해 주세요."); r.Headers[HttpRequestHeader.Authorization] = "Bearer " + token; }
        }
        if (body != null) {
            // ContentLength comes from the UTF-8 byte count, not the string length, because
            // non-ASCII text takes several bytes per character.
            byte[] b = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body)); r.ContentType = "application/json"; r.ContentLength = b.Length;
            using (Stream s = r.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        try {
            using (HttpWebResponse h = (HttpWebResponse)r.GetResponse()) {
                if (h.StatusCode != HttpStatusCode.OK) throw new InvalidOperationException("인증 서버 응답을 확인하지 못했습니다.");
                return Parse(h);
            }
        } catch (WebException ex) {
            // The default message is replaced by the server's "error" field when the error body
            // parses; a parse failure keeps the default.
            string e = "인증 서버에 연결할 수 없습니다.";
            HttpWebResponse h = ex.Response as HttpWebResponse;
            if (h != null) using (h) { try { Dictionary<string, object> d = Parse(h); string m = Str(d, "error"); if (!string.IsNullOrEmpty(m)) e = m; } catch { } }
            throw new InvalidOperationException(e);
        }
    }
    static Dictionary<string, object> Parse(HttpWebResponse response) {
        using (Stream raw = response.GetResponseStream())
        using (MemoryStream m = new MemoryStream()) {
            byte[] b = new byte[4096]; int n;
            // Caps the body at 65536 bytes: after 16 full 4096-byte reads the buffer is full, and
            // any further byte throws.
            while ((n = raw.Read(b, 0, b.Length)) > 0) { if (m.Length + n > 65536) throw new IOException("Server response too large"); m.Write(b, 0, n); }
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(m.ToArray()));
        }
    }
    /// <summary>
    /// The old token is cleared first, so a failed attempt leaves Active false rather than keeping
    /// a previous session.
    /// </summary>
    internal static bool Authenticate(string password) {
        lock (sync) { token = null; expires = DateTime.MinValue; }
        LastError = "";
        try {
            string nonce = Nonce();
            Dictionary<string, object> r = Request("/api/v1/auth/password", new { password = password, nonce = nonce }, false);
            // "expires" is Unix seconds converted to UTC.
            string received = Str(r, "token"), nonceEcho = Str(r, "nonce"); DateTime issued = DateTimeOffset.FromUnixTimeSeconds(Number(r, "expires")).UtcDateTime;
            // The reply is accepted only if it echoes the nonce, carries a 64-character token, and
            // expires in the future but at most 66 minutes ahead. nicknameRequired must also be
            // literally true.
            if (nonceEcho != nonce || received == null || received.Length != 64 || issued <= DateTime.UtcNow || issued > DateTime.UtcNow.AddHours(1.1) || !r.ContainsKey("nicknameRequired") || !Equals(r["nicknameRequired"], true)) throw new InvalidOperationException("인증 서버 응답이 올바르지 않습니다.");
            lock (sync) { token = received; expires = issued; }
            return true;
        } catch (Exception e) { LastError = e.Message; return false; }
    }
    /// <summary>
    /// Needs an active token from Authenticate; it returns false instead of throwing on any
    /// failure, and seconds stays 0 then.
    /// </summary>
    internal static bool Nickname(string name, uint pid, out uint seconds) {
        seconds = 0;
        try {
            // NFC normalization makes the sent name match the echoed nickname byte for byte, for
            // example when combining characters would otherwise stay decomposed.
            string nonce = Nonce(), normalized = name.Normalize(NormalizationForm.FormC);
            Dictionary<string, object> r = Request("/api/v1/auth/nickname", new { nickname = normalized, pid = pid, nonce = nonce }, true);
            long ttl = Number(r, "expires") - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The lifetime must be 1 to 20 seconds; a missing "ok" key throws, and the catch turns
            // that into false.
            if (Str(r, "nonce") != nonce || Str(r, "nickname") != normalized || Number(r, "pid") != pid || ttl < 1 || ttl > 20 || !Equals(r["ok"], true)) return false;
            // Capped at 15: a ttl of 18 gives 15, while a ttl of 7 stays 7.
            seconds = (uint)Math.Min(ttl, 15);
            return true;
        } catch { return false; }
    }
    /// <summary>
    /// Checks the metadata before any network call: the path must be under the updates file route,
    /// the hash must be 64 characters, and the size must be 1 byte to 32 MiB.
    /// </summary>
    internal static void Download(string path, string filename, long size, string expected) {
        if (!path.StartsWith("/api/v1/updates/file/", StringComparison.Ordinal) || path.Contains("..") || expected == null || expected.Length != 64 || size < 1 || size > 33554432) throw new IOException("Invalid release metadata");
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(origin + path); request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.UserAgent = "Mozilla/5.0 TEAM-SOLMEBEX-Launcher/2.0";
        // CreateNew fails if the file already exists; Check passes a path in a newly created,
        // uniquely named folder.
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream raw = response.GetResponseStream())
        using (FileStream output = new FileStream(filename, FileMode.CreateNew, FileAccess.Write)) {
            byte[] buffer = new byte[65536]; int n; long total = 0;
            // Aborts as soon as more bytes arrive than declared; the check after the loop catches
            // a short body.
            while ((n = raw.Read(buffer, 0, buffer.Length)) > 0) { total += n; if (total > size) throw new IOException("Update size mismatch"); output.Write(buffer, 0, n); }
            if (total != size) throw new IOException("Update size mismatch");
        }
        // Hashing happens after the writer is closed, and both sides are lowercased, so a hex
        // digest in any case is accepted.
        using (FileStream f = File.OpenRead(filename)) using (SHA256 h = SHA256.Create()) if (BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant() != expected.ToLowerInvariant()) throw new IOException("Update hash mismatch");
    }
}

static class ServerUpdates {
    /// <summary>
    /// These are the only relative paths an update may write, in forward-slash form and compared
    /// case-insensitively.
    /// </summary>
    static readonly HashSet<string> Allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Launcher.exe","TEAMLauncher.exe","SuperTank.exe","SolmebexImageCache.dll","solmebex_.i16","solmebex_start.i16","eoksrv.i16","stageN_16b.i16","stageN_16f.i16","play!!.i16","lang/zh_CN/solmebex_.i16","lang/zh_CN/solmebex_start.i16","lang/zh_CN/eoksrv.i16","lang/zh_CN/stageN_16b.i16","lang/zh_CN/stageN_16f.i16","TEAM_SOLMEBEX_Helper/Skin/gamefiles/play!!.i16","TEAM_SOLMEBEX_Helper/Skin/gamefiles/stageN_16b.i16","TEAM_SOLMEBEX_Helper/Skin/gamefiles/stageN_16f.i16","TEAM_SOLMEBEX_Helper/Skin/ManageSkin.ps1","TEAM_SOLMEBEX_Helper/Skin/manifest.json","TEAM_SOLMEBEX_Helper/Skin/original/play!!.i16","TEAM_SOLMEBEX_Helper/Skin/original/stageN_16b.i16","TEAM_SOLMEBEX_Helper/Skin/original/stageN_16f.i16","TEAM_SOLMEBEX_Maps/Valley/00.i16" };
    /// <summary>
    /// Produces lowercase hex, the same form Extract stores and Check compares against.
    /// </summary>
    internal static string Hash(string file) { using (FileStream f = File.OpenRead(file)) using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
    internal static string SafePath(string root, string path) {
        // Allow-list membership is checked before the path is resolved, and ".." or ":" are
        // rejected outright.
        if (!Allowed.Contains(path) || path.Contains("..") || path.Contains(":")) throw new IOException("Update file is not allowed");
        // rootPrefix ends with a directory separator, so for root "C:\Game" a full path in
        // "C:\Game2" fails the prefix test.
        string rootPrefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, full = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid update path");
        return full;
    }
    /// <summary>
    /// Returns one entry per manifest file, with Path, SHA256 and Size, after every file is written
    /// and verified under destination.
    /// </summary>
    internal static object[] Extract(string zip, string destination) {
        using (ZipArchive a = ZipFile.OpenRead(zip)) {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Entry names must be unique regardless of case, so each GetEntry lookup below refers
            // to a single entry.
            foreach (ZipArchiveEntry e in a.Entries) if (!names.Add(e.FullName)) throw new IOException("Duplicate ZIP entry");
            ZipArchiveEntry manifestEntry = a.GetEntry("TEAM-SOLMEBEX-AutoInstall/manifest.json");
            // The manifest sits at a fixed path inside the zip and may be at most 64 KiB
            // uncompressed.
            if (manifestEntry == null || manifestEntry.Length > 65536) throw new IOException("Missing install manifest");
            Dictionary<string, object> m;
            using (StreamReader r = new StreamReader(manifestEntry.Open(), Encoding.UTF8, true)) m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.ReadToEnd());
            // The cast throws if "Files" is missing or is not a JSON array.
            System.Collections.IList files = (System.Collections.IList)m["Files"];
            if (files.Count < 1 || files.Count > 100) throw new IOException("Invalid update manifest");
            long total = 0;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); List<object> ready = new List<object>();
            foreach (Dictionary<string, object> f in files) {
                // Backslashes become slashes so the path matches the Allowed set and the zip entry
                // names.
                string rel = ((string)f["Path"]).Replace('\\','/'); if (!seen.Add(rel)) throw new IOException("Duplicate update file");
                string target = SafePath(destination, rel), hash = ((string)f["SHA256"]).ToLowerInvariant(); long size = Convert.ToInt64(f["Size"]);
                // Each file must be 1 byte to 64 MiB and the running total at most 256 MiB; with
                // five 60 MiB files, the fifth brings the total to 300 MiB and throws.
                total += size; if (size < 1 || size > 64L * 1024 * 1024 || total > 256L * 1024 * 1024 || hash.Length != 64) throw new IOException("Update limits exceeded");
                ZipArchiveEntry src = a.GetEntry("TEAM-SOLMEBEX-AutoInstall/payload/" + rel);
                // The declared size must equal the entry's uncompressed length before anything is
                // copied.
                if (src == null || src.Length != size) throw new IOException("Update file size mismatch");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // The copy recounts bytes and fails on overflow or shortfall; CreateNew refuses to
                // overwrite a file already in the payload folder.
                using (Stream input = src.Open(), output = new FileStream(target, FileMode.CreateNew)) { byte[] buffer = new byte[65536]; long copied = 0; int n; while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { copied += n; if (copied > size) throw new IOException("Update length mismatch"); output.Write(buffer, 0, n); } if (copied != size) throw new IOException("Update length mismatch"); }
                if (Hash(target) != hash) throw new IOException("Update payload hash mismatch");
                ready.Add(new { Path = rel, SHA256 = hash, Size = size });
            }
            // An update is accepted only if it includes both Launcher.exe and SuperTank.exe.
            if (!seen.Contains("Launcher.exe") || !seen.Contains("SuperTank.exe")) throw new IOException("Incomplete application update");
            return ready.ToArray();
        }
    }
    /// <summary>
    /// Returns true only after the external updater has started. It returns false when there is no
    /// release, the revision is old, the release is already done, the game is running, or nothing
    /// changed. Errors propagate as exceptions.
    /// </summary>
    internal static bool Check(string root, Process nativeLauncher) {
        Dictionary<string, object> res = RemoteAuthorization.Request("/api/v1/updates/latest", null, false);
        object released; if (!res.TryGetValue("release", out released) || released == null) return false;
        Dictionary<string, object> release = (Dictionary<string,object>)released;
        // A tag such as "-r127" or "_r130." is read as the revision; "v2-r127" gives 127, below
        // 128, so it is skipped, and versions without a tag continue.
        Match revision = Regex.Match((string)release["version"], @"(?:^|[-_])r(\d+)(?:$|[-_.])", RegexOptions.IgnoreCase); if (revision.Success && int.Parse(revision.Groups[1].Value) < 128) return false;
        string id = (string)release["id"]; string completedPath = Path.Combine(root, "TEAM_SOLMEBEX_Helper", "server-release.txt");
        Guid releaseId; if (!Guid.TryParse(id, out releaseId)) throw new IOException("Invalid release ID");
        // The marker file holds the id of the last release already applied.
        if (File.Exists(completedPath) && File.ReadAllText(completedPath).Trim() == id) return false;
        // Any running SuperTank process blocks the update with a message box.
        foreach (Process p in Process.GetProcessesByName("SuperTank")) using (p) if (!p.HasExited) { MessageBox.Show("새 업데이트가 있습니다. 게임을 모두 종료한 뒤 런처를 다시 실행해 주세요.", "TEAM_SOLMEBEX"); return false; }
        // A new GUID makes the folder unique per run, so the CreateNew writes in Download and
        // Extract cannot collide.
        string temp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TEAM_SOLMEBEX", "Updates", id + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp); string zip = Path.Combine(temp, "release.zip");
        RemoteAuthorization.Download((string)release["url"], zip, Convert.ToInt64(release["size"]), (string)release["hash"]);
        string payload = Path.Combine(temp, "payload"); object[] ready = Extract(zip, payload);
        bool changed = false;
        // Each anonymous entry is turned into a dictionary through a JSON round trip; a missing or
        // differently hashed installed file marks the release as changed.
        foreach (object f in ready) { Dictionary<string,object> e = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(new JavaScriptSerializer().Serialize(f)); string target=SafePath(root,(string)e["Path"]); if (!File.Exists(target) || Hash(target)!=(string)e["SHA256"]) changed = true; }
        // When every file already matches, only the marker is written and no updater starts.
        if (!changed) { Directory.CreateDirectory(Path.GetDirectoryName(completedPath)); File.WriteAllText(completedPath, id); return false; }
        // The updater script comes from the embedded resource "server-update.ps1" and is copied
        // into the temp folder.
        string script = Path.Combine(temp, "update.ps1"); using (Stream s = typeof(ServerUpdates).Assembly.GetManifestResourceStream("server-update.ps1"), output = File.Create(script)) { if (s == null) throw new IOException("Updater resource missing"); s.CopyTo(output); }
        // The job file is written as UTF-8 without a BOM. It lists the verified files, this
        // process's id, and the native launcher's id, or 0 when there is none.
        File.WriteAllText(Path.Combine(temp, "job.json"), new JavaScriptSerializer().Serialize(new { Root = Path.GetFullPath(root), Payload = payload, Release = id, Files = ready, WrapperPid = Process.GetCurrentProcess().Id, NativePid = nativeLauncher != null ? nativeLauncher.Id : 0 }), new UTF8Encoding(false));
        // The updater runs in a hidden PowerShell window with the execution policy bypassed and
        // the temp folder as its working directory.
        Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"") { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = temp });
        // CloseMainWindow only asks the native launcher to close; it does not end the process.
        if (nativeLauncher != null) nativeLauncher.CloseMainWindow();
        return true;
    }
}
