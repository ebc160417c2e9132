using System;
using System.Windows.Forms;

namespace NekoCopy;

static class Program
{
    /// <summary>Explorer's 「送る」 hands the files over as arguments; /selftest FOLDER runs the self-test and returns its NG count.</summary>
    [STAThread] static int Main(string[] args) {
      App.SetProcessDpiAwarenessContext(new IntPtr(-4)); // per-monitor v2
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
      if (args.Length>1 && args[0]=="/selftest") return SelfTest.Run(args);
      Application.Run(new App(args)); return 0;
    }
}
