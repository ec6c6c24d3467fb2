/*
 * xUnit tests that run the recorder's file mode end to end. Each test writes synthetic MPEG PES
 * input with the Mpeg helpers into a Run, calls the recorder with options, and checks the split
 * files it produces. The checks cover the GOP and picture order returned by Mpeg.Pictures, frame
 * header bytes at fixed steps, and the byte layout of the idd index files. Tests reuse file names
 * within one Run, overwriting an input before each further recorder call.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public class FileConversionTests
{
  /// <summary>
  /// Reads 8 bytes as a long in the machine's byte order, as BitConverter does. This is how the idd
  /// positions are read.
  /// </summary>
  static long Int64At(byte[] b, int pos) { return BitConverter.ToInt64(b, pos); }

  [Fact]
  public void ConvertsVideoAndMp2ToSyncedSplitStreams()
  {
    using (var run = new Run())
    {
      run.Write("v.pes", Mpeg.Bytes(Mpeg.Video(8, 4000)));
      run.Write("a.pes", Mpeg.Bytes(Mpeg.Mp2(100)));
      // -skip 0 keeps the first sequence, and -minsync 1 lets a single PES header identify a
      // stream.
      string output = run.Recorder("-o rec -skip 0 -minsync 1 -file v.pes a.pes");

      Assert.Contains(run.Full("rec_01_00.mpv") + " " + run.Full("rec_01_00.mp2"), output);
      string pictures = Mpeg.Pictures(run.Read("rec_01_00.mpv"));
      // the leading B pictures of the first, open GOP are dropped and the GOP is closed
      Assert.StartsWith("| [0:0:0.0 closed] I0 P3 B1 B2 | [0:0:0.0] I2 B0 B1 P5 B3 B4 |", pictures);
      Mpeg.AssertCovers(pictures, run.Read("rec_01_00.mp2").Length / 768, 2160);
    }
  }

  [Fact]
  public void ConvertsAudioOnlyUnsynced()
  {
    using (var run = new Run())
    {
      run.Write("a.pes", Mpeg.Bytes(Mpeg.Mp2(100)));
      Assert.Contains(run.Full("rec_01_00.mp2"), run.Recorder("-o rec -minsync 1 -file a.pes"));
      byte[] mp2 = run.Read("rec_01_00.mp2");
      // Allows up to two of the 100 input frames to be missing.
      Assert.InRange(mp2.Length, 98 * 768, 100 * 768);
      // Every 768-byte step must start with the same header bytes, so frames stay whole and
      // aligned.
      for (int i = 0; i < mp2.Length; i += 768)
        Assert.True(mp2[i] == 0xff && mp2[i + 1] == 0xfd && mp2[i + 2] == 0xc4, "frame at " + i);
    }
  }

  [Fact]
  public void ConvertsAc3AndDvdAc3()
  {
    using (var run = new Run())
    {
      run.Write("v.pes", Mpeg.Bytes(Mpeg.Video(8, 4000)));
      run.Write("ac3.pes", Mpeg.Bytes(Mpeg.Ac3(80, false)));
      run.Write("dvd.pes", Mpeg.Bytes(Mpeg.Ac3(80, true)));
      run.Recorder("-o rec -skip 0 -minsync 1 -file v.pes ac3.pes dvd.pes");

      // Both the plain and the DVD-style AC-3 input must come out as 768-byte frames that start
      // with the AC-3 sync word 0x0B77.
      foreach (string name in new[] { "rec_01_00.ac3", "rec_01_01.ac3" })
      {
        byte[] ac3 = run.Read(name);
        Assert.Equal(0, ac3.Length % 768);
        for (int i = 0; i < ac3.Length; i += 768)
          Assert.True(ac3[i] == 0x0b && ac3[i + 1] == 0x77, name + " frame at " + i);
        Mpeg.AssertCovers(Mpeg.Pictures(run.Read("rec_01_00.mpv")), ac3.Length / 768, 2880);
      }
    }
  }

  [Fact]
  public void SplitsOnVideoAndAudioFormatChange()
  {
    using (var run = new Run())
    {
      // The format change at GOP 4 with -vsplit 0 starts rec_02, whose first GOP is marked "new"
      // and closed.
      run.Write("v.pes", Mpeg.Bytes(Mpeg.Video(8, 4000, changeGop: 4)));
      run.Write("a.pes", Mpeg.Bytes(Mpeg.Mp2(100)));
      run.Recorder("-o rec -skip 0 -minsync 1 -vsplit 0 -file v.pes a.pes");
      Assert.DoesNotContain("new", Mpeg.Pictures(run.Read("rec_01_00.mpv")));
      Assert.StartsWith("|new [0:0:0.0 closed] I0 P3 B1 B2 |", Mpeg.Pictures(run.Read("rec_02_00.mpv")));
      Assert.True(run.Read("rec_02_00.mp2").Length > 0);

      run.Write("v.pes", Mpeg.Bytes(Mpeg.Video(8, 4000)));
      run.Write("a.pes", Mpeg.Bytes(Mpeg.Mp2(100, changeFrame: 40)));
      run.Recorder("-o audio -skip 0 -minsync 1 -asplit 0 -file v.pes a.pes");
      Assert.Equal(0xc4, run.Read("audio_01_00.mp2")[2]);
      byte[] second = run.Read("audio_02_00.mp2");
      // After the audio change the frames carry 0xb4 in byte 2, and the test expects the last one
      // to be 672 bytes long.
      Assert.Equal(0xb4, second[second.Length - 672 + 2]);
      Assert.StartsWith("| [0:0:0.0 closed] I0 P3 B1 B2 |", Mpeg.Pictures(run.Read("audio_02_00.mpv")));

      // padding that alternates at 44.1 kHz is no format change
      run.Write("a.pes", Mpeg.Bytes(Mpeg.Mp2(100, is44kHz: true)));
      run.Recorder("-o padded -skip 0 -minsync 1 -asplit 0 -file v.pes a.pes");
      Assert.True(run.Read("padded_01_00.mp2").Length > 0);
      Assert.False(File.Exists(run.Full("padded_02_00.mp2")));
    }
  }

  [Fact]
  public void SkipsSequencesAndRewritesGopTimeCodes()
  {
    using (var run = new Run())
    {
      run.Write("v.pes", Mpeg.Bytes(Mpeg.Video(8, 4000)));
      run.Write("a.pes", Mpeg.Bytes(Mpeg.Mp2(100)));
      run.Recorder("-o rec -skip 2 -minsync 1 -goptimecode -file v.pes a.pes");

      string pictures = Mpeg.Pictures(run.Read("rec_01_00.mpv"));
      // The time codes are rewritten from the frame count. The second GOP starts after the 4
      // pictures of the trimmed first GOP, so it reads 0.4; the third starts after 4 + 6 = 10
      // pictures, so it reads 0.10.
      Assert.StartsWith("| [0:0:0.0 closed] I0 P3 B1 B2 | [0:0:0.4] I2 B0 B1 P5 B3 B4 | [0:0:0.10] I2", pictures);
      // The number of '|' separators: one before each GOP plus the closing one.
      Assert.Equal(6, pictures.Split('|').Length - 1);
    }
  }

  [Fact]
  public void NeedsMinSyncPesHeadersToIdentifyAStream()
  {
    using (var run = new Run())
    {
      run.Write("v.pes", Mpeg.Bytes(Mpeg.Video(8, 4000)));
      run.Write("a.pes", Mpeg.Bytes(Mpeg.Mp2(80)));
      // 40 audio PES packets: 41 headers are too few, the recording falls back to PES
      run.Recorder("-o rec -skip 0 -minsync 41 -file v.pes a.pes");
      // In the PES fallback the streams are written as numbered .vpes/.apes files, and no .mp2 is
      // made.
      Assert.True(File.Exists(run.Full("rec_01.apes")));
      Assert.False(File.Exists(run.Full("rec_01_00.mp2")));
    }
  }

  [Fact]
  public void WritesIndexFiles()
  {
    using (var run = new Run())
    {
      run.Write("v.pes", Mpeg.Bytes(Mpeg.Video(4, 4000)));
      run.Write("a.pes", Mpeg.Bytes(Mpeg.Mp2(50)));
      run.Recorder("-o rec -skip 0 -minsync 1 -idd -file v.pes a.pes");

      byte[] mpv = run.Read("rec_01_00.mpv");
      byte[] idd = run.Read("rec_01_00.idd");
      // The video index has the header "idd" plus version byte 2. Each entry is 9 bytes: a 64-bit
      // offset and a picture type byte, as VideoES.Write writes them. The offset after the last
      // entry equals the file length.
      Assert.Equal("idd\x02", Encoding.ASCII.GetString(idd, 0, 4));
      var types = new StringBuilder();
      int i = 4;
      for (; i + 9 <= idd.Length; i += 9)
      {
        long pos = Int64At(idd, i);
        Assert.True(mpv[pos] == 0 && mpv[pos + 1] == 0 && mpv[pos + 2] == 1, "start code at " + pos);
        // Type bytes 1, 2 and 3 index I, P and B in "?IPB".
        types.Append("?IPB"[idd[i + 8]]);
      }
      Assert.Equal(mpv.Length, Int64At(idd, i));
      Assert.Equal("IPBBIBBPBBIBBPBBIBBPB", types.ToString());
      Assert.Equal(0, Int64At(idd, 4));

      byte[] mp2Idd = run.Read("rec_01_00.mp2.idd");
      Assert.Equal("idd\x03", Encoding.ASCII.GetString(mp2Idd, 0, 4));
      // The audio index has version byte 3 and one 8-byte offset per 768-byte frame, ending with
      // the file length.
      for (i = 4; i < mp2Idd.Length; i += 8)
        Assert.Equal((i - 4) / 8 * 768, Int64At(mp2Idd, i));
      Assert.Equal(run.Read("rec_01_00.mp2").Length, Int64At(mp2Idd, mp2Idd.Length - 8));

      Assert.EndsWith("</IndexContainer>", File.ReadAllText(run.Full("rec_01_00.mpv.info")));
    }
  }

  [Fact]
  public void LogsToAFile()
  {
    using (var run = new Run())
    {
      run.Write("v.pes", Mpeg.Bytes(Mpeg.Video(4, 4000)));
      string output = run.Recorder("-o rec -log -minsync 1 -file v.pes");
      // With -log, the stop message goes to rec.log instead of the console.
      Assert.DoesNotContain("ESSync stopped", output);
      Assert.Contains("ESSync stopped - no stream errors", File.ReadAllText(run.Full("rec.log")));
    }
  }

  [Fact]
  public void FallsBackWhenAStreamCantBeIdentified()
  {
    using (var run = new Run())
    {
      byte[] junk = new byte[50000];
      for (int i = 0; i < junk.Length; i++)
        junk[i] = 0x55;
      run.Write("junk", junk);
      run.Write("a.pes", Mpeg.Bytes(Mpeg.Mp2(40)));
      // first stream unknown: every stream is written unsynced, with its index
      run.Recorder("-o first -minsync 1 -idd -file junk a.pes");
      Assert.False(File.Exists(run.Full("first_01_00.mpv")));
      byte[] mp2Idd = run.Read("first_01_00.mp2.idd");
      // The second entry (bytes 12..19) is the second frame's offset.
      Assert.Equal(768, Int64At(mp2Idd, 12));
      Assert.Equal(run.Read("first_01_00.mp2").Length, Int64At(mp2Idd, mp2Idd.Length - 8));

      // another stream unknown: the recording is written as PES, after what identifying read
      byte[] video = Mpeg.Bytes(Mpeg.Video(30, 8000));
      run.Write("v.pes", video);
      string output = run.Recorder("-o later -minsync 1 -file v.pes junk");
      Assert.Contains("can't sync - writing pes streames", output);
      byte[] vpes = run.Read("later_00.vpes");
      Assert.True(vpes.Length > 0);
      // The .vpes must equal, byte for byte, the last vpes.Length bytes of the input video.
      Assert.Equal(Convert.ToBase64String(video, video.Length - vpes.Length, vpes.Length), Convert.ToBase64String(vpes));
      Assert.True(File.Exists(run.Full("later_01.apes")));
    }
  }

  [Fact]
  public void RejectsBadArguments()
  {
    using (var run = new Run())
    {
      // Each call expects exit code 1 with the usage text. The causes are, in order: an unknown
      // option, a missing value, a file that can't be opened, and no source given.
      Assert.Contains("usage:", run.Recorder("-nosuchoption", 1));
      Assert.Contains("usage:", run.Recorder("-minsync", 1));
      Assert.Contains("usage:", run.Recorder("-file missing.pes", 1));
      Assert.Contains("usage:", run.Recorder("-vpid 0e0", 1));
    }
  }
}
