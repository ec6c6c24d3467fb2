/*
 * Builds small MPEG-2 video, MPEG audio and AC-3 streams in memory, reads picture structure back
 * as text, and runs the programs under test as child processes. Video, Mp2 and Ac3 each return PES
 * packets keyed by decode time. Program merges such lists in key order, and Bytes joins them into
 * a file image. Pictures scans an elementary stream for sequence, GOP and picture headers so tests
 * can compare structure as a string, and AssertCovers checks audio length against that string. Run
 * owns a temporary directory and each process it starts; Dispose kills the processes and deletes
 * the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Small PES streams: stream and frame headers, data padded with bytes that form no start code.
static class Mpeg
{
  public const long Frame = 3600; // 25 Hz picture, 90 kHz ticks
  /// <summary>
  /// First presentation time, one second in 90 kHz ticks.
  /// </summary>
  public const long Start = 90000;

  /// <summary>
  /// pts below zero omits the PTS and sets header data length 0. The 16-bit length counts the 3
  /// flag bytes, the PTS and the payload, so a 100-byte payload with a PTS gives 108.
  /// </summary>
  public static byte[] Pes(int id, long pts, byte[] payload)
  {
    var m = new MemoryStream();
    int headerLength = pts >= 0 ? 5 : 0;
    int length = 3 + headerLength + payload.Length;
    m.Write(new byte[] { 0, 0, 1, (byte)id, (byte)(length >> 8), (byte)length, 0x80, (byte)(pts >= 0 ? 0x80 : 0), (byte)headerLength }, 0, 9);
    if (pts >= 0)
      m.Write(new byte[] { (byte)(0x21 | (pts >> 29) & 0x0e), (byte)(pts >> 22), (byte)(pts >> 14 | 1), (byte)(pts >> 7), (byte)(pts << 1 | 1) }, 0, 5);
    m.Write(payload, 0, payload.Length);
    return m.ToArray();
  }

  static byte[] Join(params byte[][] parts)
  {
    var m = new MemoryStream();
    foreach (var p in parts)
      m.Write(p, 0, p.Length);
    return m.ToArray();
  }

  /// <summary>
  /// Pads with 0x55 because runs of it never form a 00 00 01 start code, so scanners find only the
  /// header bytes given.
  /// </summary>
  static byte[] Fill(byte[] header, int length)
  {
    var b = new byte[length];
    for (int i = 0; i < length; i++)
      b[i] = i < header.Length ? header[i] : (byte)0x55;
    return b;
  }

  /// <summary>
  /// The 10-bit temporal reference spans byte 4 and the top two bits of byte 5, and the byte cast
  /// drops higher bits of temporalReference &lt;&lt; 6; the coding type (1 I, 2 P, 3 B) sits in
  /// bits 3 to 5. A slice start code padded to size bytes follows.
  /// </summary>
  static byte[] Picture(int temporalReference, int type, int size)
  {
    return Join(new byte[] { 0, 0, 1, 0, (byte)(temporalReference >> 2), (byte)(temporalReference << 6 | type << 3 | 7), 0xff, 0xf8 },
                Fill(new byte[] { 0, 0, 1, 1 }, size));
  }

  // decode order I2 B0 B1 P5 B3 B4: open GOPs of 6 pictures, each picture in a PES packet of its own
  public static List<KeyValuePair<long, byte[]>> Video(int gops, int size, int changeGop = -1, int jumpGop = -1)
  {
    var list = new List<KeyValuePair<long, byte[]>>();
    // order[d] is the temporal reference of the d-th picture in decode order, so I2 decodes before
    // the B0 and B1 shown ahead of it.
    int[] order = { 2, 0, 1, 5, 3, 4 };
    // Each list key is a decode time one frame before decode index d: GOP 0's I2 gets key 86400
    // while its PTS is 97200.
    for (int g = 0; g < gops; g++)
      for (int d = 0; d < 6; d++)
      {
        int t = order[d];
        // PTS follows display order, and from jumpGop on every picture is shifted by 900000 ticks;
        // GOP 1, t 5 gives 90000 + 11 * 3600 = 129600.
        long pts = Start + (g * 6 + t) * Frame + (jumpGop >= 0 && g >= jumpGop ? 900000 : 0);
        int type = t == 2 ? 1 : t == 5 ? 2 : 3;
        byte[] picture = Picture(t, type, type == 1 ? size : size / (type * 2));
        if (type == 1)
          picture = Join(new byte[] { 0, 0, 1, 0xb3, 0x2d, (byte)(changeGop >= 0 && g >= changeGop ? 0x01 : 0x02), 0x40, 0x23, 0xff, 0xff, 0xe0, 0x18,
                                      0, 0, 1, 0xb8, 0x00, 0x08, 0x00, 0x00 }, picture);
        // listed by decode time
        list.Add(new KeyValuePair<long, byte[]>(Start + (g * 6 + d - 1) * Frame, Pes(0xe0, pts, picture)));
      }
    return list;
  }

  // MPEG audio layer II, 48 kHz: 0xc4 256 kBit/s (768 bytes), 0xb4 224 kBit/s (672 bytes);
  // 44.1 kHz: 0xc0 256 kBit/s (835 bytes), every other frame padded (0xc2, 836 bytes)
  public static List<KeyValuePair<long, byte[]>> Mp2(int frames, int changeFrame = -1, bool is44kHz = false)
  {
    var list = new List<KeyValuePair<long, byte[]>>();
    // Two frames go into each PES packet, so an odd count is rounded up and Mp2(180) yields 90
    // packets.
    for (int f = 0; f < frames; f += 2)
    {
      var payload = new MemoryStream();
      for (int i = f; i < f + 2; i++)
      {
        bool changed = changeFrame >= 0 && i >= changeFrame;
        // At 44.1 kHz odd frames are 836 bytes with bit 0x02 set in the third header byte; at 48
        // kHz each frame from changeFrame on is the 672-byte kind, even within a packet whose
        // first frame is unchanged.
        int length = is44kHz ? 835 + i % 2 : changed ? 672 : 768;
        payload.Write(Fill(new byte[] { 0xff, 0xfd, (byte)(is44kHz ? 0xc0 | i % 2 << 1 : changed ? 0xb4 : 0xc4), 0x04 }, length), 0, length);
      }
      // 2160 ticks per frame at 48 kHz; at 44.1 kHz integer division gives 1152 * 90000 / 44100 =
      // 2351. Keys equal the PTS.
      long pts = Start + f * (is44kHz ? 1152 * 90000L / 44100 : 2160);
      list.Add(new KeyValuePair<long, byte[]>(pts, Pes(0xc0, pts, payload.ToArray())));
    }
    return list;
  }

  // AC-3, 48 kHz, 192 kBit/s (768 bytes); DVD packets start with substream id, frame count, pointer
  public static List<KeyValuePair<long, byte[]>> Ac3(int frames, bool isDvd)
  {
    var list = new List<KeyValuePair<long, byte[]>>();
    for (int f = 0; f < frames; f += 2)
    {
      // Both frames of a packet are the same array; each packet spans two frames of 2880 ticks.
      byte[] frame = Fill(new byte[] { 0x0b, 0x77, 0, 0, 0x14, 0x40, 0x40 }, 768);
      byte[] payload = Join(isDvd ? new byte[] { 0x80, 2, 0, 1 } : new byte[0], frame, frame);
      long pts = Start + f * 2880;
      list.Add(new KeyValuePair<long, byte[]>(pts, Pes(0xbd, pts, payload)));
    }
    return list;
  }

  public static byte[] Bytes(List<KeyValuePair<long, byte[]>> packets)
  {
    var m = new MemoryStream();
    foreach (var p in packets)
      m.Write(p.Value, 0, p.Value.Length);
    return m.ToArray();
  }

  // a program stream of bare PES packets in decode time order
  public static byte[] Program(params List<KeyValuePair<long, byte[]>>[] streams)
  {
    var all = new List<KeyValuePair<long, byte[]>>();
    foreach (var s in streams)
      all.AddRange(s);
    var sorted = new List<KeyValuePair<long, byte[]>>(all);
    // List.Sort is unstable, so equal keys fall back to position in the joined list, keeping
    // earlier streams first on ties.
    sorted.Sort((a, b) => a.Key != b.Key ? a.Key.CompareTo(b.Key) : all.IndexOf(a).CompareTo(all.IndexOf(b)));
    return Bytes(sorted);
  }

  // "I0 P3 B1 ..." per GOP, "|" before each sequence header ("|new" for the changed one), time codes as [h:m:s.p]
  public static string Pictures(byte[] es)
  {
    var sb = new StringBuilder();
    // Needs 8 bytes from each offset, so headers in the last 7 bytes are not reported; slice start
    // codes 00 00 01 01 match no branch.
    for (int i = 0; i + 8 <= es.Length; i++)
    {
      if (es[i] != 0 || es[i + 1] != 0 || es[i + 2] != 1)
        continue;
      if (es[i + 3] == 0xb3)
        sb.Append(es[i + 5] == 0x01 ? "|new " : "| ");
      else if (es[i + 3] == 0xb8)
      {
        // Gathers the 25-bit time code: hours in bits 19 to 23, minutes 13 to 18, a marker at 12,
        // seconds 6 to 11, pictures 0 to 5. Video's 00 08 00 00 sets only the marker and prints
        // [0:0:0.0].
        int tc = es[i + 4] << 17 | es[i + 5] << 9 | es[i + 6] << 1 | es[i + 7] >> 7;
        sb.AppendFormat("[{0}:{1}:{2}.{3}{4}] ", tc >> 19 & 31, tc >> 13 & 63, tc >> 6 & 63, tc & 63, (es[i + 7] & 0x40) != 0 ? " closed" : "");
      }
      else if (es[i + 3] == 0)
        sb.AppendFormat("{0}{1} ", "IPB"[(es[i + 5] >> 3 & 7) - 1], es[i + 4] << 2 | es[i + 5] >> 6);
    }
    return sb.ToString().Trim();
  }

  // audio of the same length as the video pictures, within one frame
  public static void AssertCovers(string pictures, long audioFrames, long frameTicks)
  {
    // 15 GOPs of 6 pictures give 90 * 3600 = 324000 ticks, equal to 150 MP2 frames of 2160 ticks;
    // one audio frame of slack is allowed either way.
    long video = System.Text.RegularExpressions.Regex.Matches(pictures, "[IPB]\\d").Count * Frame;
    Assert.InRange(audioFrames * frameTicks, video - frameTicks, video + frameTicks);
  }
}

// Runs the programs as a user does, with mono, in a directory of the test's own.
class Run : IDisposable
{
  /// <summary>
  /// The Guid suffix gives each Run a directory of its own, so output files from different tests
  /// never mix.
  /// </summary>
  public readonly string Dir = Path.Combine(Path.GetTempPath(), "stream_to_ps_" + Guid.NewGuid().ToString("N"));
  readonly List<Program> programs = new List<Program>();

  public Run() { Directory.CreateDirectory(Dir); }

  public string Full(string name) { return Path.Combine(Dir, name); }

  public void Write(string name, byte[] data) { File.WriteAllBytes(Full(name), data); }

  /// <summary>
  /// A missing file fails with the output of every program started so far.
  /// </summary>
  public byte[] Read(string name)
  {
    var outputs = new StringBuilder();
    foreach (var p in programs)
      outputs.Append(p.Text);
    Assert.True(File.Exists(Full(name)), name + " not written:\n" + outputs);
    return File.ReadAllBytes(Full(name));
  }

  public class Program
  {
    public Process Process;
    /// <summary>
    /// Event handlers append from other threads, so every access locks it.
    /// </summary>
    public StringBuilder Output = new StringBuilder();
    public string Text { get { lock (Output) return Output.ToString(); } }

    public void WaitFor(string text, int seconds)
    {
      // Polls every 100 ms for up to seconds * 10 rounds, then asserts with the full output.
      for (int i = 0; i < seconds * 10 && !Text.Contains(text); i++)
        Thread.Sleep(100);
      Assert.Contains(text, Text);
    }

    public int Exit(int seconds)
    {
      // The timed wait fails if the process keeps running; the untimed wait then lets the
      // asynchronous stdout and stderr readers finish, so Text is complete.
      Assert.True(Process.WaitForExit(seconds * 1000), "still running:\n" + Text);
      Process.WaitForExit();
      return Process.ExitCode;
    }
  }

  public Program Start(string exe, string args)
  {
    var p = new Program();
    // Runs the exe from the test's base directory under mono, with args appended unquoted; stdin
    // is redirected so tests can send Enter.
    var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + " " + args)
    {
      WorkingDirectory = Dir,
      UseShellExecute = false,
      RedirectStandardInput = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
    };
    p.Process = new Process { StartInfo = info };
    // Stdout and stderr lines share one Output, each ending in a newline; the null Data at end of
    // stream is skipped.
    DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (p.Output) p.Output.Append(e.Data).Append('\n'); };
    p.Process.OutputDataReceived += add;
    p.Process.ErrorDataReceived += add;
    p.Process.Start();
    p.Process.BeginOutputReadLine();
    p.Process.BeginErrorReadLine();
    programs.Add(p);
    return p;
  }

  // the recorder to its end; returns what it printed
  public string Recorder(string args, int expectedExitCode = 0)
  {
    // Waits up to 60 s for the exit and checks its code.
    var p = Start("stream_to_ps.exe", args);
    Assert.Equal(expectedExitCode, p.Exit(60));
    return p.Text;
  }

  public void Dispose()
  {
    foreach (var p in programs)
      try { if (!p.Process.HasExited) p.Process.Kill(); p.Process.WaitForExit(); } catch (InvalidOperationException) { }
    try { Directory.Delete(Dir, true); } catch (IOException) { }
  }
}
