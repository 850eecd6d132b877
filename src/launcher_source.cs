/*
 * Puts the map files the game needs in place, then starts the game launcher and changes how its
 * window looks and behaves. Main checks for updates, gets the main map from ValleyVariants and a
 * second map from an embedded resource, then writes each one into the root folder and the
 * lang/zh_CN folder. Before it overwrites a file it copies the old one to a backup folder, and if
 * any step fails it restores every file it changed. After starting TEAMLauncher.exe it reshapes
 * the launcher window with Mask. While the launcher runs, SecretHelper.Watch polls it and can open
 * a password dialog after seven quick clicks in one area.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Holds the window-shaping code and the program entry point.
/// </summary>
public class MapLauncher {
    
    [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr h,out RECT r);
    [DllImport("gdi32.dll")] static extern IntPtr CreatePolygonRgn(POINT[] p,int n,int mode);
    [DllImport("user32.dll")] static extern int SetWindowRgn(IntPtr h,IntPtr r,bool redraw);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);
    [DllImport("gdi32.dll")] static extern IntPtr CreateRectRgn(int l,int t,int r,int b);
    [DllImport("gdi32.dll")] static extern int CombineRgn(IntPtr dest,IntPtr a,IntPtr b,int mode);
    public struct POINT{public int X,Y; public POINT(int x,int y){X=x;Y=y;}}
    public struct RECT{public int L,T,R,B;}
    /// <summary>
    /// Reshapes the window so it has rounded corners, using 480 horizontal strips laid out on a
    /// 577x483 design grid and scaled to the real window size. The left and right tables set how
    /// far each strip is inset in the first ten rows, and bl and br do the same for rows 472 to
    /// 480. Every other row is inset by 1 on each side.
    /// </summary>
    public static bool Mask(IntPtr window){
        RECT r; if(!GetWindowRect(window,out r)) return false;
        int w=r.R-r.L,h=r.B-r.T;
        int[] left={11,9,7,6,5,4,3,2,2,1},right={12,9,7,6,5,4,3,2,2,1};
        int[] bl={2,2,3,4,4,6,7,9,12},br={2,2,3,4,4,5,7,8,12};
        IntPtr final=CreateRectRgn(0,0,0,0); if(final==IntPtr.Zero) return false;
        for(int row=1;row<=480;row++){
            int l=1,rr=1;
            if(row<=10){l=left[row-1];rr=right[row-1];}
            else if(row>=472){l=bl[row-472];rr=br[row-472];}
            // Worked example: with w=577 on row 1, l=11 gives L=11 and rr=12 gives
            // R=ceil(565*577/577)=565. Floor on the start edge and Ceiling on the end edge let
            // neighbouring strips overlap instead of leaving gaps.
            int L=(int)Math.Floor((l*w)/577.0),R=(int)Math.Ceiling(((577-rr)*w)/577.0);
            int T=(int)Math.Floor((row*h)/483.0),B=(int)Math.Ceiling(((row+1)*h)/483.0);
            IntPtr part=CreateRectRgn(L,T,R,B);
            if(part==IntPtr.Zero){DeleteObject(final);return false;}
            // Mode 2 is RGN_OR, so each strip is added to the region built so far. A return of 0
            // means the call failed.
            int combined=CombineRgn(final,final,part,2);
            DeleteObject(part);
            if(combined==0){DeleteObject(final);return false;}
        }
        // When SetWindowRgn succeeds, the system owns the region, so final is only deleted when
        // the call fails.
        if(SetWindowRgn(window,final,true)==0){DeleteObject(final);return false;}
        return true;
    }
    /// <summary>
    /// Gives hyphenated hex text. It is only compared with other Hash results, so the format stays
    /// the same on both sides.
    /// </summary>
    static string Hash(byte[] b){using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(b));}
    [STAThread] public static int Main(string[] args){
        string root=AppDomain.CurrentDomain.BaseDirectory;
        // Verify-only mode needs exactly two arguments. It uses the given folder as root, skips
        // the update check and the launch, and reports errors on stderr.
        bool verifyOnly=args.Length==2&&args[0]=="--verify-only";if(verifyOnly)root=Path.GetFullPath(args[1]);
        try{
            // If the update check returns true, the program exits with code 0. If the check
            // throws, a notice is shown and startup goes on.
            if(!verifyOnly){try{if(ServerUpdates.Check(root,null))return 0;}catch(Exception ex){MessageBox.Show("업데이트 확인에 실패했습니다.\n"+ex.Message,"TEAM_SOLMEBEX",MessageBoxButtons.OK,MessageBoxIcon.Information);}}
            // mapIndex is -1 when the game was already running. Save uses that value to skip
            // writing the marker.
            int mapIndex;byte[] mainMap=ValleyVariants.Load(root,out mapIndex);
            var maps=new[]{"stageN_16b.i16","stageN_16f.i16"};
            string backup=null;var changed=new List<string>();
            try{
                foreach(string map in maps){
                    byte[] b;
                    // stageN_16b comes from ValleyVariants. Any other map name is read from the
                    // embedded resource with the same name.
                    if(map=="stageN_16b.i16")b=mainMap;
                    else using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(map)){
                        if(s==null)throw new Exception("Missing map resource");
                        using(var copy=new MemoryStream()){s.CopyTo(copy);b=copy.ToArray();}
                    }
                    foreach(string dir in new[]{root,Path.Combine(root,"lang","zh_CN")}){
                        if(!Directory.Exists(dir))continue;
                        string p=Path.Combine(dir,map);
                        // A file whose hash already matches is left alone, so running the program
                        // twice writes nothing the second time.
                        if(File.Exists(p)&&Hash(File.ReadAllBytes(p))==Hash(b))continue;
                        // Finding a running game stops the program only when a file actually has
                        // to change.
                        foreach(var process in Process.GetProcessesByName("SuperTank")){process.Dispose();throw new Exception("게임을 종료한 뒤 런처를 다시 실행해 주세요.");}
                        // One backup folder per run, named from the timestamp plus a GUID so two
                        // runs in the same second don't clash.
                        if(backup==null){backup=Path.Combine(root,"TEAM_SOLMEBEX_MAP_BACKUP",DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(backup);}
                        // Keeps the file's path relative to root, so zh_CN copies go into a
                        // matching subfolder of the backup.
                        string rel=p.Substring(root.TrimEnd(Path.DirectorySeparatorChar).Length+1),saved=Path.Combine(backup,rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(saved));if(File.Exists(p))File.Copy(p,saved,false);
                        // The path is added to changed before the write, so a write that fails
                        // partway is still rolled back.
                        changed.Add(p);File.WriteAllBytes(p,b);
                        if(Hash(File.ReadAllBytes(p))!=Hash(b))throw new Exception("Map write verification failed");
                    }
                }
            }catch{foreach(string p in changed){string rel=p.Substring(root.TrimEnd(Path.DirectorySeparatorChar).Length+1),saved=Path.Combine(backup,rel);if(File.Exists(saved))File.Copy(saved,p,true);else if(File.Exists(p))File.Delete(p);}throw;}
            ValleyVariants.Save(root,mapIndex);
            if(verifyOnly)return 0;
            using(var p=Process.Start(new ProcessStartInfo(Path.Combine(root,"TEAMLauncher.exe")){WorkingDirectory=root,UseShellExecute=true})){
                if(p!=null){
                    // Waits for the launcher's main window by polling up to 200 times at 50 ms,
                    // about 10 seconds. It stops early if the process exits.
                    for(int attempt=0;attempt<200;attempt++){
                        if(p.HasExited)break;
                        p.Refresh();
                        if(p.MainWindowHandle!=IntPtr.Zero){Mask(p.MainWindowHandle);break;}
                        Thread.Sleep(50);
                    }
                    // Watch blocks this thread until the launcher exits.
                    if(!p.HasExited)SecretHelper.Watch(p,root);
                }
                return 0;
            }
        }catch(Exception ex){if(!verifyOnly)MessageBox.Show(ex.Message,"TEAM_SOLMEBEX",MessageBoxButtons.OK,MessageBoxIcon.Error);else Console.Error.WriteLine(ex.Message);return 1;}
    }
}

/// <summary>
/// Picks, loads and checks the main map file from TEAM_SOLMEBEX_Maps/Valley.
/// </summary>
public static class ValleyVariants {
  static string[] hashes={"AA759FF1159E2E6291087D073118677F2284AD194A657819D471262568F37951"};
  public static byte[] Load(string root,out int index){
    string d=Path.Combine(root,"TEAM_SOLMEBEX_Maps","Valley"),marker=Path.Combine(d,"last.dat");
    // If the marker can't be read, previous stays -1. If it reads but doesn't parse, TryParse sets
    // previous to 0.
    int previous=-1;try{int.TryParse(File.ReadAllText(marker),out previous);}catch{}
    bool game=false;foreach(Process process in Process.GetProcessesByName("SuperTank")){game=true;process.Dispose();}
    // While the game runs, the current root map is returned unchanged, so Main finds an equal hash
    // and skips the root copy.
    if(game){index=-1;return File.ReadAllBytes(Path.Combine(root,"stageN_16b.i16"));}
    index=Choose(previous);string p=Path.Combine(d,index.ToString("00")+".i16");
    byte[] bytes=File.ReadAllBytes(p);
    // The hash is compared as uppercase hex with the hyphens removed. An index outside the hashes
    // array throws.
    using(SHA256 sha=SHA256.Create()){if(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "")!=hashes[index])throw new Exception("밸리 배경 파일 검증 실패");}
    return bytes;
  }
  /// <summary>
  /// Ignores previous and returns 0, so file 00.i16 is loaded and checked against the only entry in
  /// hashes.
  /// </summary>
  public static int Choose(int previous){return 0;}
  /// <summary>
  /// Writes nothing for a negative index, which is the case where the game was running.
  /// </summary>
  public static void Save(string root,int index){if(index>=0)File.WriteAllText(Path.Combine(root,"TEAM_SOLMEBEX_Maps","Valley","last.dat"),index.ToString());}
}
/// <summary>
/// Counts clicks for the hidden trigger. A click outside the area resets the count, and so does a
/// gap of more than 800 ms between clicks. The seventh click in a row returns true and starts the
/// count again. Example: seven inside clicks 500 ms apart return true on the last one.
/// </summary>
public class SecretGate {
  private int count,last; public bool Click(bool inside,int now){if(!inside){count=0;return false;}if(count>0&&now-last>800)count=0;last=now;if(++count==7){count=0;return true;}return false;}
}
public class SecretHelper {
  [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
  [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
  [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h,out RECT r);
  [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
  [StructLayout(LayoutKind.Sequential)] struct POINT{public int X,Y;}
  [StructLayout(LayoutKind.Sequential)] struct RECT{public int L,T,R,B;}
  public static bool PasswordMatches(string value) { return RemoteAuthorization.Authenticate(value); }
  internal sealed class WindowOwner : IWin32Window { public IntPtr Handle { get; private set; } public WindowOwner(IntPtr h) { Handle = h; } }
  /// <summary>
  /// Clears the typed text before the dialog is disposed, whatever the result.
  /// </summary>
  static bool Ask(IntPtr owner) {
    using (SolmebexPasswordDialog dialog = new SolmebexPasswordDialog(PasswordMatches)) {
      bool approved = dialog.ShowDialog(new WindowOwner(owner)) == DialogResult.OK;
      dialog.ClearPassword();
      return approved;
    }
  }
  public static void Start(string root){
    NativeGateService.Authorize(root);
  }
  /// <summary>
  /// Polls every 10 ms until the launcher process exits. Options are created once when the main
  /// window appears and are then ticked on each loop.
  /// </summary>
  public static void Watch(Process p,string root){
    // Key 1 is the left mouse button, and the high bit means it is held down. Comparing with the
    // previous state picks out new presses only.
    bool wasDown=(GetAsyncKeyState(1)&0x8000)!=0;
    var gate=new SecretGate();
    LauncherOptions options=null;
    SplitStartButton startButton=null;
    while(!p.HasExited){
      p.Refresh();
      IntPtr window=p.MainWindowHandle;
      if(window!=IntPtr.Zero){
        if(options==null)options=new LauncherOptions(window,root);
        options.Tick();
        if(startButton!=null)startButton.Tick();
        // Lets WinForms messages be handled on this polling thread.
        Application.DoEvents();
      }
      bool down=(GetAsyncKeyState(1)&0x8000)!=0;
      if(down&&!wasDown){
        bool inside=false;
        POINT c;RECT r;
        if(window!=IntPtr.Zero&&GetForegroundWindow()==window&&GetCursorPos(out c)&&GetWindowRect(window,out r)){
          // Maps the cursor to the 577x483 design grid. Example: in a 1154-pixel-wide window, a
          // point 100 pixels from the left gives x=50, which is inside the 10..143 by 5..39 box.
          // The click counts only when the launcher window is in the foreground.
          double x=(c.X-r.L)*577.0/(r.R-r.L),y=(c.Y-r.T)*483.0/(r.B-r.T);
          inside=x>=10&&x<=143&&y>=5&&y<=39;
        }
        if(gate.Click(inside,Environment.TickCount)){
          if(Ask(window)){
            if(options!=null)options.Unlock();
            try{
              // The start button is created only once, even if the password is entered again
              // later.
              Start(root);
              if(startButton==null)startButton=new SplitStartButton(window,root);
              using(SolmebexAuthCompleteDialog dialog=new SolmebexAuthCompleteDialog()){dialog.ShowDialog(new WindowOwner(window));}
            }catch(Exception ex){MessageBox.Show(new WindowOwner(window),ex.Message,"TEAM_SOLMEBEX",MessageBoxButtons.OK,MessageBoxIcon.Error);}
          }
          // Reads the button state again after the dialogs close. Otherwise the click that closed
          // a dialog would count as a new press.
          down=(GetAsyncKeyState(1)&0x8000)!=0;
        }
      }
      wasDown=down;
      Thread.Sleep(10);
    }
    // Cleanup runs only after the process has exited. Options are flushed before they are
    // disposed.
    if(startButton!=null)startButton.Dispose();
    if(options!=null){options.Flush();options.Dispose();}
    NativeGateService.OwnerExited(root);
  }
}
/// <summary>
/// Confirmation box shown after a successful password. Both buttons close it with OK, and the
/// Escape key does the same through CancelButton.
/// </summary>
public sealed class SolmebexAuthCompleteDialog : Form {
  public SolmebexAuthCompleteDialog() {
    Text = "TEAM_SOLMEBEX";
    ClientSize = new Size(400,224);
    FormBorderStyle = FormBorderStyle.None;
    StartPosition = FormStartPosition.CenterParent;
    ShowInTaskbar = false;
    AutoScaleMode = AutoScaleMode.None;
    DoubleBuffered = true;
    BackColor = Color.FromArgb(9,25,43);
    ForeColor = Color.White;
    Font = new Font("Malgun Gothic",10f);
    Controls.Add(new Label{Text="TEAM_SOLMEBEX",Bounds=new Rectangle(24,15,285,32),BackColor=Color.Transparent,ForeColor=Color.FromArgb(255,224,167),Font=new Font("Segoe UI",19f,FontStyle.Bold|FontStyle.Italic)});
    SolmebexButton close=new SolmebexButton(false){DrawClose=true,Text="",Bounds=new Rectangle(350,17,27,27),DialogResult=DialogResult.OK};
    Controls.Add(close);
    Controls.Add(new Label{Text="인증 완료",Bounds=new Rectangle(24,72,352,34),TextAlign=ContentAlignment.MiddleCenter,BackColor=Color.Transparent,ForeColor=Color.FromArgb(89,226,210),Font=new Font("Malgun Gothic",19f,FontStyle.Bold)});
    Controls.Add(new Label{Text="게임 로그인 후 등록 닉네임을 확인합니다.",Bounds=new Rectangle(24,114,352,25),TextAlign=ContentAlignment.MiddleCenter,BackColor=Color.Transparent,ForeColor=Color.FromArgb(185,210,226)});
    SolmebexButton confirm=new SolmebexButton(true){Text="확인",Bounds=new Rectangle(24,162,352,38),DialogResult=DialogResult.OK};
    Controls.Add(confirm);
    AcceptButton=confirm;CancelButton=close;
  }
  protected override void OnPaint(PaintEventArgs e){
    base.OnPaint(e);
    // The border uses Width-1 and Height-1 so the right and bottom edges stay inside the form.
    using(Pen border=new Pen(Color.FromArgb(222,172,78)))e.Graphics.DrawRectangle(border,0,0,Width-1,Height-1);
    using(Pen divider=new Pen(Color.FromArgb(47,85,109)))e.Graphics.DrawLine(divider,24,56,Width-24,56);
    // Draws the cyan accent over the first part of the divider, so this line has to come after the
    // divider.
    using(Pen cyan=new Pen(Color.FromArgb(50,211,218),2))e.Graphics.DrawLine(cyan,24,56,136,56);
  }
}
/// <summary>
/// Borderless password form that calls the given validator before it closes with OK.
/// </summary>
public class SolmebexPasswordDialog : Form {
  private static Color Gold=Color.FromArgb(232,184,91),Muted=Color.FromArgb(157,184,205);
  private readonly TextBox input;private readonly Label error;
  private readonly Func<string, bool> validate;
  [DllImport("user32.dll")] private static extern bool ReleaseCapture();
  [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h,int m,IntPtr w,IntPtr l);
  public string Password { get { return input.Text; } }
  public void ClearPassword() { input.Clear(); }
  public SolmebexPasswordDialog(Func<string, bool> validator) {
    validate=validator;
    Text="TEAM_SOLMEBEX";ClientSize=new Size(440,278);FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;
    AutoScaleMode=AutoScaleMode.None;DoubleBuffered=true;
    BackColor=Color.FromArgb(9,25,43);ForeColor=Color.White;
    Font=new Font("Malgun Gothic",10f);
    // The logo passes mouse presses to Drag so the form can be moved by its title area.
    var logo=new Label{Text="TEAM_SOLMEBEX",Location=new Point(24,15),Size=new Size(285,30),Font=new Font("Segoe UI",19f,FontStyle.Bold|FontStyle.Italic),ForeColor=Color.FromArgb(255,224,167),BackColor=Color.Transparent};logo.MouseDown+=(s,e)=>Drag(e);Controls.Add(logo);
    var x=new SolmebexButton(false){DrawClose=true,Text="",Bounds=new Rectangle(396,14,27,27),Font=new Font("Segoe UI",17f)};x.Click+=delegate{DialogResult=DialogResult.Cancel;Close();};Controls.Add(x);
    Controls.Add(new Label{Text="도우미 실행",Bounds=new Rectangle(24,67,360,29),Font=new Font("Malgun Gothic",16f,FontStyle.Bold),BackColor=Color.Transparent});
    Controls.Add(new Label{Text="비밀번호를 입력해 주세요.",Bounds=new Rectangle(25,102,380,21),Font=new Font("Malgun Gothic",10f),ForeColor=Muted,BackColor=Color.Transparent});
    var frame=new Panel{Bounds=new Rectangle(24,136,392,43),BackColor=Color.FromArgb(14,46,67)};
    // Checks input for null because the frame's Paint handler is attached before input is created.
    // The border turns cyan while the input has focus.
    frame.Paint+=(s,e)=>{using(Pen p=new Pen(input!=null&&input.Focused?Color.FromArgb(69,223,230):Color.FromArgb(70,113,137)))e.Graphics.DrawRectangle(p,0,0,frame.Width-1,frame.Height-1);};
    input=new TextBox{Bounds=new Rectangle(14,10,300,25),BorderStyle=BorderStyle.None,BackColor=frame.BackColor,ForeColor=Color.White,Font=new Font("Segoe UI",13f),UseSystemPasswordChar=true,MaxLength=128,TabIndex=0};
    // Focus changes repaint the frame so its border colour follows the focus.
    input.GotFocus+=delegate{frame.Invalidate();};input.LostFocus+=delegate{frame.Invalidate();};frame.Controls.Add(input);
    var show=new CheckBox{Appearance=Appearance.Button,
      Text="표시",TextAlign=ContentAlignment.MiddleCenter,
      Bounds=new Rectangle(332,7,48,29),FlatStyle=FlatStyle.Flat,BackColor=frame.BackColor,ForeColor=Muted,TabIndex=1};
    // Checking the toggle shows the password as plain text. Focus then goes back to the input.
    show.FlatAppearance.BorderSize=0;show.CheckedChanged+=delegate{input.UseSystemPasswordChar=!show.Checked;input.Focus();};frame.Controls.Add(show);
    Controls.Add(frame);
    error=new Label{Bounds=new Rectangle(25,183,390,22),ForeColor=Color.FromArgb(255,154,132),Font=new Font("Malgun Gothic",9f),BackColor=Color.Transparent};Controls.Add(error);
    var run=new SolmebexButton(true){Text="도우미 실행  ›",Bounds=new Rectangle(24,216,246,38),TabIndex=2};
    run.Click+=delegate{
      // If validation fails, the dialog stays open and shows the remote error text, or a default
      // message when that text is empty. The input is then selected for retyping.
      if(validate(input.Text)){DialogResult=DialogResult.OK;Close();}
      else{error.Text=string.IsNullOrEmpty(RemoteAuthorization.LastError)?"인증할 수 없습니다.":RemoteAuthorization.LastError;input.SelectAll();input.Focus();}
    };
    var close=new SolmebexButton(false){Text="취소",Bounds=new Rectangle(282,216,134,38),DialogResult=DialogResult.Cancel,TabIndex=3};
    Controls.Add(run);Controls.Add(close);AcceptButton=run;CancelButton=close;
    Shown+=delegate{input.Focus();};
  }
  /// <summary>
  /// Releases the mouse capture and sends WM_NCLBUTTONDOWN with HTCAPTION. Windows then treats the
  /// press like a title-bar drag and moves the form.
  /// </summary>
  private void Drag(MouseEventArgs e){if(e.Button!=MouseButtons.Left)return;ReleaseCapture();SendMessage(Handle,0xA1,new IntPtr(2),IntPtr.Zero);}
  /// <summary>
  /// Only the top 55 pixels of the form start a drag.
  /// </summary>
  protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(e.Y<55)Drag(e);}
  protected override void OnPaint(PaintEventArgs e){
    base.OnPaint(e);
    e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
    // The 90-degree gradient runs from top to bottom and is painted under the gold border and the
    // divider lines.
    using(var back=new LinearGradientBrush(ClientRectangle,Color.FromArgb(19,51,76),Color.FromArgb(7,21,36),90f))e.Graphics.FillRectangle(back,ClientRectangle);
    using(var p=new Pen(Gold,1))e.Graphics.DrawRectangle(p,1,1,Width-3,Height-3);
    using(var line=new Pen(Color.FromArgb(56,100,125)))e.Graphics.DrawLine(line,24,53,Width-24,53);
    using(var focus=new Pen(Color.FromArgb(55,222,231),2))e.Graphics.DrawLine(focus,24,53,137,53);
  }
}
