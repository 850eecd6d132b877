// Stand-in for TEAMLauncher.exe, the game's native launcher (a host program): a plain window of
// 577x483 that stays until it is closed.
using System.Drawing;
using System.Windows.Forms;

static class TEAMLauncher {
    static void Main() { Application.Run(new Form { Text = "TEAMLauncher", ClientSize = new Size(577, 483) }); }
}
