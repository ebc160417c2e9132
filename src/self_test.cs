/*
 * Runs an end-to-end check of the copy window: it builds a scratch tree under the folder given in
 * args[1], opens the App form off-screen, and drives it through a series of runs. Each run is
 * started with Go and awaited by pumping the message loop until the Finished callback fills
 * result. All runs share one source and destination tree, so each scenario expects the files the
 * earlier ones left behind. Check prints an OK or NG line and counts failures in ng. At the end it
 * saves a screenshot of a staged progress view, deletes the tree and returns ng as the exit code.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;

namespace NekoCopy {
    // 画面を出した状態で通す
    internal static class SelfTest {
        /// <summary>
        /// Number of failed checks so far; Run returns it, so zero means everything passed.
        /// </summary>
        static int ng;
        static void Check(bool c, string what) { Console.WriteLine((c ? "OK " : "NG ") + what); if (!c) ng++; }

        /// <summary>
        /// Every file call here goes through the path from Logic.Long, as in Clean and SameBytes.
        /// The timestamp is set back by minutesAgo, so 5 versus 120 decides which side counts as
        /// newer in the conflict checks.
        /// </summary>
        static void Write(string p, string text, int minutesAgo) {
            p = Logic.Long(p);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            File.SetLastWriteTime(p, DateTime.Now.AddMinutes(-minutesAgo));
        }
        /// <summary>
        /// Writes mb blocks of 1 MiB (200 gives 200 MiB) of pseudo-random bytes, with the fixed
        /// seed 7 so every run produces the same content.
        /// </summary>
        static void Big(string p, int mb) {
            var buf = new byte[1024 * 1024];
            var rnd = new Random(7);
            using (var fs = File.Create(p)) for (var i = 0; i < mb; i++) { rnd.NextBytes(buf); fs.Write(buf, 0, buf.Length); }
        }

        /// <summary>
        /// Polls every 5 ms while calling Application.DoEvents, so UI-thread work such as the
        /// Finished callback can run during the wait. On timeout it returns quietly, and the
        /// caller's next Check sees what state was reached.
        /// </summary>
        static void Wait(Func<bool> done, int ms = 60000) {
            var w = Stopwatch.StartNew();
            while (!done() && w.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(5); }
        }

        /// <summary>
        /// Attributes are reset first because the read-only test file would otherwise make the
        /// recursive delete fail.
        /// </summary>
        static void Clean(string root) {
            var r = Logic.Long(root);
            if (!Directory.Exists(r)) return;
            foreach (var f in Directory.EnumerateFiles(r, "*", SearchOption.AllDirectories))
                File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(r, true);
        }

        /// <summary>
        /// Returns false when b is missing; otherwise it reads both files fully into memory and
        /// compares every byte.
        /// </summary>
        static bool SameBytes(string a, string b) {
            return File.Exists(Logic.Long(b)) && File.ReadAllBytes(Logic.Long(a)).SequenceEqual(File.ReadAllBytes(Logic.Long(b)));
        }

        public static int Run(string[] args) {
            var sw = Stopwatch.StartNew();
            // args[1] must be present; both the scratch tree and the screenshot go under it.
            var root = Path.Combine(args[1], "nekocopy_test");
            // Removes leftovers from an earlier run so the copy counts below start from a known
            // state.
            Clean(root);
            var src = Path.Combine(root, "元", "写真");
            var dst = Path.Combine(root, "先");
            // Three levels of 80 characters plus the folder names push the full destination path past
            // 260, while each name stays under Linux's 255 bytes.
            var deep = "深い\\" + new string('あ', 80) + "\\" + new string('い', 80) + "\\" + new string('う', 80) + ".txt"; // コピー先は260超え

            // The source holds seven files plus an empty folder. Against the destination seeded
            // below, the first run should copy five (新, 変更, the deep file, 読み取り専用, 大きい), find 同じ
            // the same and skip 先が新しい.
            Write(Path.Combine(src, "新.txt"), "new", 5);
            Write(Path.Combine(src, "sub\\変更.txt"), "changed!", 5);
            Write(Path.Combine(src, "同じ.txt"), "same", 60);
            Write(Path.Combine(src, "先が新しい.txt"), "old src", 120);
            Write(Path.Combine(src, deep), "long", 5);
            Directory.CreateDirectory(Path.Combine(src, "空のフォルダ"));
            Directory.SetLastWriteTime(Path.Combine(src, "空のフォルダ"), new DateTime(2020, 1, 2, 3, 4, 6)); // フォルダの日時もそのまま写す
            Write(Path.Combine(src, "読み取り専用.txt"), "ro", 5);
            File.SetAttributes(Path.Combine(src, "読み取り専用.txt"), FileAttributes.ReadOnly);
            Big(Path.Combine(src, "大きい.bin"), 200); // 確かめ付きでも時間が見える大きさ

            // Seeds the destination at 先\写真, where the copied 写真 folder lands. 変更 is older than
            // its source, so it is overwritten; 先が新しい is newer, so it is kept.
            Write(Path.Combine(dst, "写真\\sub\\変更.txt"), "old", 120);
            Write(Path.Combine(dst, "写真\\同じ.txt"), "same", 60);
            Write(Path.Combine(dst, "写真\\先が新しい.txt"), "newer dst", 5);
            // Copies the exact source time, since two separate Write calls would read DateTime.Now
            // at slightly different moments and the file would no longer count as the same.
            File.SetLastWriteTime(Path.Combine(dst, "写真\\同じ.txt"), File.GetLastWriteTime(Path.Combine(src, "同じ.txt")));

            // Keeps the config and the SendTo shortcut inside root, so Clean removes them and
            // later checks read the config written there.
            App.ConfPath = Path.Combine(root, "conf.txt");
            App.SendToPath = Path.Combine(root, "SendTo", "ネココピー.lnk");
            Directory.CreateDirectory(Path.GetDirectoryName(App.SendToPath));

            sw.Restart();
            var app = new App(new[] { src });
            app.StartPosition = FormStartPosition.Manual;
            // Far off-screen and out of the taskbar, so the window is real but not in view during
            // the run.
            app.Location = new Point(-5000, -5000);
            app.ShowInTaskbar = false;
            app.Confirm = false;
            app.Show();
            // Lets pending startup messages run before the start-up time is printed.
            Application.DoEvents();
            Console.WriteLine("起動まで " + sw.ElapsedMilliseconds + " ms");
            Check(app.srcList.Items.Count == 1 && app.conflict.SelectedIndex == (int)Conflict.Newer && app.verify.Checked, "起動の引数（送る）が元に入る・既定は「新しい時だけ」「確かめる」");

            // ── 自分の中へはことわる
            app.dst.Text = Path.Combine(src, "中");
            // A destination inside the source must be refused; cur staying null shows that no run
            // began.
            app.Go(null);
            Check(app.cur == null && app.status.Text.Contains("自分の中"), "自分の中へはことわる");
            // 先が空・元が空もことわる
            app.dst.Text = "";
            app.Go(null);
            // Saved now, because the next Go replaces the status text.
            var noDst = app.cur == null && app.status.Text.Contains("先が空");
            app.srcList.Items.Clear();
            app.dst.Text = dst;
            app.Go(null);
            Check(noDst && app.cur == null && app.status.Text.Contains("元が空"), "先が空・元が空ならことわる");
            app.AddSrc(new[] { src });
            app.dst.Text = dst;
            Result result = null;
            // Each scenario sets result back to null before Go, so Wait only ends on the run it
            // started.
            app.Finished = r => result = r;

            // ── 一度目: 新規5・同じ1・先が新しい1
            var t0 = Stopwatch.StartNew();
            app.Go(null);
            Wait(() => result != null);
            Check(result != null && result.Copied == 5 && result.Same == 1 && result.Skipped == 1 && result.Failed.Count == 0,
                "コピー5・同じ1・先が新しいので飛ばす1（" + app.info.Text + "）");
            // Math.Max keeps the speed from dividing by zero when the reported seconds are 0.
            if (result != null) Console.WriteLine("200MB を確かめ付きで " + t0.ElapsedMilliseconds + " ms（" + Logic.Speed(result.Bytes / Math.Max(0.001, result.Seconds)) + "）");

            var back = Path.Combine(dst, "写真");
            Check(File.ReadAllText(Path.Combine(back, "sub\\変更.txt")) == "changed!" && File.ReadAllText(Path.Combine(back, "先が新しい.txt")) == "newer dst", "古い物は上書き・先が新しい物は残す");
            Check(SameBytes(Path.Combine(src, "大きい.bin"), Path.Combine(back, "大きい.bin")), "200MB が1バイトも違わない");
            Check(File.GetLastWriteTimeUtc(Path.Combine(back, "新.txt")) == File.GetLastWriteTimeUtc(Path.Combine(src, "新.txt")), "更新日時をそのまま");
            Check(File.Exists(Path.Combine(back, "読み取り専用.txt")) && (File.GetAttributes(Path.Combine(back, "読み取り専用.txt")) & FileAttributes.ReadOnly) != 0, "読み取り専用もそのまま");
            Check(File.Exists(Logic.Long(Path.Combine(back, deep))), "260文字を超える長いパス");
            Check(Directory.Exists(Path.Combine(back, "空のフォルダ")) && Directory.GetLastWriteTime(Path.Combine(back, "空のフォルダ")) == new DateTime(2020, 1, 2, 3, 4, 6), "空のフォルダも作り、フォルダの日時もそのまま");
            // No file with the .nekocopy extension may remain anywhere under the destination.
            Check(!Directory.EnumerateFiles(Logic.Long(dst), "*.nekocopy", SearchOption.AllDirectories).Any(), "仮の名前のファイルは残らない");
            Check(Logic.Load(File.ReadAllText(App.ConfPath)).Recent.FirstOrDefault() == dst, "先を履歴に");

            // ── すぐもう一度: 全部「同じ」（新しさと大きさが同じ）→ 飛ばす
            result = null;
            app.Go(null);
            Wait(() => result != null);
            // Same is 6: the five files just copied plus the original 同じ. 先が新しい is still newer at
            // the destination, so it is skipped again.
            Check(result.Copied == 0 && result.Same == 6 && result.Skipped == 1, $"もう一度: 全部「同じ」で飛ばす（{result.Same}）");

            // ── 変えてもう一度。「両方残す」では元の名前を変えず、別の名前で作る
            Write(Path.Combine(src, "新.txt"), "new2", 1);
            app.conflict.SelectedIndex = (int)Conflict.Rename;
            result = null;
            app.Go(null);
            Wait(() => result != null);
            Check(result.Renamed == 2 && File.Exists(Path.Combine(back, "先が新しい (2).txt")) && File.ReadAllText(Path.Combine(back, "新 (2).txt")) == "new2" && File.ReadAllText(Path.Combine(back, "新.txt")) == "new", $"両方残す: 新 (2).txt（{app.info.Text}）");

            // ── 止める。書きかけは消える
            app.conflict.SelectedIndex = (int)Conflict.Overwrite;
            // Verify is off so the 200 MiB file moves fast enough to reach the 40 MiB mark.
            app.verify.Checked = false;
            result = null;
            app.Go(null);
            Wait(() => app.cur != null && Interlocked.Read(ref app.cur.Done) > 40L * 1024 * 1024 || result != null);
            // Gate.Set follows Cancel so a worker held at a closed gate is released as well.
            if (app.cur != null) { app.cur.Cts.Cancel(); app.cur.Gate.Set(); }
            Wait(() => result != null);
            Check(result.Canceled && !Directory.EnumerateFiles(Logic.Long(dst), "*.nekocopy", SearchOption.AllDirectories).Any(), "止めると書きかけは消える（" + app.info.Text + "）");
            // A cancelled overwrite must leave the earlier complete copy byte-identical.
            Check(SameBytes(Path.Combine(src, "大きい.bin"), Path.Combine(back, "大きい.bin")), "止めても前のファイルは壊れない");

            // ── 一時停止。動いている間に止められる速さなので、途中でゲートを閉じ、
            //    止まったまま進まないことを決められた間だけ確かめてから戻す
            result = null;
            app.Go(null);
            Wait(() => app.cur != null && Interlocked.Read(ref app.cur.Done) > 20L * 1024 * 1024 || result != null);
            if (app.cur != null) {
                app.cur.Gate.Reset();
                // Closing the gate does not stop a piece already in progress, so this waits for it
                // before taking the first reading.
                Thread.Sleep(150); // 飛んでいる1個が終わるのを待つ
                var before = app.cur.Done;
                // Used as a 400 ms pause that keeps messages flowing; the Done reading must not
                // change during it.
                Wait(() => false, 400);
                var after = app.cur.Done;
                Check(before == after && before < app.cur.Total, "一時停止で止まる");
                app.cur.Gate.Set();
            } else Check(false, "一時停止（速すぎて間に合わない）");
            Wait(() => result != null);
            // Overwrite copies all seven source files whatever their dates, so 7 is expected.
            Check(result.Copied == 7 && !result.Canceled, $"続けると最後まで（{result.Copied}）");
            // 次に開いた画面は、前のコピーの「いつも上書き」「確かめない」を覚えている
            using (var next = new App(new string[0]))
                Check(next.conflict.SelectedIndex == (int)Conflict.Overwrite && !next.verify.Checked && next.dst.Text == dst, "設定を次の起動で読み戻す");

            // ── このファイルを飛ばす: 1つだけ失敗に残して、続けて最後までやる
            result = null;
            app.Go(null);
            Wait(() => app.cur != null && Interlocked.Read(ref app.cur.Done) > 20L * 1024 * 1024 || result != null);
            // Skips the file in progress, so it ends as the one failure and the other six still
            // copy.
            if (app.cur != null) app.cur.SkipNow = true;
            Wait(() => result != null);
            Check(result.Failed.Count == 1 && result.Failed[0].Error.Contains("飛ばしました") && result.Copied == 6,
                "このファイルを飛ばす: 1つだけ飛ばして続ける（" + (result.Failed.Count > 0 ? result.Failed[0].Error : "") + "）");

            // ── 別のアプリが使っている: 1秒後・3秒後にもう一度試して、それでも使えないので失敗
            app.conflict.SelectedIndex = (int)Conflict.Overwrite;
            result = null;
            var locked = Path.Combine(src, "新.txt");
            var t = Stopwatch.StartNew();
            // FileShare.None blocks every other open of 新.txt until the run finishes. Retries
            // after 1 s and 3 s add up to at least 4000 ms.
            using (var holder = new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                app.Go(null);
                Wait(() => result != null);
            }
            Check(t.ElapsedMilliseconds >= 4000, $"使用中は1秒後・3秒後にもう一度試す（{t.ElapsedMilliseconds} ms）");
            Check(result.Failed.Count == 1 && result.Failed[0].Error.Contains("ほかのアプリ") && app.fails.Items.Count == 1 && app.retry.Enabled,
                "使用中は失敗の一覧に（" + (result.Failed.Count > 0 ? result.Failed[0].Error : "") + "）");
            // 失敗だけやり直す
            result = null;
            // The lock was released when holder was disposed, so retrying only the failed entry
            // now copies exactly one file.
            app.retry.PerformClick();
            Wait(() => result != null);
            Check(result.Copied == 1 && result.Failed.Count == 0 && app.fails.Items.Count == 0, "失敗だけやり直す: 1件");

            // ── 「飛ばす」: 元が変わっても、先にある物はそのまま
            Write(locked, "changed again", 0);
            app.conflict.SelectedIndex = (int)Conflict.Skip;
            result = null;
            app.Go(null);
            Wait(() => result != null);
            Check(result.Copied == 0 && result.Skipped == 1 && File.ReadAllText(Path.Combine(back, "新.txt")) == "new2", "飛ばす: 先にある物はそのまま");

            // ── 先がまだ無ければ作ってコピーする（ファイル1つは先の直下へ）
            var made = Path.Combine(root, "まだ無い先");
            app.srcList.Items.Clear();
            // A single file as source goes straight under the destination, which does not exist
            // yet and must be created.
            app.AddSrc(new[] { locked });
            app.dst.Text = made;
            result = null;
            app.Go(null);
            Wait(() => result != null);
            Check(result.Copied == 1 && File.ReadAllText(Path.Combine(made, "新.txt")) == "changed again", "先が無ければ作ってコピー");

            // ── 移動: 元は無くなる
            var movesrc = Path.Combine(root, "動かす");
            Write(Path.Combine(movesrc, "a\\1.txt"), "1", 5);
            Write(Path.Combine(movesrc, "2.txt"), "2", 5);
            var movedst = Path.Combine(root, "移動先");
            Directory.CreateDirectory(movedst);
            app.srcList.Items.Clear();
            app.AddSrc(new[] { movesrc });
            app.dst.Text = movedst;
            app.move.Checked = true;
            result = null;
            t0.Restart();
            app.Go(null);
            Wait(() => result != null);
            // After a move the source folder must be gone and its tree rebuilt under 移動先\動かす.
            Check(result.Copied == 2 && !Directory.Exists(movesrc) && File.ReadAllText(Path.Combine(movedst, "動かす\\a\\1.txt")) == "1", $"移動: 元は無くなり先に（{t0.ElapsedMilliseconds} ms）");
            // もう一度（新しいのだけ足す）: 1件コピー・元フォルダは空なので片付ける
            Write(Path.Combine(movesrc, "a\\3.txt"), "3", 5);
            result = null;
            app.Go(null);
            Wait(() => result != null);
            // The second move adds only 3.txt, keeps the 2.txt moved earlier and removes the
            // emptied source folder again.
            Check(result.Copied == 1 && !Directory.Exists(movesrc) && File.Exists(Path.Combine(movedst, "動かす\\a\\3.txt")) && File.Exists(Path.Combine(movedst, "動かす\\2.txt")), "移動: 中身を足して、空の元フォルダは片付ける");
            app.move.Checked = false;

            // ── 「送る」: Windows の送るに入れる・外す
            // WScript.Shell（COM）は Windows にしか無いので、Windows でだけ確かめる
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
            // Called twice: the first call must create the shortcut and the second must remove it.
            app.ToggleSendTo();
            Check(File.Exists(App.SendToPath), "「送る」に入れる（" + app.status.Text + "）");
            app.ToggleSendTo();
            Check(!File.Exists(App.SendToPath), "「送る」から外す");
            }

            // Working set in MiB (1048576 bytes).
            Console.WriteLine($"メモリ {Process.GetCurrentProcess().WorkingSet64 / 1048576} MB");

            // 画面を描いて画像に残す
            app.srcList.Items.Clear();
            // From here the controls are filled by hand to stage a mid-copy view for the
            // screenshot; nothing is being copied.
            app.srcList.Items.AddRange(new object[] {
                @"D:\写真\2026年 家族旅行", @"D:\仕事\見積もり_最終版.xlsx", @"D:\動画\運動会.mp4"
            });
            app.dst.Text = @"E:\バックアップ";
            app.move.Checked = false;
            app.conflict.SelectedIndex = (int)Conflict.Newer;
            app.verify.Checked = true;
            app.start.Enabled = false;
            app.pause.Enabled = app.stop.Enabled = true;
            app.bar.Value = 620;
            app.info.Text = "62%　1,284 / 2,071 ファイル　18.4 GB / 29.6 GB　132 MB/秒　あと1分\n運動会.mp4";
            app.Text = "62% ネココピー";
            app.fails.Items.Clear();
            app.fails.Items.Add(new ListViewItem(new[] { @"D:\仕事\見積もり_最終版.xlsx", "ほかのアプリが使っています（閉じてから「失敗だけやり直す」）" }) { ForeColor = Color.Firebrick });
            app.status.Text = "コピーしています。止めても、書きかけのファイルは残りません";
            // DrawToBitmap renders the window as it is at this moment, even though it sits
            // off-screen.
            using (var bmp = new Bitmap(app.Width, app.Height)) {
                app.DrawToBitmap(bmp, new Rectangle(0, 0, app.Width, app.Height));
                bmp.Save(Path.Combine(args[1], "fast_copy.png"));
            }

            app.Confirm = false;
            app.Close();
            // Cleanup also removes the read-only file, thanks to the attribute reset in Clean.
            Clean(root);
            Console.WriteLine(ng == 0 ? "ALL OK" : "NG " + ng);
            return ng;
        }
    }

    public enum Act { Copy, Skip, Rename, Same }

    /// <summary>
    /// Members are cast to int and compared with conflict.SelectedIndex, so their order must match
    /// the order of the list's items.
    /// </summary>
    public enum Conflict { Newer, Overwrite, Skip, Rename }
}
