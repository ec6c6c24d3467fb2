/*
 * Parses the command line into a Record and then runs one of two paths. With -file it opens the
 * given PES files, treats the first as video and the rest as audio, and converts them through
 * ESSync. Otherwise it picks a record control (box, timer or keyboard), starts it, and writes the
 * recording either as synced elementary streams or as PES streams. Exit code 1 means bad
 * arguments, an unopenable file or a failed start; 0 means success.
 */
using System;
using System.IO;
using System.Net;

class StreamToPs {
	/// <summary>
	/// Printed whenever argument parsing throws, and after a file open error.
	/// </summary>
	const string usage =
		"usage: mono stream_to_ps.exe [options] -host ADDR        record from the box, stop with Enter\n" +
		"       mono stream_to_ps.exe [options] -file F1 [F2 ...] convert PES files (video first)\n" +
		"output:   -o NAME  -es | -pes | -ts  -idd  -log  -vsplit N  -asplit N  -skip N\n" +
		"          -minsync N  -goptimecode\n" +
		"streams:  -vpid HEX  -apid HEX  -tv BOUQUET CHANNEL  -radio BOUQUET CHANNEL\n" +
		"network:  -tcpport N  -udpport N  -spkt N  -bufferfactor N  -udpbuffer N  -resendmsg\n" +
		"timer:    -start TIME  -end TIME  -udptimeout\n" +
		"box:      -dbox [PORT]  -channelname  -maxnamelength N  -pat  -vtxt\n";

	static int Main(string[] args) {
		ConsoleRecordLog log = new ConsoleRecordLog();
		Record record = new Record(log);
		string[] files = null;
		bool isTimer = false;
		DateTime startTime = DateTime.Now;
		DateTime endTime = DateTime.MaxValue;
		bool isDBox = false;
		int dboxPort = 0;
		try {
			// Options with values take them by advancing i. A missing value makes args[++i] throw
			// IndexOutOfRangeException, which the catch below turns into the usage text.
			for(int i = 0;i < args.Length;++i) {
				switch(args[i]) {
				case "-o": record.BaseFileName = args[++i]; break;
				case "-idd": record.IsWriteIddFiles = true; break;
				case "-log": log.IsFileMode = true; break;
				case "-vsplit":
					record.IsVideoFormatChangeSplit = true;
					record.VideoFormatChangeSequenceSkip = int.Parse(args[++i]);
					break;
				case "-asplit":
					record.IsAudioFormatChangeSplit = true;
					record.AudioFormatChangeSequenceSkip = int.Parse(args[++i]);
					break;
				case "-skip": record.StartSequenceSkip = int.Parse(args[++i]); break;
				case "-minsync": record.MinSyncCount = int.Parse(args[++i]); break;
				case "-goptimecode": record.IsRewriteGopTimeCodes = true; break;
				// -file takes every remaining argument as a file name, so it has to come last.
				// Setting i to args.Length ends the loop.
				case "-file":
					files = new string[args.Length - i - 1];
					Array.Copy(args,i + 1,files,0,files.Length);
					i = args.Length;
					break;
				case "-host":
					record.DBoxIPAddress = IPAddress.Parse(args[++i]);
					record.IsHost = true;
					break;
				case "-tcpport": record.TcpPort = int.Parse(args[++i]); break;
				case "-udpport": record.UdpPort = int.Parse(args[++i]); break;
				case "-spkt": record.SPktBufNum = int.Parse(args[++i]); break;
				case "-bufferfactor": record.ReceiveBufferFactor = int.Parse(args[++i]); break;
				case "-udpbuffer": record.UdpReceiveBufferSize = int.Parse(args[++i]); break;
				case "-es": record.StreamType = Record.StreamTypes.ES; break;
				case "-pes": record.StreamType = Record.StreamTypes.PES; break;
				case "-ts": record.StreamType = Record.StreamTypes.TS; break;
				case "-vpid": record.Args.AddVideoPid(Convert.ToInt32(args[++i],16)); break;
				case "-apid": record.Args.AddAudioPid(Convert.ToInt32(args[++i],16)); break;
				// Reads two values at i+1 and i+2 without moving i, then skips both.
				case "-tv":
					record.Args.SetTv(int.Parse(args[i + 1]),int.Parse(args[i + 2]));
					i += 2;
					break;
				case "-radio":
					record.Args.SetRadio(int.Parse(args[i + 1]),int.Parse(args[i + 2]));
					i += 2;
					break;
				case "-resendmsg": record.IsResendMessages = true; break;
				case "-start":
					startTime = DateTime.Parse(args[++i]);
					isTimer = true;
					break;
				case "-end":
					endTime = DateTime.Parse(args[++i]);
					isTimer = true;
					break;
				case "-udptimeout": record.IsUdpTimeOut = true; break;
				// The port is optional and is taken only when the next argument doesn't start with
				// "-". For example, "-dbox 4000 -o x" gives port 4000, while "-dbox -o x" leaves
				// 0, which selects the constructor without a port below.
				case "-dbox":
					isDBox = true;
					if(i + 1 < args.Length && !args[i + 1].StartsWith("-"))
						dboxPort = int.Parse(args[++i]);
					break;
				case "-channelname": record.IsFileNameChannelEpgTitle = true; break;
				case "-maxnamelength": record.MaxFileNameLength = int.Parse(args[++i]); break;
				case "-pat": record.IsStreamPAT = true; break;
				case "-vtxt": record.IsRecordVideoText = true; break;
				default: throw new ArgumentException(args[i]);
				}
			}
			// && binds tighter than ||, so this throws in two cases: when there is no -file, -dbox
			// or -host, or when -file had no names after it. "-vpid 0e0" alone therefore ends in
			// usage.
			if(files == null && !isDBox && !record.IsHost || files != null && files.Length == 0)
				throw new ArgumentException("no -host and no -file");
		} catch(Exception) {
			Console.Write(usage);
			return 1;
		}
		// the box names each recording's log itself
		if(isDBox)
			log.IsFileMode = true;
		// Set after parsing, so -o takes effect wherever it appears among the options.
		log.FileName = record.BaseFileName + ".log";

		// All files are opened before any conversion starts; a failure on any one of them prints
		// its message and exits with 1.
		if(files != null) {
			Stream[] streams = new Stream[files.Length];
			try {
				for(int i = 0;i < files.Length;++i)
					streams[i] = new FileStream(files[i],FileMode.Open,FileAccess.Read);
			} catch(Exception e) {
				Console.Write("{0}\n{1}",e.Message,usage);
				return 1;
			}
			record.SetFileMode(streams);
			// The first file is video and every other file is audio. For example, three files give
			// "vaa" and one file gives "v".
			record.Streams.AvString = "v".PadRight(files.Length,'a');
			ESSync fileSync = new ESSync(record,new ESSplitWriterList(record.IsWriteIddFiles));
			Console.WriteLine(fileSync.LongestSplitFileNames);
			log.Close();
			return 0;
		}

		IRecordControl control;
		// The box control takes precedence over a timer, and a timer over the keyboard.
		if(isDBox && dboxPort == 0)
			control = new DBoxRecordControl(record);
		else if(isDBox)
			control = new DBoxRecordControl(record,dboxPort);
		else if(isTimer)
			control = new TimerRecordControl(startTime,endTime,record);
		else
			control = new KeyboardRecordControl(record);
		if(!control.Start())
			return 1;
		// Only the ES type goes through ESSync; every other stream type (PES or TS) goes to
		// PESWriter.
		if(record.StreamType == Record.StreamTypes.ES) {
			ESSync sync = new ESSync(record,new ESSplitWriterList(record.IsWriteIddFiles));
			Console.WriteLine(sync.LongestSplitFileNames);
		} else
			new PESWriter(record,new PESSplitWriterList());
		return 0;
	}
}
