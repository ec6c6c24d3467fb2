/*
 * Drives a recording session with a receiver box: a TCP control connection carries a one-line
 * command built by RecordArgs, and stream data arrives as UDP packets that are handed to Streams.
 * Record.Start connects, sends the command and waits for a reply line that Streams.ParseDBoxReply
 * accepts. It then starts Resend, a UDP receive thread and a TCP message thread before sending
 * START. Three IRecordControl classes decide when to start and stop: on keyboard input, at set
 * times, or on XML start and stop messages taken from a listening port. Stop and the receive
 * threads coordinate through the shared IsStopped flag and 3-second socket timeouts.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// DBoxRecordControl assigns FileName once the recording name is known and reads IsFileMode before
/// its first message.
/// </summary>
interface IRecordLog {
	void Write(string message);
	void Close();
	string FileName { set; }
	bool IsFileMode { get; }
}

interface IRecordControl {
	bool Start();
}

/// <summary>
/// Collects the zap target and the ordered pid list that together form the command line sent to the
/// box.
/// </summary>
class RecordArgs {
	public enum StreamData { Video, Audio };

	public enum Zap { Tv, Radio, No };

	private Zap zapMode = Zap.No;
	private int bouquet = 0;
	private int channel = 1;

	private ArrayList pidList; // list of PidEntry

	/// <summary>
	/// False only when no pid was added and no zap mode is set.
	/// </summary>
	public bool IsPidSpecified {
		get {
			if(pidList.Count == 0 && zapMode == Zap.No)
				return false;
			else
				return true;
		}
	}

	public void SetTv(int bouquet,int channel) {
		zapMode = Zap.Tv;
		this.channel = channel;
		this.bouquet = bouquet;
	}

	public void SetRadio(int bouquet,int channel) {
		zapMode = Zap.Radio;
		this.channel = channel;
		this.bouquet = bouquet;
	}

	/// <summary>
	/// Restores the same bouquet 0, channel 1 defaults that the fields start with.
	/// </summary>
	public void SetNoZap() {
		zapMode = Zap.No;
		bouquet = 0;
		channel = 1;
	}

	public RecordArgs() {
		pidList = new ArrayList();
	}

	public void AddVideoPid(int pid) {
		pidList.Add(new PidEntry(StreamData.Video,pid));
	}

	public void AddAudioPid(int pid) {
		pidList.Add(new PidEntry(StreamData.Audio,pid));
	}

	/// <summary>
	/// Builds one newline-terminated line; for example Tv, udpPort 31341, spktBufNum 16, bouquet 2,
	/// channel 5, a video pid 0x100 and an audio pid 0x101 give "VIDEO 31341 16 2 5 va 100 101",
	/// and the transport stream flag makes the prefix "VIDEOTS".
	/// </summary>
	public string ToString(int udpPort,int spktBufNum,bool isTransportStream) {
		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		switch(zapMode) {
		case Zap.Tv:
			sb.Append("VIDEO");
			break;
		case Zap.Radio:
			sb.Append("AUDIO");
			break;
		case Zap.No:
			sb.Append("VIDEO");
			// Without a zap target the fields are forced back to bouquet 0, channel 1 before
			// formatting, overwriting any values set earlier.
			bouquet = 0;
			channel = 1;
			break;
		}
		if(isTransportStream)
			sb.Append("TS");
		sb.AppendFormat(" {0} {1} {2} {3} ",udpPort,spktBufNum,bouquet,channel);
		// Pid types are written as one run of letters and the pids follow in the same order, so
		// the nth letter belongs to the nth pid.
		foreach(PidEntry pe in pidList) {
			switch(pe.DataType) {
			case StreamData.Video:
				sb.Append("v");
				break;
			case StreamData.Audio:
				sb.Append("a");
				break;
			}
		}
		foreach(PidEntry pe in pidList) {
			// Lowercase hex with at least three digits, so 0x20 becomes 020.
			sb.AppendFormat(" {0:x3}",pe.Pid);
		}
		sb.Append("\n");
		return sb.ToString();
	}

	private class PidEntry {
		public StreamData DataType;
		public int Pid;
		public PidEntry(StreamData streamData,int pid) {
			DataType = streamData;
			Pid = pid;
		}
	}
}

class Record {

	public enum StreamTypes {ES, PES, TS};

	public StreamTypes StreamType = StreamTypes.ES;
	public IPAddress DBoxIPAddress = null;	// first for first host!
	public int TcpPort = 31340;
	public int UdpPort = 31341;
	public bool IsHost = false;	// false -> client
	public int SPktBufNum = 16;
	public string BaseFileName = "stream";
	public StreamList Streams;
	public IRecordLog Log;
	public bool IsStopped = false;

	/// <summary>
	/// UdpReceiver increments this for each accepted packet, and TimerRecordControl compares it
	/// between checks.
	/// </summary>
	public long PacketCount = 0;
	public bool IsStreamWriterExit = false;

	public bool IsVideoFormatChangeSplit = false;
	public int VideoFormatChangeSequenceSkip = 0;
	public bool IsAudioFormatChangeSplit = false;
	public int AudioFormatChangeSequenceSkip = 0;
	public int StartSequenceSkip = 5;
	public bool IsESSync = false;
	public bool IsResendMessages = false;
	public bool IsRewriteGopTimeCodes = false;
	public int MinSyncCount = 20;
	public RecordArgs Args;
	public bool IsStreamErrors = false;
	public bool IsUdpTimeOut = false;
	public bool IsStreamPAT = false;
	public bool IsFileNameChannelEpgTitle = false;
	public int MaxFileNameLength = 1000000;
	public int UdpReceiveBufferSize = 1000000;
	public bool IsWriteIddFiles = false;
	public bool IsRecordVideoText = false;
	public int ReceiveBufferFactor = 3;	// receive buffer size depends on CurrentBitRate
	public string ChannelName = "";	// channel and epg for file name
	public string EpgTitle = "";

	public Socket TcpSocket;
	private Thread udpReceiveThread;
	private Thread tcpReceiveThread;
	private Resend resend;

	private bool isFileMode = false;

	/// <summary>
	/// After this call Start and Stop throw InvalidOperationException.
	/// </summary>
	public void SetFileMode(Stream[] files) {
		isFileMode = true;
		Streams.SetFileMode(files); // StreamList.SetFileMode calls StreamWriter.SetFileMode
	}

	public bool IsFileMode {
		get {
			return isFileMode;
		}
	}

	public Record(IRecordLog recordLog) {
		Log = recordLog;	// has to be assigned first
		Streams = new StreamList(this);	// has to be assigned second
		Args = new RecordArgs();
	}

	/// <summary>
	/// Returns false, with IsStopped set, when the connection fails or when the box answers EXIT or
	/// closes before any reply is accepted.
	/// </summary>
	public bool Start() {
		if(isFileMode)
			throw new InvalidOperationException("Start() can't be used in FileMode!");
		// open tcp socket
		try {
			IPEndPoint ipEndPoint = new IPEndPoint(DBoxIPAddress,TcpPort);
			TcpSocket = new Socket(ipEndPoint.AddressFamily,SocketType.Stream,ProtocolType.Tcp);
			TcpSocket.Connect(ipEndPoint);
			// The 3 s receive timeout also lets TcpReceiver wake up regularly and recheck
			// IsStopped.
			TcpSocket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReceiveTimeout,3000);	// 3 secons
		} catch(Exception e) {
			Log.Write(string.Format(
				"Record.Start: can't establish network connection\n{0}\n",
				e.ToString()));
			if(TcpSocket != null)
				TcpSocket.Close();
			IsStopped = true;
			return false;
		}
		// send command
		string s = Args.ToString(UdpPort,SPktBufNum,StreamType == StreamTypes.TS);
		Log.Write(string.Format("to DBox: {0}",s));
		byte[] b = Encoding.ASCII.GetBytes(s);
		TcpSocket.Send(b,0,b.Length,SocketFlags.None);
		// read response
		byte[] buffer = new byte[1000];
		string response;
		bool isUdpAddressReceived = false;
		// Each Receive may hold several newline-separated lines. Every line is logged and offered
		// to Streams.ParseDBoxReply, and the loop ends after the first chunk in which any line
		// yields a positive result.
		do {
			int l = TcpSocket.Receive(buffer);
			response = Encoding.ASCII.GetString(buffer,0,l);
			bool isExit = l == 0;	// the box closed the connection
			foreach(string s2 in response.Split('\n')) {
				if(s2 == "")
					continue;
				Log.Write(string.Format("from DBox: {0}\n",s2));
				if(s2 == "EXIT")
					isExit = true;
				if(Streams.ParseDBoxReply(s2,SPktBufNum) > 0)
					isUdpAddressReceived = true;
			}
			if(isExit) {
				TcpSocket.Close();
				IsStopped = true;
				return false;
			}
		} while(!isUdpAddressReceived);
		// start accept timer before the first packet can arrive
		resend = new Resend(this);
		// start udp receive thread
		udpReceiveThread = new Thread(new ThreadStart(UdpReceiver));
		udpReceiveThread.Priority = ThreadPriority.Highest;
		udpReceiveThread.Start();
		// start tcp receive thread
		tcpReceiveThread = new Thread(new ThreadStart(TcpReceiver));
		tcpReceiveThread.Start();
		// tell dbox to start transfer
		Log.Write("to DBox: START\n");
		// START is sent only after both receive threads are running.
		b = Encoding.ASCII.GetBytes("START\n");
		TcpSocket.Send(b,0,b.Length,SocketFlags.None);
		return true;
	}

	/// <summary>
	/// Binds to UdpPort on any local address with a 3 s timeout and the configured buffer size,
	/// then receives until a packet marked StreamLast arrives or IsStopped is set.
	/// </summary>
	public void UdpReceiver() {
		// open udp socket
		Socket udpSocket;
		while(true) {
			bool isWaitingForDbox = false;
			try {
				IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any,UdpPort);
				udpSocket = new Socket(ipEndPoint.AddressFamily,SocketType.Dgram,ProtocolType.Udp);
				udpSocket.Bind(ipEndPoint);
				udpSocket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReceiveTimeout,3000);	// 3 secons
				udpSocket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReceiveBuffer,UdpReceiveBufferSize);
			} catch(Exception e) {
				if(isWaitingForDbox) {
					Log.Write("UpdReceiver: can't establish network connection\n");
					Thread.Sleep(5000);
					isWaitingForDbox = false;
				}
				else
					throw e;
				continue;
			}
			break;
		}
		// udp receive loop
		UdpPacket udpPacket = new UdpPacket();
		UdpPacket.PacketStatus status = UdpPacket.PacketStatus.Standart;
		do {
			if(IsStopped) {
				break;
			}
			int n;
			try {
				// A timeout throws here and the loop continues, so IsStopped is rechecked at least
				// every 3 s.
				n = udpSocket.Receive(udpPacket.Buffer);
			} catch(Exception) {
				continue;
			}
			// Only datagrams whose size equals the length the packet object reports are
			// acknowledged and passed on; others are dropped. Streams.Write returns the packet
			// object to receive into next.
			if(n == udpPacket.UsedLength) {
				status = udpPacket.Status;
				resend.Acknowledge(udpPacket);
				udpPacket = Streams.Write(udpPacket);
				++PacketCount;
			}
		} while(status != UdpPacket.PacketStatus.StreamLast);
		udpSocket.Close();
		Log.Write("UdpReceiver stopped\n");
	}

	/// <summary>
	/// Logs control messages from the box until EXIT arrives or IsStopped is set, then closes the
	/// shared TCP socket.
	/// </summary>
	private void TcpReceiver() {
		byte[] buffer = new byte[1000];
		bool isExit = false;
		while(!isExit && !IsStopped) {
			int l;
			try {
				l = TcpSocket.Receive(buffer);
			} catch(Exception) {
				continue;	// check IsStopped
			}
			if(l == 0)
				continue;
			// handle messages
			string response = Encoding.ASCII.GetString(buffer,0,l);
			foreach(string s in response.Split('\n')) {
				if(s == "")
					continue;
				Log.Write(string.Format("from DBox: {0}\n",s));
				if(s == "EXIT")
					isExit = true;
			}
		}
		TcpSocket.Close();
		Log.Write("TcpReceiver stopped\n");
	}

	/// <summary>
	/// Order matters: Resend and Streams stop first, then up to five one-second waits for
	/// IsStreamWriterExit, and only then does IsStopped release the receive threads.
	/// </summary>
	public void Stop() {
		if(isFileMode)
			throw new InvalidOperationException("Start() can't be used in FileMode!");
		// Cleared first so that a value left over from earlier cannot end the wait at once.
		IsStreamWriterExit = false;
		resend.Stop();
		Streams.Stop();
		// wait for exit of all streamWriterThreads
		for(int i = 0;i < 5;++i) {
			Thread.Sleep(1000);
			if(IsStreamWriterExit)
				break;
		}
		IsStopped = true;
		// both receive with a 3 second timeout and end by themselves, closing their sockets
		if(!udpReceiveThread.Join(5000))
			udpReceiveThread.Abort();
		if(!tcpReceiveThread.Join(5000))
			tcpReceiveThread.Abort();
	}
}

/// <summary>
/// Stops the recording and closes the log when a line is read from the console.
/// </summary>
class KeyboardRecordControl:IRecordControl {
	public KeyboardRecordControl(Record record) {
		this.record = record;
	}
	public bool Start() {
		if(!record.Start())
			return false;
		waitStopThread = new Thread(new ThreadStart(WaitStop));
		waitStopThread.Start();
		return true;
	}
	private void WaitStop() {
		Console.ReadLine();
		record.Stop();
		record.Log.Write("KeyboardRecordControl stopped\n");
		record.Log.Close();
	}
	private Thread waitStopThread;
	private Record record;
}

/// <summary>
/// Start blocks the calling thread until startTime; stopping then happens on a background thread.
/// </summary>
class TimerRecordControl:IRecordControl {
	public TimerRecordControl(DateTime startTime,DateTime endTime,Record record) {
		this.startTime = startTime;
		this.endTime = endTime;
		this.record = record;
	}
	public bool Start() {
		// wait for recording start time
		TimeSpan ts = startTime - DateTime.Now;
		if(ts > TimeSpan.Zero)
			Thread.Sleep(ts);
		if(!record.Start())
			return false;
		waitStopThread = new Thread(new ThreadStart(WaitStop));
		waitStopThread.Start();
		return true;
	}
	private void WaitStop() {
		// Starting at -1 keeps the first check from matching, since PacketCount starts at 0 and
		// only grows.
		long packetCount = -1;
		while(true) {
			Thread.Sleep(10000);
			if(endTime <= DateTime.Now) {
				break;
			}
			// Stops early when no packet arrived during the last 10 s and IsUdpTimeOut is enabled.
			if(packetCount == record.PacketCount && record.IsUdpTimeOut) {
				record.Log.Write("TimerRecordControl udp data timeout\n");
				break;
			}
			packetCount = record.PacketCount;
		}
		record.Stop();
		record.Log.Write("TimerRecordControl stopped\n");
		record.Log.Close();
	}
	private DateTime startTime,endTime;
	private Record record;
	private Thread waitStopThread;
}

class DBoxRecordControl:IRecordControl {
	/// <summary>
	/// Size of the receive buffer for start and stop messages; each message is taken in a single
	/// Receive.
	/// </summary>
	private const int startStopMessageLength = 100000;

	public DBoxRecordControl(Record record) {
		this.record = record;
		tcpPort = 4000;
	}

	public DBoxRecordControl(Record record,int tcpPort) {
		this.record = record;
		this.tcpPort = tcpPort;
	}

	/// <summary>
	/// Blocks until a connection delivers a valid start message. It then names the output files
	/// from the current time and, optionally, the channel and title, saves the message as XML and
	/// starts the record.
	/// </summary>
	public bool Start() {
		// open tcp socket
		IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any,tcpPort);
		listenSocket = new Socket(ipEndPoint.AddressFamily,SocketType.Stream,ProtocolType.Tcp);
		listenSocket.Bind(ipEndPoint);
		listenSocket.Listen(1);
		byte[] buffer = new byte[startStopMessageLength];
		int length = 0;
		if(!record.Log.IsFileMode)
			record.Log.Write(string.Format("listening to any host on port {0}\n",tcpPort));
		Socket fromDBoxSocket;
		// wait for start command from right host (if not specified)
		while(true) {
			// accept
			fromDBoxSocket = listenSocket.Accept();
			// Unless a host was configured, the box address is taken from the peer that connected.
			if(!record.IsHost)
				record.DBoxIPAddress = ((IPEndPoint)(fromDBoxSocket.RemoteEndPoint)).Address;
			// receive
			int i = 0;
			// Waits up to 50 × 100 ms = 5 s for the first bytes; a silent connection is closed and
			// the next one is accepted.
			while(fromDBoxSocket.Available == 0 && i < 50) {
				++i;
				Thread.Sleep(100);
			}
			if(i < 50) {
				int n;
				// Waits until the available byte count stays unchanged over 300 ms before the
				// single Receive, so that the message has had time to arrive in full.
				do {
					n = fromDBoxSocket.Available;
					Thread.Sleep(300);
				} while(n != fromDBoxSocket.Available);
				// some bytes have been received.
				length = fromDBoxSocket.Receive(buffer);
				// Bytes above '~' and control characters other than tab, LF and CR become spaces.
				// For example 0x07 and 0xC3 turn into ' ' while '\n' is kept, so non-ASCII text
				// reaches the parser and the .xml file as spaces.
				for(int t = 0;t < length;++t)
					if(buffer[t] > (byte)'~' || buffer[t] < (byte)' '
						&& buffer[t] != (byte)'\t'
						&& buffer[t] != (byte)'\n'
						&& buffer[t] != (byte)'\r')
						buffer[t] = (byte)' ';
				if(ParseStartCommand(buffer,length))
					break;
			}
			fromDBoxSocket.Close();
		}
		fromDBoxSocket.Close();
		// build *.xml and *.log file name
		if(record.BaseFileName == "stream")
			record.BaseFileName = "";
		// Appends the two-digit year, month and day, then '_' and hour, minute and second, for
		// example _140509 at 14:05:09; the year digits assume a year from 2000 to 2099.
		record.BaseFileName = string.Format("{0}{1:d2}{2:d2}{3:d2}_{4:d2}{5:d2}{6:d2}",
			record.BaseFileName,
			DateTime.Now.Year - 2000,
			DateTime.Now.Month,
			DateTime.Now.Day,
			DateTime.Now.Hour,
			DateTime.Now.Minute,
			DateTime.Now.Second);
		// Adds the suffix --channel--title with path separators, reserved file name characters,
		// spaces, '&' and '!' replaced by '_'. Channel "A/B" and title "X: Y" give "--A_B--X__Y",
		// and only this suffix is cut to MaxFileNameLength.
		if(record.IsFileNameChannelEpgTitle) {
			string s = string.Format("--{0}--{1}",record.ChannelName,record.EpgTitle);
			s = s.Replace('/','_');
			s = s.Replace('\\','_');
			s = s.Replace(':','_');
			s = s.Replace('*','_');
			s = s.Replace('?','_');
			s = s.Replace('"','_');
			s = s.Replace('<','_');
			s = s.Replace('>','_');
			s = s.Replace('|','_');
			s = s.Replace(' ','_');
			s = s.Replace('&','_');
			s = s.Replace('!','_');
			if(s.Length > record.MaxFileNameLength)
				s = s.Substring(0,record.MaxFileNameLength);
			record.BaseFileName += s;
		}
		record.Log.FileName = record.BaseFileName + ".log";
		// write *.xml file
		Stream xmlFile = new FileStream(record.BaseFileName + ".xml",FileMode.Create);
		xmlFile.Write(buffer,0,length);
		xmlFile.Close();
		// start record
		if(!record.Start()) {
			listenSocket.Close();
			return false;
		}
		waitStopThread = new Thread(new ThreadStart(WaitStop));
		waitStopThread.Start();
		return true;
	}

	// receive stop commands
	private void WaitStop() {
		// Runs on its own thread and reuses the listening socket from Start. Each connection is
		// read like a start message but with 500 ms stability checks, and only a valid stop
		// message ends the loop, after which the record is stopped and the log closed.
		byte[] buffer = new byte[startStopMessageLength];
		while(true) {
			// accept
			Socket fromDBoxSocket = listenSocket.Accept();
			// receive
			int i = 0;
			while(fromDBoxSocket.Available == 0 && i < 50) {
				++i;
				Thread.Sleep(100);
			}
			if(i < 50) {
				int n;
				do {
					n = fromDBoxSocket.Available;
					Thread.Sleep(500);
				} while(n != fromDBoxSocket.Available);
				// some bytes have been received.
				int length = fromDBoxSocket.Receive(buffer);
				for(int t = 0;t < length;++t)
					if(buffer[t] > (byte)'~' || buffer[t] < (byte)' '
					&& buffer[t] != (byte)'\t'
					&& buffer[t] != (byte)'\n'
					&& buffer[t] != (byte)'\r')
						buffer[t] = (byte)' ';
				if(ParseStopCommand(buffer,length)) {
					fromDBoxSocket.Close();
					break;
				}
			}
			fromDBoxSocket.Close();
		}
		listenSocket.Close();
		record.Stop();
		record.Log.Write("DBoxRecordControl stopped\n");
		record.Log.Close();
	}

	/// <summary>
	/// Makes an audio start tag self-closing when it is not already, so &lt;audio pid="257"&gt;
	/// becomes &lt;audio pid="257"/&gt; and an unclosed tag does not break the XML parse.
	/// </summary>
	private string CorrectAudioTag(Match m) {
		string tag = m.ToString();
		if(tag[tag.Length - 2] != '/')
			return tag.Insert(tag.Length - 1,"/");
		else
			return tag;
	}

	/// <summary>
	/// Returns false for a record element with no attributes or with a command other than record,
	/// when a value element is not followed by text, or on any parse or conversion error, which
	/// also logs the message. Unknown elements are skipped.
	/// </summary>
	private bool ParseStartCommand(byte[] message,int length) {
		string xml = Encoding.UTF8.GetString(message,0,length);
		xml = Regex.Replace(xml,"<audio\\b[^>]*>",new MatchEvaluator(CorrectAudioTag));
		try {
			XmlTextReader reader = new XmlTextReader(new StringReader(xml));
			reader.XmlResolver = null;
			while(reader.Read()) {
				// string.IsInterned returns the pooled string for a name equal to one of the case
				// literals and null otherwise, so unmatched names hit no case.
				if(reader.NodeType == XmlNodeType.Element) switch(string.IsInterned(reader.Name)) {
				case "record":
					if(reader.HasAttributes) {
						while(reader.MoveToNextAttribute())
							if(reader.Name == "command" && reader.Value != "record")
								return false;
					} else
						return false;
					break;
				case "onidsid":
					reader.Read();
					if(reader.NodeType == XmlNodeType.Text) {
						int i = Convert.ToInt32(reader.Value);
						// Only the low 16 bits are passed on, so 65538 gives 2.
						ParsePat.GetPmtPid(record,i & 0xffff);
					} else
						return false;
					break;
				case "videopid":
					reader.Read();
					if(reader.NodeType == XmlNodeType.Text) {
						// Convert.ToInt32 reads decimal only, so text such as 0x100 throws and
						// rejects the message; 0 means no video pid.
						int i = Convert.ToInt32(reader.Value);
						if(i != 0)
							record.Args.AddVideoPid(i);
					} else
						return false;
					break;
				case "audio":
					if(reader.HasAttributes) {
						while(reader.MoveToNextAttribute())
							if(reader.Name == "pid") {
								// Every pid attribute is added, including 0.
								int i = Convert.ToInt32(reader.Value);
								record.Args.AddAudioPid(i);
							}
					} else
						return false;
					break;
				case "channelname":
					reader.Read();
					if(reader.NodeType == XmlNodeType.Text)
						record.ChannelName = reader.Value;
					else
						return false;
					break;
				case "epgtitle":
					reader.Read();
					if(reader.NodeType == XmlNodeType.Text)
						record.EpgTitle = reader.Value;
					else
						return false;
					break;
				case "vtxtpid":
					reader.Read();
					if(reader.NodeType == XmlNodeType.Text) {
						int i = Convert.ToInt32(reader.Value);
						// The teletext pid is sent as an audio pid, and only when
						// IsRecordVideoText is set.
						if(i != 0 && record.IsRecordVideoText)
							record.Args.AddAudioPid(i);
					} else
						return false;
					break;
				}
			}
		} catch(Exception) {
			record.Log.Write(string.Format(
				"--- start invalid xml ---------\n{0}\n--- end invalid xml -----------\n",
				xml));
			return false;
		}
		return true;
	}

	/// <summary>
	/// True only when the first command attribute of the first record element is stop; any other
	/// value, a record element without attributes, or no record element gives false.
	/// </summary>
	private bool ParseStopCommand(byte[] message,int length) {
		string xml = Encoding.UTF8.GetString(message,0,length);
		XmlTextReader reader = new XmlTextReader(new StringReader(xml));
		reader.XmlResolver = null;
		try {
			while(reader.Read()) {
				if(reader.NodeType == XmlNodeType.Element &&
					reader.Name == "record") {
					if(reader.HasAttributes) {
						while(reader.MoveToNextAttribute())
							if(reader.Name == "command") {
								if(reader.Value == "stop")
									return true;
								else
									return false;
							}
					} else
						return false;
				}
			}
		} catch(Exception) {
			record.Log.Write(string.Format(
				"--- start invalid xml ---------\n{0}\n--- end invalid xml -----------\n",
				xml));
			return false;
		}
		return false;
	}
	
	/// <summary>
	/// listenSocket is opened in Start and then used by the WaitStop thread, which closes it.
	/// </summary>
	private int tcpPort;
	private Socket listenSocket;
	private Record record;
	private Thread waitStopThread;
}
