/*
 * Turns dropped files and folders into a flat list of Items and then copies or moves them one by
 * one, keeping progress in shared fields that another thread can read and steer. Plan walks each
 * source, putting every folder ahead of its contents, and sends anything it can't read to a
 * separate failure list. Run creates all folders first, copies each file through One and restores
 * folder times at the end. One writes into a temporary file next to the destination, hashing it
 * with MD5 as it goes, and can read it back to compare before Put puts it in place. Gate pauses
 * the copy, Cts cancels it, and SkipNow gives up the current file; all three are checked only
 * between 1 MiB chunks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace NekoCopy;

class Opt { public Conflict Conflict; public bool Verify, Move; }

/// <summary>A file or folder (Dir) to copy, and where to. Failed items carry all that a retry needs.</summary>
class Item { public string Src="", Dst="", Error=""; public long Size; public bool Done, Dir; public DateTime Time; }

class Result { public bool Canceled, Full; public int Copied, Same, Skipped, Renamed; public long Bytes; public double Seconds; public List<Item> Failed = new(); }

class Copier
{
    public readonly Opt Options;
    /// <summary>
    /// Starts set, so copying runs; resetting it blocks Pump after its next read.
    /// </summary>
    public readonly ManualResetEventSlim Gate = new(true);
    public readonly CancellationTokenSource Cts = new();
    /// <summary>
    /// Done grows as Pump adds bytes and is reset from Run on a retry; both count each byte Passes
    /// times.
    /// </summary>
    public long Done, Total;
    /// <summary>
    /// Set from outside and cleared by Pump once it has acted, so one request skips one file.
    /// </summary>
    public volatile bool SkipNow;
    public int Index, Count;
    /// <summary>With Verify the read-back counts in Done and Total too.</summary>
    public int Passes => Options.Verify ? 2 : 1;
    public string Phase = "", Current = "";
    /// <summary>
    /// One buffer serves both the copy and the read-back, so only one copy may run at a time.
    /// </summary>
    private readonly byte[] buf = new byte[1 << 20];

    public Copier(Opt o) { Options=o; }

    /// <summary>A file goes to target\name, a folder whole with its folders, empty ones too. What can't be read goes into fall.</summary>
    public static List<Item> Plan(List<string> srcs, string target, List<Item> fall) {
      var list=new List<Item>();
      foreach (var s in srcs) { var to=Path.Combine(target, Path.GetFileName(s));
        if (File.Exists(Logic.Long(s))) list.Add(new Item { Src=s, Dst=to, Size=new FileInfo(Logic.Long(s)).Length });
        else if (Directory.Exists(Logic.Long(s))) Walk(s, to, list, fall);
        else fall.Add(new Item { Src=s, Dst=to, Error=Logic.Why(2,"") }); }
      return list; }
    static void Walk(string dir, string to, List<Item> list, List<Item> fall) {
      // The folder goes in before its files and subfolders, so Run creates parents first; its time
      // is kept to restore after the files are written.
      var d=new DirectoryInfo(Logic.Long(dir)); var it=new Item { Src=dir, Dst=to, Dir=true, Time=d.LastWriteTimeUtc }; list.Add(it);
      // If listing fails, the folder stays in list and also goes to fall; entries already added
      // stay.
      try { foreach (var f in d.GetFiles()) list.Add(new Item { Src=Path.Combine(dir,f.Name), Dst=Path.Combine(to,f.Name), Size=f.Length });
            foreach (var s in d.GetDirectories()) Walk(Path.Combine(dir,s.Name), Path.Combine(to,s.Name), list, fall); }
      catch(Exception ex) { it.Error=Logic.Why(ex.HResult,ex.Message); fall.Add(it); }
    }

    public Result Run(List<Item> items, List<Item> fall, string target) {
      var r=new Result(); var sw=Stopwatch.StartNew(); r.Failed.AddRange(fall);
      var dirs=items.Where(x=>x.Dir).ToList(); var files=items.Where(x=>!x.Dir && !x.Done).ToList();
      // Only files not yet Done are counted, so a retry Run skips finished ones. Two files of 10
      // and 30 bytes with Verify give Total = 40 × 2 = 80.
      Count=files.Count; Total=files.Sum(x=>x.Size)*Passes;
      foreach (var d in dirs) try { Directory.CreateDirectory(Logic.Long(d.Dst)); } catch(Exception ex) { Fail(r,d,Logic.Why(ex.HResult,ex.Message)); }
      for (Index=1; Index<=Count && !Cts.IsCancellationRequested && !r.Full; Index++) {
        // start lets a retry or a finished file set Done exactly, whatever partial progress was
        // added.
        var x=files[Index-1]; Current=x.Src; var start=Interlocked.Read(ref Done);
        // A file in use (32 or 33) is tried up to three times, waiting 1 s and then 3 s; WaitOne
        // returns true on cancel, which ends the wait early.
        for (var tries=0;;tries++) {
          try { One(x, r, Options.Move && Logic.SameVolume(x.Src,target)); }
          // 使用中: 1秒後・3秒後にもう一度。待つ間に止められたら諦める
          catch(IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33 && tries<2) { Interlocked.Exchange(ref Done,start); if (Cts.Token.WaitHandle.WaitOne(tries==0?1000:3000)) break; continue; }
          catch(OperationCanceledException) when (Cts.IsCancellationRequested) { }
          catch(OperationCanceledException) { Fail(r,x,"このファイルを飛ばしました（「このファイルを飛ばす」）"); }
          catch(Exception ex) { Fail(r,x,Logic.Why(ex.HResult,ex.Message)); r.Full=(ex.HResult & 0xFFFF) is 39 or 112; }
          break;
        }
        // Same, skipped and failed files also advance Done by their full share, so the bar still
        // reaches Total.
        x.Done=true; Interlocked.Exchange(ref Done, start+x.Size*Passes);
      }
      // フォルダの日時は中身を書いた後に、深い方から。移動なら空になった元フォルダを片付ける
      foreach (var d in dirs.OrderByDescending(x=>x.Dst.Length)) try {
          Directory.SetLastWriteTimeUtc(Logic.Long(d.Dst), d.Time);
          if (Options.Move) Directory.Delete(Logic.Long(d.Src));
        } catch(Exception) { } // 空でない元は残す
      r.Canceled=Cts.IsCancellationRequested; r.Seconds=sw.Elapsed.TotalSeconds; return r;
    }
    void Fail(Result r, Item x, string why) { x.Error=why; r.Failed.Add(x); }

    /// <summary>Decides by Opt.Conflict: equal size and write times within 2 s are Same (FAT keeps 2-second times), except with Overwrite.</summary>
    Act Decide(FileInfo src, string dst) {
      var d=new FileInfo(Logic.Long(dst)); if (!d.Exists || Options.Conflict==Conflict.Overwrite) return Act.Copy;
      if (d.Length==src.Length && Math.Abs((d.LastWriteTimeUtc-src.LastWriteTimeUtc).TotalSeconds)<=2) return Act.Same;
      // With Newer, equal times but different sizes lead to Copy; only a strictly newer
      // destination is skipped.
      return Options.Conflict switch { Conflict.Newer => d.LastWriteTimeUtc>src.LastWriteTimeUtc ? Act.Skip : Act.Copy, Conflict.Skip => Act.Skip, _ => Act.Rename };
    }
    /// <summary>
    /// "a.txt" becomes "a (2).txt", then "a (3).txt", and so on until a name is free.
    /// </summary>
    static string Free(string p) { for (var i=2;;i++) { var q=Path.Combine(Path.GetDirectoryName(p)!, $"{Path.GetFileNameWithoutExtension(p)} ({i}){Path.GetExtension(p)}"); if (!File.Exists(Logic.Long(q))) return q; } }

    void One(Item x, Result r, bool rename) {
      var src=new FileInfo(Logic.Long(x.Src)); var to=x.Dst; Phase="コピー";
      var act=Decide(src, to);
      if (act==Act.Same) { r.Same++; return; }
      if (act==Act.Skip) { r.Skipped++; return; }
      if (act==Act.Rename) to=Free(to);
      if (rename) Put(src.FullName, to); // 同じドライブの移動は名前を変えるだけ
      else {
        // The temporary file sits beside the destination, so the final move stays on one volume
        // and to never holds half a file.
        var tmp=Logic.Long(to+".nekocopy");
        try {
          using (var md5=MD5.Create()) {
            using (var i=new FileStream(src.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var o=new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) Pump(i, o, md5);
            // The read-back passes no output stream, so it only hashes, and its bytes add to Done,
            // matching Passes = 2.
            if (Options.Verify) { Phase="確かめ"; using var back=MD5.Create(); using (var v=File.OpenRead(tmp)) Pump(v, null, back);
              if (!back.Hash.SequenceEqual(md5.Hash)) throw new IOException("書いた中身が元と違います（MD5）"); }
          }
          File.SetLastWriteTimeUtc(tmp, src.LastWriteTimeUtc); File.SetCreationTimeUtc(tmp, src.CreationTimeUtc);
          Put(tmp, to);
        } finally { try { File.Delete(tmp); } catch(Exception) { } } // 書きかけは残さない
        // Bytes counts only real copies; a same-volume move by renaming adds nothing.
        File.SetAttributes(Logic.Long(to), src.Attributes); r.Bytes+=src.Length;
        // A read-only source is cleared first, or Delete would fail.
        if (Options.Move) { File.SetAttributes(src.FullName, FileAttributes.Normal); src.Delete(); }
      }
      r.Copied++; if (act==Act.Rename) r.Renamed++;
    }
    /// <summary>Replaces an old destination (read-only too) with a whole file.</summary>
    static void Put(string from, string to) { var d=Logic.Long(to); if (File.Exists(d)) { File.SetAttributes(d, FileAttributes.Normal); File.Delete(d); } File.Move(from, d); }

    /// <summary>Copies in chunks; between them waits on Gate, stops on Cts and gives up the file on SkipNow.</summary>
    void Pump(Stream from, Stream? to, HashAlgorithm h) { int n;
      while ((n=from.Read(buf,0,buf.Length))>0) {
        // Pausing and cancelling take effect only after a chunk has been read.
        Gate.Wait(); Cts.Token.ThrowIfCancellationRequested();
        if (SkipNow) { SkipNow=false; throw new OperationCanceledException(); }
        to?.Write(buf,0,n); h.TransformBlock(buf,0,n,null,0); Interlocked.Add(ref Done,n); }
      // Finishing with zero bytes makes Hash available for the comparison in One.
      h.TransformFinalBlock(buf,0,0); }
}
