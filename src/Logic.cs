using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NekoCopy;

static class Logic
{
    /// <summary>The saved settings; a new file gives these defaults.</summary>
    public class Conf { public Conflict Conflict = Conflict.Newer; public bool Verify = true, Move; public List<string> Recent = new(); }

    /// <summary>In the order of enum Conflict, since App casts the index straight to it.</summary>
    public static readonly string[] ConflictNames = { "新しい時だけ上書き", "いつも上書き", "飛ばす", "両方残す（名前を変える）" };

    /// <summary>One key=value a line; a line that can't be read is passed over.</summary>
    public static Conf Load(string text) { var c = new Conf();
      foreach (var line in text.Split('\n')) { var i=line.IndexOf('='); if (i<0) continue; var v=line.Substring(i+1).TrimEnd('\r');
        switch (line.Substring(0,i)) {
          case "conflict": if (Enum.TryParse(v, out Conflict k) && Enum.IsDefined(typeof(Conflict), k)) c.Conflict=k; break; // 範囲外の数は箱に入らない
          case "verify": if (bool.TryParse(v, out var b)) c.Verify=b; break;
          case "move": if (bool.TryParse(v, out var m)) c.Move=m; break;
          case "recent": if (v.Length>0) c.Recent.Add(v); break;
        } }
      return c; }
    public static string Save(Conf c) => $"conflict={c.Conflict}\nverify={c.Verify}\nmove={c.Move}\n" + string.Concat(c.Recent.Select(r => "recent="+r+"\n"));
    /// <summary>Newest first, no repeats ignoring case, at most 10.</summary>
    public static void Remember(Conf c, string target) { c.Recent.RemoveAll(r => string.Equals(r,target,StringComparison.OrdinalIgnoreCase)); c.Recent.Insert(0,target); if (c.Recent.Count>10) c.Recent.RemoveRange(10,c.Recent.Count-10); }

    /// <summary>"" when a copy can start, else the sentence for the status line. Half-typed text must not throw.</summary>
    public static string Problem(List<string> srcs, string dst) {
      if (srcs.Count==0) return "元が空です。ファイルやフォルダをここへドラッグしてください";
      if (dst.Length==0) return "先が空です。コピー先のフォルダを入れてください";
      try { var d=Full(dst);
        if (srcs.Select(Full).Any(s => d.Equals(s,StringComparison.OrdinalIgnoreCase) || d.StartsWith(s+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))
          return "先が元と同じか、元のフォルダの中です。自分の中へはコピーできません";
      } catch(Exception) { } // 打ちかけのパスは、ここでは咎めない
      return ""; }
    static string Full(string p) => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>Windows' long form (\\?\, \\?\UNC\) so paths past 260 characters work; unchanged where the separator is not '\'.</summary>
    public static string Long(string p) { if (Path.DirectorySeparatorChar!='\\' || p.StartsWith(@"\\?\")) return p;
      var f=Path.GetFullPath(p); return f.StartsWith(@"\\") ? @"\\?\UNC\"+f.Substring(2) : @"\\?\"+f; }

    /// <summary>A short reason from the Win32 code in the low 16 bits of an HResult; otherwise the message.</summary>
    public static string Why(int hresult, string message) => (hresult & 0xFFFF) switch {
      32 or 33 => "ほかのアプリが使っています（閉じてから「失敗だけやり直す」）",
      5 => "アクセスが拒まれました（権限が無いか、読み取り専用です）",
      39 or 112 => "コピー先の空きがありません",
      2 or 3 => "見つかりません（消されたか、名前が変わりました）",
      206 => "名前かパスが長すぎます",
      _ => message };

    public static bool SameVolume(string a, string b) => string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    /// <summary>In steps of 1024: 512 B, 1.5 KB, 132 MB, 18.4 GB.</summary>
    public static string Bytes(long n) { double v=n; var u=0; while (v>=1024 && u<4) { v/=1024; u++; }
      return (u==0 || v>=100 ? v.ToString("0") : v.ToString("0.#")) + " " + new[]{ "B","KB","MB","GB","TB" }[u]; }
    public static string Speed(double bytesPerSecond) => Bytes((long)bytesPerSecond)+"/秒";
    /// <summary>Time left at the speed so far; "" while nothing is done yet.</summary>
    public static string Eta(long done, long total, double seconds) { if (done<=0) return "";
      var s=(long)((total-done)*seconds/done);
      return s<60 ? $"あと{s}秒" : s<3600 ? $"あと{s/60}分" : $"あと{s/3600}時間{s%3600/60}分"; }
}
