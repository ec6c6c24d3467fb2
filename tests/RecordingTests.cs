/*
 * Runs stream_to_ps.exe against dbox.exe on loopback, which serves a generated program file, and
 * checks what the recorder prints and writes. Most tests start the box, wait for it to listen,
 * then start the recorder with the shared Network arguments. Recording stops by Enter, an end
 * time, a closed connection or a command from the box. The fixed ports 31350 to 31352 require one
 * test at a time, as the assembly attribute sets.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Recordings from the box stand-in of stubs/dbox on 127.0.0.1
public class RecordingTests
{
  /// <summary>
  /// vpid 0e0 and apid 0c0 match the stream ids that Mpeg.Video and Mpeg.Mp2 write.
  /// </summary>
  const string Network = "-host 127.0.0.1 -tcpport 31350 -udpport 31351 -spkt 2 -bufferfactor 1 -skip 0 -minsync 1 -vpid 0e0 -apid 0c0";

  static byte[] Program()
  {
    // 15 GOPs, so recordings are checked for 15 sequence headers.
    return Mpeg.Program(Mpeg.Video(15, 20000), Mpeg.Mp2(180));
  }

  static Run.Program StartBox(Run run, byte[] program, string args)
  {
    run.Write("program.mpg", program);
    var box = run.Start("dbox.exe", "program.mpg -port 31350 " + args);
    // Waits up to 20 s for "listening" before any recorder connects.
    box.WaitFor("listening", 20);
    return box;
  }

  // Enter once the box has sent everything
  static string RecordUntilEnter(Run run, string args)
  {
    var recorder = run.Start("stream_to_ps.exe", Network + " " + args);
    // Enter is sent only after the UDP receiver stopped, so the recorder ends on its own input.
    recorder.WaitFor("UdpReceiver stopped", 30);
    recorder.Process.StandardInput.WriteLine();
    Assert.Equal(0, recorder.Exit(30));
    return recorder.Text;
  }

  static void AssertStartsWithThenZeros(byte[] expected, byte[] actual)
  {
    Assert.True(actual.Length >= expected.Length, "too short: " + actual.Length);
    // Base64 text makes a mismatch readable; every byte past the expected length must be zero.
    Assert.Equal(Convert.ToBase64String(expected), Convert.ToBase64String(actual, 0, expected.Length));
    for (int i = expected.Length; i < actual.Length; i++)
      Assert.Equal(0, actual[i]);
  }

  [Fact]
  public void RecordsElementaryStreamsWithResends()
  {
    using (var run = new Run())
    {
      // With -drop 50 the test expects exactly 5 resent packets and no loss.
      StartBox(run, Program(), "-drop 50 -rate 500");
      string output = RecordUntilEnter(run, "-resendmsg -o rec");

      Assert.Contains("to DBox: VIDEO 31351 2 0 1 va 0e0 0c0", output);
      Assert.Contains("RESEND 5 packets", output);
      Assert.Contains("count:    5 resend packets", output);
      Assert.DoesNotContain("packet lost", output);
      Assert.Contains("KeyboardRecordControl stopped", output);
      string pictures = Mpeg.Pictures(run.Read("rec_01_00.mpv"));
      // The first GOP comes out closed and renumbered as I0 P3 B1 B2; later GOPs keep the source
      // order.
      Assert.StartsWith("| [0:0:0.0 closed] I0 P3 B1 B2 | [0:0:0.0] I2 B0 B1 P5 B3 B4 |", pictures);
      Assert.Equal(15, pictures.Split('|').Length - 1);
      // Each 768-byte 48 kHz frame lasts 2160 ticks.
      Mpeg.AssertCovers(pictures, run.Read("rec_01_00.mp2").Length / 768, 2160);
    }
  }

  [Fact]
  public void FailsWhenTheBoxClosesTheConnection()
  {
    using (var run = new Run())
    {
      // The test acts as the box: it accepts, reads one request and closes, after which the
      // recorder must exit with 1 within 10 s.
      var listener = new TcpListener(IPAddress.Loopback, 31350);
      listener.Start();
      var recorder = run.Start("stream_to_ps.exe", Network + " -o rec");
      using (Socket box = listener.AcceptSocket())
        box.Receive(new byte[1000]);
      listener.Stop();
      Assert.Equal(1, recorder.Exit(10));
    }
  }

  [Fact]
  public void RecordsPesThatConvertsOffline()
  {
    using (var run = new Run())
    {
      StartBox(run, Program(), "-rate 1000");
      RecordUntilEnter(run, "-pes -o rec");

      // PES files hold the generated packets unchanged, followed only by zeros.
      AssertStartsWithThenZeros(Mpeg.Bytes(Mpeg.Video(15, 20000)), run.Read("rec_00.vpes"));
      AssertStartsWithThenZeros(Mpeg.Bytes(Mpeg.Mp2(180)), run.Read("rec_01.apes"));
      // Converting the recorded files again with -file must also yield 15 sequence headers.
      run.Recorder("-o conv -skip 0 -minsync 1 -file rec_00.vpes rec_01.apes");
      Assert.Equal(15, Mpeg.Pictures(run.Read("conv_01_00.mpv")).Split('|').Length - 1);
    }
  }

  [Fact]
  public void RecordsTransportStream()
  {
    using (var run = new Run())
    {
      byte[] program = Program();
      StartBox(run, program, "-rate 1000");
      string output = RecordUntilEnter(run, "-ts -o rec.ts");
      Assert.Contains("to DBox: VIDEOTS", output);
      // In -ts mode the file begins with the program bytes as sent.
      AssertStartsWithThenZeros(program, run.Read("rec.ts"));
    }
  }

  [Fact]
  public void TimerRecordingStopsByItself()
  {
    using (var run = new Run())
    {
      StartBox(run, Program(), "-rate 1000");
      // Three seconds ahead in local time; the recorder must stop by itself within 40 s, without
      // Enter.
      string end = DateTime.Now.AddSeconds(3).ToString("yyyy-MM-dd HH:mm:ss");
      var recorder = run.Start("stream_to_ps.exe", Network + " -o rec -end \"" + end + "\"");
      Assert.Equal(0, recorder.Exit(40));
      Assert.Contains("TimerRecordControl stopped", recorder.Text);
      Assert.Equal(15, Mpeg.Pictures(run.Read("rec_01_00.mpv")).Split('|').Length - 1);
    }
  }

  [Fact]
  public void BoxStartsAndStopsTheRecording()
  {
    using (var run = new Run())
    {
      // With -dbox 31352 the recorder waits for a command instead of recording at once.
      var recorder = run.Start("stream_to_ps.exe", "-dbox 31352 -channelname -pat -ts -tcpport 31350 -udpport 31351 -spkt 2 -bufferfactor 1");
      // a command other than record is refused and the recorder keeps waiting
      for (int i = 0; ; i++)
        try
        {
          using (var client = new TcpClient("127.0.0.1", 31352))
          {
            byte[] refused = Encoding.UTF8.GetBytes("<box><record command=\"play\"><channelname>x</channelname></record></box>");
            client.GetStream().Write(refused, 0, refused.Length);
            // Holds the connection 1.5 s so the command is read before the socket closes.
            System.Threading.Thread.Sleep(1500);
          }
          break;
        }
        catch (SocketException)
        {
          // Retries every 200 ms, failing after 50 refused connects.
          Assert.True(i < 50, "recorder not listening");
          System.Threading.Thread.Sleep(200);
        }
      // Refusing play must leave the recorder running.
      Assert.False(recorder.Process.HasExited);

      byte[] program = Program();
      StartBox(run, program, "-rate 1000 -record 127.0.0.1:31352 4");
      Assert.Equal(0, recorder.Exit(40));

      string[] xml = Directory.GetFiles(run.Dir, "*--Stand-in--program.xml");
      Assert.Single(xml);
      // The recording's path is the xml path without ".xml"; a .log with the recorder's messages
      // lies beside it.
      string name = xml[0].Substring(0, xml[0].Length - 4);
      Assert.Matches(@"^\d{6}_\d{6}--Stand-in--program$", Path.GetFileName(name));
      // Pid 192 is 0xc0, the audio stream id.
      Assert.Contains("<audio pid=\"192\"", File.ReadAllText(xml[0]));
      string log = File.ReadAllText(name + ".log");
      Assert.Contains("to DBox: VIDEOTS 31351 2 0 1 vaaa 0e0 0c0 000 100", log);
      Assert.Contains("DBoxRecordControl stopped", log);
      AssertStartsWithThenZeros(program, File.ReadAllBytes(name));
    }
  }
}
