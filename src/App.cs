/*
 * Runs a copy or move job from a window where the user lists sources and picks a destination
 * folder. Go checks the input, saves the options and recent destinations, then plans and runs a
 * Copier on a background task. A 250 ms timer polls the Copier's counters into the bar and labels,
 * and Done gets the Result back on the UI thread through BeginInvoke. The field cur is set from Go
 * until Done, and most handlers check it first. Pause and stop act on the Copier's Gate and Cts,
 * and settings are loaded in the constructor and saved on Go and on closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NekoCopy;

class App : Form
{
    [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
    public static extern bool SetProcessDpiAwarenessContext(IntPtr v);
    [DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize")]
    private static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);
    [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
    private static extern uint SetThreadExecutionState(uint f);
    [DllImport("user32.dll", EntryPoint = "FlashWindow")]
    private static extern bool FlashWindow(IntPtr h, bool invert);

    /// <summary>
    /// Go ORs both flags to keep the system from sleeping during a run, and Done passes
    /// ES_CONTINUOUS alone to drop that request.
    /// </summary>
    private const uint ES_CONTINUOUS = 0x80000000u, ES_SYSTEM_REQUIRED = 0x00000001u;

    /// <summary>Release freed heap pages back to the OS.</summary>
    public static void Trim() { try { GC.Collect(); SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); } catch (Exception) { } }
    /// <summary>
    /// Items are path strings only, because Srcs and AddSrc cast every item to string.
    /// </summary>
    public readonly ListBox srcList = new() { Dock = DockStyle.Fill, IntegralHeight = false, SelectionMode = SelectionMode.MultiExtended, HorizontalScrollbar = true };
    public readonly ComboBox dst = new() { Dock=DockStyle.Fill }, conflict = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width=270 };
    public readonly CheckBox move = new() { Text="移動する（元は消す）", AutoSize=true, Margin=new(0,6,12,0) },
       verify = new() { Text="コピー後に中身を確かめる", AutoSize=true, Margin=new(12,6,0,0) };
    public readonly Button start = new() { Text="▶ コピー開始", AutoSize=true, Height=34, Font=new("Yu Gothic UI",10.5f,FontStyle.Bold),
        BackColor=Color.FromArgb(232,140,50), ForeColor=Color.White, FlatStyle=FlatStyle.Flat },
       pause=new() { Text="⏸ 一時停止", AutoSize=true, Height=34, Enabled=false }, stop=new() { Text="■ 止める", AutoSize=true, Height=34, Enabled=false },
       skip=new() { Text="⏭ このファイルを飛ばす", AutoSize=true, Height=34, Visible=false }, retry=new() { Text="↻ 失敗だけやり直す", AutoSize=true, Enabled=false },
       sendTo=new() { AutoSize=true };
    /// <summary>
    /// Maximum of 1000 gives tenth-of-a-percent steps, and Progress scales done*1000/total into it.
    /// </summary>
    public readonly ProgressBar bar = new() { Dock=DockStyle.Top, Height=14, Maximum=1000 };
    public readonly Label info = new() { Dock=DockStyle.Top, Height=46, Padding=new(8,4,8,0), AutoEllipsis=true }, status=new() { Dock=DockStyle.Fill, AutoEllipsis=true,
      ForeColor=Color.DimGray, Padding=new(4,7,0,0) };
    public readonly ListView fails = new() { View=View.Details, FullRowSelect=true, Dock=DockStyle.Fill, HideSelection=false };
    /// <summary>
    /// Read through Logic.Load in the constructor and written by SaveConf; when the file is
    /// missing, Load gets an empty string.
    /// </summary>
    public static string ConfPath    = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NekoTools", "fast-copy.txt");
    /// <summary>
    /// Whether this shortcut exists decides what ToggleSendTo does and what the sendTo button says.
    /// </summary>
    public static string SendToPath  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), "ネココピー.lnk");
    /// <summary>
    /// Started through BeginInvoke just before Copier.Run and stopped first thing in Done, so it
    /// only polls during the copy itself.
    /// </summary>
    private readonly System.Windows.Forms.Timer tick = new() { Interval=250 };
    /// <summary>
    /// Non-null from Go until Done; Ready, Go, drag-and-drop and the pause and stop handlers all
    /// test it.
    /// </summary>
    public  Copier? cur;
    public Result?  last;
    /// <summary>
    /// Taken from the last Result's Failed list; the retry button hands it back to Go, which then
    /// reuses lastDst.
    /// </summary>
    private List<Item>? lastFailed;
    private string?     lastDst;
    public Action<Result>? Finished;
    /// <summary>
    /// When false, the create-folder, low-space and close prompts are skipped and each goes ahead
    /// as if OK were pressed.
    /// </summary>
    public bool Confirm = true;
    /// <summary>
    /// began is the start time for speed and ETA and is reset on resume; moved is when Done last
    /// changed, used for the 30-second stall check.
    /// </summary>
    private DateTime began, moved;
    /// <summary>
    /// beganDone is the byte count at began; seen starts at -1 so the first tick always counts as
    /// progress.
    /// </summary>
    private long beganDone, seen;
    public Logic.Conf conf = new();

    /// <summary>
    /// Builds the layout, wires the handlers, loads the saved settings, then adds the initial
    /// paths.
    /// </summary>
    public App(IList<string> initial){
    Text = "ネココピー";
    Font = new("Yu Gothic UI", 9.5f);
    ClientSize = new(760,540); MinimumSize=new(560,460); StartPosition=FormStartPosition.CenterScreen;
    AutoScaleMode=AutoScaleMode.Dpi; BackColor=Color.FromArgb(255,253,248); AllowDrop=true; KeyPreview=true;
    try { Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch(Exception) { }

    var top = new TableLayoutPanel() { Dock=DockStyle.Top, Height=240, ColumnCount=3, Padding=new(8,8,8,0) };
    top.ColumnStyles.Add(new(SizeType.Absolute,40));
    top.ColumnStyles.Add(new(SizeType.Percent,100));
    top.ColumnStyles.Add(new(SizeType.Absolute,120));
    top.RowStyles.Add(new RowStyle(SizeType.Percent,100));
    // Row 0 takes the spare height; rows 1 and 2 are 32 px and row 3, the start buttons, is 44 px.
    for (var i=0;i<3;i++) top.RowStyles.Add(new RowStyle(SizeType.Absolute,i==2?44:32));
    Label caption(string t)=>new() { Text=t, AutoSize=true, Margin=new(0,7,0,0), Font=new("Yu Gothic UI",9.5f,FontStyle.Bold) };
    var add = new Button { Text="＋ ファイル…", Dock=DockStyle.Top };
    var addD = new Button { Text="＋ フォルダ…", Dock=DockStyle.Top };
    var rem = new Button { Text="外す", Dock=DockStyle.Top };
    var pick = new Button { Text="選ぶ…", Width=64 };
    var srcButtons = new Panel { Dock=DockStyle.Fill, Margin=Padding.Empty };
    // Top-docked controls added last end up highest, so the order on screen is add, addD, rem.
    srcButtons.Controls.Add(rem); srcButtons.Controls.Add(addD); srcButtons.Controls.Add(add);
    top.Controls.Add(caption("元"),0,0); top.Controls.Add(srcList,1,0); top.Controls.Add(srcButtons,2,0);
    top.Controls.Add(caption("先"),0,1); top.Controls.Add(dst,1,1); top.Controls.Add(pick,2,1);
    var opts = new FlowLayoutPanel { Dock=DockStyle.Fill, WrapContents=false, Margin=Padding.Empty };
    opts.Controls.Add(move); opts.Controls.Add(new Label { Text="同じ名前は", AutoSize=true, Margin=new(0,7,4,0) }); opts.Controls.Add(conflict); opts.Controls.Add(verify);
    top.Controls.Add(opts,1,2); top.SetColumnSpan(opts,2);
    var go = new FlowLayoutPanel { Dock=DockStyle.Fill, WrapContents=false, Margin=Padding.Empty };
    go.Controls.Add(start); go.Controls.Add(pause); go.Controls.Add(stop); go.Controls.Add(skip);
    top.Controls.Add(go,1,3); top.SetColumnSpan(go,2);
    // Go casts SelectedIndex straight to Conflict, so these names must stay in the enum's order.
    conflict.Items.AddRange(Logic.ConflictNames);

    fails.Columns.Add("うまくいかなかったファイル", 430); fails.Columns.Add("わけ", 290);

    var bot = new TableLayoutPanel { Dock=DockStyle.Bottom, Height=38, ColumnCount=3, Padding=new(6,2,6,4) };
    bot.ColumnStyles.Add(new(SizeType.AutoSize)); bot.ColumnStyles.Add(new(SizeType.Percent,100)); bot.ColumnStyles.Add(new(SizeType.AutoSize));
    bot.Controls.Add(retry,0,0); bot.Controls.Add(status,1,0); bot.Controls.Add(sendTo,2,0);

    var mid = new Panel { Dock=DockStyle.Fill, Padding=new(8,6,8,4) };
    mid.Controls.Add(fails); mid.Controls.Add(info); mid.Controls.Add(bar);   // fill の次に top を積むと上へ来る
    // The bottom and top panels dock first and mid fills what is left between them.
    Controls.Add(mid); Controls.Add(top); Controls.Add(bot);

    var tip = new ToolTip();
    tip.SetToolTip(srcList, "ファイルやフォルダをここへドラッグ。エクスプローラーでコピー（Ctrl+C）してから、ここで Ctrl+V でも入ります");
    tip.SetToolTip(verify, "書いた物を読み直して、元と同じか MD5 で確かめます（時間は約2倍。大事なファイル・NAS・USB に）");
    tip.SetToolTip(move, "同じドライブの中なら名前を変えるだけなので一瞬です");

    add.Click += (_,_) => { using var f = new OpenFileDialog { Multiselect=true, Title="コピーするファイル" };
      if (f.ShowDialog(this)==DialogResult.OK) AddSrc(f.FileNames); };
    addD.Click += (_,_) => {
      using var d = new FolderBrowserDialog { Description="コピーするフォルダ（フォルダごとコピーします）" };
      if (d.ShowDialog(this) == DialogResult.OK) AddSrc(new[] { d.SelectedPath });
    };
    // The selection is copied to a list first, since removing items changes SelectedItems while it
    // is being walked.
    rem.Click += (_,_) => { foreach (var r in srcList.SelectedItems.Cast<object>().ToList()) srcList.Items.Remove(r); Ready(); };
    srcList.KeyDown += (_,e) => { if (e.KeyCode==Keys.Delete) rem.PerformClick(); };
    pick.Click += (_,_) => { using var d = new FolderBrowserDialog { SelectedPath=dst.Text, Description="コピー先のフォルダ" };
      if (d.ShowDialog(this)==DialogResult.OK) dst.Text=d.SelectedPath; };
    move.CheckedChanged += (_,_) => start.Text = move.Checked ? "▶ 移動開始" : "▶ コピー開始";
    dst.TextChanged += (_,_) => Ready();
    start.Click += (_,_) => Go(null);
    // Resetting Gate pauses the worker. On resume, began and beganDone restart, so speed and ETA
    // leave out the paused time.
    pause.Click += (_,_) => { if (cur==null) return; if (cur.Gate.IsSet) { cur.Gate.Reset(); pause.Text="▶ 続ける"; }
      else { cur.Gate.Set(); pause.Text="⏸ 一時停止"; began=DateTime.UtcNow; beganDone=Interlocked.Read(ref cur.Done); } };
    // Gate is set after cancelling so a paused worker wakes and sees the cancellation.
    stop.Click += (_,_) => { if (cur==null) return; cur.Cts.Cancel(); cur.Gate.Set(); };
    skip.Click += (_,_) => { if (cur!=null) cur.SkipNow=true; skip.Visible=false; };
    retry.Click += (_,_) => { if (lastFailed!=null && lastFailed.Count>0) Go(lastFailed); };
    sendTo.Click += (_,_) => ToggleSendTo();
    // Tag holds the source path, and Explorer is opened only while that file still exists.
    fails.DoubleClick += (_,_) => { if (fails.SelectedItems.Count==0) return; var p=(string)fails.SelectedItems[0].Tag; if (File.Exists(p)) Process.Start("explorer.exe","/select,\""+p+"\""); };

    // Drops are refused while a run is in progress.
    DragEnter += (_,e) => e.Effect=e.Data!.GetDataPresent(DataFormats.FileDrop)&&cur==null?DragDropEffects.Copy:DragDropEffects.None;
    DragDrop += (_,e) => Drop((string[])e.Data!.GetData(DataFormats.FileDrop)!, PointToClient(new(e.X,e.Y)));
    // Skipped when the destination box has focus, so Ctrl+V still pastes text there.
    KeyDown += (_,e) => { if (e.Control && e.KeyCode==Keys.V && !dst.Focused && Clipboard.ContainsFileDropList())
      { AddSrc(Clipboard.GetFileDropList().Cast<string>()); e.Handled=true; } };
    tick.Tick += (_,_) => Progress(cur);
    info.DoubleClick += (_,_) => { if (cur==null && lastDst!=null && Directory.Exists(lastDst)) Process.Start("explorer.exe","\"" + lastDst + "\""); };
    // A confirmed close cancels the run and opens the Gate; the settings are saved unless the
    // close was cancelled.
    FormClosing += (_,e) => { if (cur!=null) { if (Confirm && MessageBox.Show(this,"コピーの途中です。止めて閉じますか？（途中のファイルは残りません）",Text,MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK) { e.Cancel=true;return;} cur.Cts.Cancel(); cur.Gate.Set(); }
              SaveConf(); };

    // Any load failure leaves the default conf in place.
    try { conf = Logic.Load(File.Exists(ConfPath)?File.ReadAllText(ConfPath):""); } catch(Exception) { }
    conflict.SelectedIndex=(int)conf.Conflict; verify.Checked=conf.Verify; move.Checked=conf.Move;
    // Recent[0] is the most recent destination and pre-fills the box.
    dst.Items.AddRange(conf.Recent.ToArray()); if (conf.Recent.Count>0) dst.Text=conf.Recent[0];
    SendToLabel();
    AddSrc(initial??new string[0]); Ready();
    Shown += (_,_) => { if (srcList.Items.Count>0 && dst.Text.Length>0) start.Focus(); }; // ENTER で開始
  }

    /// <summary>
    /// The duplicate check ignores case, so "C:\A" and "c:\a" count as one entry.
    /// </summary>
    public void AddSrc(IEnumerable<string> paths) { foreach (var p in paths) if (!srcList.Items.Cast<string>().Contains(p,StringComparer.OrdinalIgnoreCase)) srcList.Items.Add(p); Ready(); }
    void Drop(string[] ps, Point at) { if (ps==null || ps.Length==0) return;
      // folder dropped on the destination box → put it there
      var dr = dst.RectangleToScreen(dst.ClientRectangle); dr.Inflate(0,6);
      // The destination rectangle is widened 6 px up and down. Only a single folder dropped inside
      // it becomes the destination; everything else becomes a source.
      if (ps.Length==1 && Directory.Exists(ps[0]) && dr.Contains(PointToScreen(at))) { dst.Text=ps[0]; return; }
      AddSrc(ps); }
    List<string> Srcs() => srcList.Items.Cast<string>().ToList();
    /// <summary>
    /// Does nothing during a run. Substring(2) drops the symbol and space from the button text, for
    /// example "▶ コピー開始" becomes "コピー開始".
    /// </summary>
    public void Ready() { if (cur!=null) return;
        var why = Logic.Problem(Srcs(), dst.Text.Trim());
        status.Text = why.Length>0 ? why : $"{srcList.Items.Count} 個を「{dst.Text.Trim()}」へ。「{start.Text.Substring(2)}」を押してください";
    }
    public void Go(List<Item>? again) {
      if (cur!=null) return;
      // A retry goes back to the previous target. Trailing backslashes are cut, so "D:\data\"
      // becomes "D:\data".
      var target = again!=null ? lastDst! : dst.Text.Trim().TrimEnd('\\');

      // A bare drive such as "D:", including "D:\" after trimming, becomes "D:\" so it names the
      // drive root.
      if (target.Length==2 && target[1]==':') target+='\\';

        var srcs = Srcs();

        // Retries skip validation because their items come from an earlier run.
        var problem = again!=null ? "" : Logic.Problem(srcs, target);
        if (problem.Length>0) { status.Text=problem; SystemSounds.Beep.Play(); if (target.Length==0) dst.Focus(); return; }

        if (again==null && !Directory.Exists(Logic.Long(target))) {
          if (Confirm && MessageBox.Show(this,$"「{target}」はまだありません。作ってコピーしますか？",Text,MessageBoxButtons.OKCancel)!=DialogResult.OK) return;
          try { Directory.CreateDirectory(Logic.Long(target)); } catch(Exception ex) { status.Text="コピー先を作れません: "+Logic.Why(ex.HResult,ex.Message); return; }
        }

        // The chosen options are stored and saved before the run starts.
        conf.Conflict=(Conflict)conflict.SelectedIndex; conf.Verify=verify.Checked; conf.Move=move.Checked;
        // After Remember updates Recent, the drop-down is rebuilt from it.
        Logic.Remember(conf, target); SaveConf(); dst.Items.Clear(); dst.Items.AddRange(conf.Recent.ToArray()); dst.Text=target;

        var c=new Copier(new Opt { Conflict=conf.Conflict, Verify=conf.Verify, Move=conf.Move });
        cur=c; lastDst=target;
        // Clears the last run's failures and stall tracking; the info text covers the time spent
        // planning.
        Busy(true); moved=DateTime.UtcNow; seen=-1; fails.Items.Clear(); info.Text="ファイルを数えています…"; bar.Value=0; began=DateTime.UtcNow; beganDone=0;
        SetThreadExecutionState(ES_CONTINUOUS|ES_SYSTEM_REQUIRED); // 実行中はスリープ断り
        // Plans, checks free space and copies off the UI thread; any exception becomes a one-entry
        // failed Result.
        Task.Run(() => {
        List<Item> src;
        List<Item> fall = new();
        Result result;
        try {
          src = again ?? Copier.Plan(srcs, target, fall);
          // Clearing Done on the failed items makes Run process them again; the items that worked
          // are not in this list.
          if (again!=null) foreach (var x in again) x.Done=false; // retry: redo the failed, keep the rest

          long total = src.Sum(x=>x.Size);
          string? warn = null;

          // The space check is skipped only for a move where every source is on the target's
          // volume; errors while reading free space are ignored.
          if (!c.Options.Move || !srcs.All(s=>Logic.SameVolume(s,target)))
            try { var free=new DriveInfo(Path.GetPathRoot(target)!).AvailableFreeSpace; if (total>free)
                warn=$"コピー先の空きが足りないかもしれません（要る {Logic.Bytes(total)}・空き {Logic.Bytes(free)}）。同じファイルは飛ばすので、足りることもあります。続けますか？"; } catch(Exception) { }

          // Invoke blocks the worker until the user answers the prompt on the UI thread.
          if (warn!=null && Confirm && (DialogResult)Invoke(new Func<DialogResult>(() => MessageBox.Show(this,warn,Text,MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)))!=DialogResult.OK)
            result=new Result { Canceled=true };
          else {
            // began is reset here so the time spent planning and prompting does not lower the
            // speed.
            BeginInvoke(new Action(()=>{ began=DateTime.UtcNow; tick.Start(); }));
            result=c.Run(src, fall, target);
          }
        } catch(Exception ex) {
          result=new Result();
          // The error is charged to the first source, or to "" when there were none.
          result.Failed.Add(new Item { Src=srcs.FirstOrDefault()??"", Error=Logic.Why(ex.HResult,ex.Message) });
        }
          BeginInvoke(new Action(() => Done(result)));
        });
    }
    /// <summary>
    /// b true locks the inputs and enables pause and stop; false does the reverse and keeps retry
    /// off until Done decides.
    /// </summary>
    void Busy(bool b) { start.Enabled=!b; pause.Enabled=stop.Enabled=b; skip.Visible=false; pause.Text="⏸ 一時停止"; retry.Enabled=false; srcList.Enabled=dst.Enabled=conflict.Enabled=move.Enabled=verify.Enabled=!b; AllowDrop=!b; }

    void Progress(Copier? c) { if (c==null) return;
      // tot is at least 1, so an empty job does not divide by zero.
      long done=Interlocked.Read(ref c.Done), tot=Math.Max(1,c.Total);
      // For example done 250 and tot 1000 give 250 of 1000; Min keeps the value in range if done
      // passes tot.
      bar.Value=(int)Math.Min(bar.Maximum, done*bar.Maximum/tot);
      var pct=(int)(done*100L/tot);
      Text=pct+"% ネココピー";
      var elapsed=(DateTime.UtcNow-began).TotalSeconds;
      // Speed stays 0 for the first half second, and only counts bytes since began.
      var bps=elapsed>.5 ? (done-beganDone)/elapsed : 0.0;
      // While paused, moved keeps being refreshed so the pause is not taken for a stall.
      if (!c.Gate.IsSet) { info.Text=$"一時停止中（{pct}%）。「続ける」で再開します"; moved=DateTime.UtcNow; return; }
      if (done!=seen) { seen=done; moved=DateTime.UtcNow; skip.Visible=false; }
      else if ((DateTime.UtcNow-moved).TotalSeconds>=30) skip.Visible=true;   // 30 秒進まなかったらスキップボタン
      // The byte figures are divided by c.Passes while the percentage uses the raw counts; Index
      // is capped at Count.
      info.Text = $"{pct}%　{Math.Min(c.Index,c.Count)} / {c.Count} ファイル　{Logic.Bytes(done/c.Passes)} / {Logic.Bytes(tot/c.Passes)}　{Logic.Speed(bps)}　{Logic.Eta(done-beganDone, tot-beganDone, elapsed)}\n"
        + (c.Phase=="確かめ"?"確かめ中: ":"") + Path.GetFileName(c.Current);
    }

    void Done(Result r) {
      // cur is kept in c before it is cleared so its options can still be read below;
      // ES_CONTINUOUS alone lets the system sleep again.
      tick.Stop(); var c=cur; cur=null; Busy(false); SetThreadExecutionState(ES_CONTINUOUS);
      Text="ネココピー"; last=r; lastFailed=r.Failed;
      foreach (var f in r.Failed) fails.Items.Add(new ListViewItem(new[]{f.Src,f.Error}){Tag=f.Src, ForeColor=Color.Firebrick});
      retry.Enabled=r.Failed.Count>0;
      bar.Value = r.Canceled ? bar.Value : bar.Maximum;   // 途中で止めたら止まった所で止める（どこかを 100% と誤解させない）
      var verb = (c!=null && c.Options.Move) ? "移動" : "コピー";
      var txt = (r.Canceled?"止めました。":r.Full?"コピー先の空きが無くなったので止めました。":"終わりました。")+verb+" "+r.Copied+" 件（"+Logic.Bytes(r.Bytes)+"）";
      if (r.Same>0) txt+="・同じなので飛ばした "+r.Same;
      if (r.Skipped>0) txt+="・飛ばした "+r.Skipped;
      if (r.Renamed>0) txt+="・名前を変えて残した "+r.Renamed;
      if (r.Failed.Count>0) txt+="・失敗 "+r.Failed.Count;
      // For example 125 seconds shows as "2分5秒"; the average speed is added only when bytes were
      // written.
      if (r.Seconds>=1) txt += "　" + (r.Seconds<60 ? (int)r.Seconds+"秒" : (int)(r.Seconds/60)+"分"+(int)(r.Seconds%60)+"秒") + (r.Bytes>0?"（平均 "+Logic.Speed(r.Bytes/r.Seconds)+"）":"");
      if (c!=null && c.Options.Verify && r.Copied>0 && !r.Canceled) txt+="　中身も確かめました";
      info.Text=txt;
      status.Text = r.Failed.Count>0 ? "うまくいかなかったファイルは下に。原因を直して「失敗だけやり直す」" : "🐾 "+(r.Canceled?"途中までのファイルはそのまま使えます（書きかけは残しません）":"ダブルクリックでコピー先を開けます");
      // The taskbar button flashes only when the window does not have focus.
      if (!r.Canceled) { SystemSounds.Asterisk.Play(); if (!ContainsFocus) FlashWindow(Handle, true); }
      Trim(); Finished?.Invoke(r);
    }

    /// <summary>
    /// Creates the settings folder if needed; write errors are ignored.
    /// </summary>
    public void SaveConf() { try { Directory.CreateDirectory(Path.GetDirectoryName(ConfPath)!); File.WriteAllText(ConfPath,Logic.Save(conf)); } catch(Exception) { } }
    /// <summary>
    /// Creates the shortcut through WScript.Shell by late binding, releases both COM objects, and
    /// refreshes the button label whether or not it worked.
    /// </summary>
    public void ToggleSendTo() { try { if (File.Exists(SendToPath)) { File.Delete(SendToPath); status.Text="「送る」から外しました"; }
        else { var t=Type.GetTypeFromProgID("WScript.Shell")!; var sh=Activator.CreateInstance(t)!;
               var lk=t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[]{SendToPath})!;
               var lt=lk.GetType();
               lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, lk, new object[]{Application.ExecutablePath});
               lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, lk, new object[]{"ネココピーで速くコピー"});
               lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, lk, null);
               Marshal.FinalReleaseComObject(lk); Marshal.FinalReleaseComObject(sh);
               status.Text="入れました。エクスプローラーでファイルを右クリック →「送る」→「ネココピー」（Windows 11 は「その他のオプションを確認」の中）"; }
    } catch(Exception ex) { status.Text="「送る」に入れられませんでした: "+ex.Message; } SendToLabel(); }
    void SendToLabel() => sendTo.Text = File.Exists(SendToPath) ? "「送る」から外す" : "右クリックの「送る」に入れる";
}
