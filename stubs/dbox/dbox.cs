// Stand-in for the receiver box's streaming server, a device these machines lack. It plays an MPEG
// program stream file to the recorder over the protocol the recorder expects: PID requests on TCP,
// the PES data as numbered UDP packets in super packets, resends, STOP; with -record it also sends
// the box's XML record commands and serves its PAT on TCP port 31338.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class DBox {
	const int DataLength = 1464;
	static ArrayList pesList = new ArrayList();	// byte[] PES packets in file order
	static byte[] fileData;
	static int rate = 1000;	// datagrams per second
	static int drop = 0;	// drop every Nth datagram on its first sending

	static int Main(string[] args) {
		int port = 31340;
		string recorder = null;
		int recordSeconds = 0;
		try {
			fileData = File.ReadAllBytes(args[0]);
			for(int i = 1;i < args.Length;++i) {
				switch(args[i]) {
				case "-port": port = int.Parse(args[++i]); break;
				case "-rate": rate = int.Parse(args[++i]); break;
				case "-drop": drop = int.Parse(args[++i]); break;
				case "-record":
					recorder = args[++i];
					recordSeconds = int.Parse(args[++i]);
					break;
				default: throw new ArgumentException(args[i]);
				}
			}
		} catch(Exception) {
			Console.Write("usage: mono dbox.exe FILE [-port N] [-rate N] [-drop N] [-record HOST:PORT SECONDS]\n");
			return 1;
		}
		ReadProgramStream();
		TcpListener listener = new TcpListener(IPAddress.Loopback,port);
		listener.Server.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress,true);
		listener.Start();
		Console.WriteLine("box stand-in listening on 127.0.0.1:{0}",port);
		if(recorder != null) {
			new Thread(new ThreadStart(ServePat)).Start();
			string[] hostPort = recorder.Split(':');
			new Thread(delegate() { SendRecordCommands(hostPort[0],int.Parse(hostPort[1]),recordSeconds,Path.GetFileNameWithoutExtension(args[0])); }).Start();
		}
		while(true) {
			Socket client = listener.AcceptSocket();
			new Thread(delegate() { new Session(client).Run(); }).Start();
		}
	}

	// PES packets by stream id; pack headers, system headers and padding are skipped
	static void ReadProgramStream() {
		int i = 0;
		while(i + 6 <= fileData.Length) {
			if(fileData[i] != 0 || fileData[i + 1] != 0 || fileData[i + 2] != 1) {
				++i;
				continue;
			}
			int id = fileData[i + 3];
			if(id == 0xba) {
				i += 14 + (i + 13 < fileData.Length ? fileData[i + 13] & 7 : 0);
				continue;
			}
			if(id < 0xbb) {
				i += 4;
				continue;
			}
			int length = Math.Min(6 + (fileData[i + 4] << 8 | fileData[i + 5]),fileData.Length - i);
			if(id != 0xbb && id != 0xbe) {
				byte[] pes = new byte[length];
				Array.Copy(fileData,i,pes,0,length);
				pesList.Add(pes);
			}
			i += length;
		}
	}

	static int[] StreamIds() {
		ArrayList ids = new ArrayList();
		foreach(byte[] pes in pesList)
			if(!ids.Contains((int)pes[3]))
				ids.Add((int)pes[3]);
		ids.Sort();
		ids.Reverse();	// video 0xe0.. before audio 0xc0.. and 0xbd
		return (int[])ids.ToArray(typeof(int));
	}

	class Session {
		Socket client;
		bool isTransportStream;
		int udpPort;
		int spktBufNum;
		int[] pids;
		byte[][][] rounds;	// last round's datagrams per super packet buffer
		Queue resends = new Queue();	// datagrams asked for again, sent in sequence by the sending loop
		bool isStopped = false;
		Socket udp = new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
		IPEndPoint target;

		public Session(Socket client) {
			this.client = client;
		}

		public void Run() {
			byte[] buffer = new byte[4096];
			string pending = "";
			try {
				while(true) {
					int l = client.Receive(buffer);
					if(l == 0)
						break;
					pending += Encoding.ASCII.GetString(buffer,0,l);
					int n;
					while((n = pending.IndexOf('\n')) >= 0) {
						string line = pending.Substring(0,n).Trim();
						pending = pending.Substring(n + 1);
						if(!Handle(line))
							return;
					}
				}
			} catch(SocketException) {
			} finally {
				isStopped = true;
				client.Close();
			}
		}

		void Send(string s) {
			byte[] b = Encoding.ASCII.GetBytes(s);
			client.Send(b);
		}

		bool Handle(string line) {
			string[] w = line.Split(' ');
			if(w[0].StartsWith("VIDEO") || w[0].StartsWith("AUDIO")) {
				isTransportStream = w[0].EndsWith("TS");
				udpPort = int.Parse(w[1]);
				spktBufNum = int.Parse(w[2]);
				string avString = w.Length > 5 ? w[5] : "";
				pids = new int[Math.Max(w.Length - 6,0)];
				for(int i = 0;i < pids.Length;++i)
					pids[i] = Convert.ToInt32(w[6 + i],16);
				if(pids.Length == 0) {	// zapped without PIDs: the streams of the file
					ArrayList list = new ArrayList();
					avString = "";
					foreach(int id in StreamIds())
						if(id >= 0xe0 && w[0].StartsWith("VIDEO") || id < 0xe0) {
							list.Add(id);
							avString += id >= 0xe0 ? "v" : "a";
						}
					pids = (int[])list.ToArray(typeof(int));
				}
				StringBuilder reply = new StringBuilder();
				reply.AppendFormat("PID {0} {1}",avString,isTransportStream ? 1 : pids.Length);
				foreach(int pid in pids)
					reply.AppendFormat(" {0:x3}",pid);
				Send(reply.ToString() + "\n");
			} else if(w[0] == "START") {
				target = new IPEndPoint(((IPEndPoint)client.RemoteEndPoint).Address,udpPort);
				rounds = new byte[spktBufNum][][];
				for(int i = 0;i < spktBufNum;++i)
					rounds[i] = new byte[256][];
				new Thread(new ThreadStart(SendStreams)).Start();
			} else if(w[0] == "RESEND") {
				int buf = int.Parse(w[1]);
				lock(rounds) {
					for(int pos = 0;pos < 256 && pos < w[2].Length;++pos)
						if(w[2][pos] == 'y' && rounds[buf][pos] != null)
							resends.Enqueue(rounds[buf][pos]);
				}
			} else if(w[0] == "STOP") {
				isStopped = true;
				Send("EXIT\n");
				return false;
			}
			return true;
		}

		// the data of every stream cut into datagrams, interleaved as the PES packets come in the file
		ArrayList BuildDatagrams() {
			ArrayList datagrams = new ArrayList();
			int streamCount = isTransportStream ? 1 : pids.Length;
			MemoryStream[] data = new MemoryStream[streamCount];
			int[] streamPackets = new int[streamCount];
			for(int s = 0;s < streamCount;++s)
				data[s] = new MemoryStream();
			if(isTransportStream)
				data[0].Write(fileData,0,fileData.Length);
			foreach(byte[] pes in isTransportStream ? new ArrayList() : pesList) {
				int s = Array.IndexOf(pids,(int)pes[3]);
				if(s < 0)
					continue;
				data[s].Write(pes,0,pes.Length);
				CutDatagrams(datagrams,data[s],s,streamPackets,false);
			}
			for(int s = 0;s < streamCount;++s)
				CutDatagrams(datagrams,data[s],s,streamPackets,true);
			return datagrams;
		}

		static void CutDatagrams(ArrayList datagrams,MemoryStream data,int stream,int[] streamPackets,bool isLast) {
			byte[] b = data.ToArray();
			int pos = 0;
			for(;b.Length - pos >= DataLength || isLast && pos < b.Length;pos += DataLength) {
				byte[] datagram = Datagram(stream,streamPackets[stream]++);
				Array.Copy(b,pos,datagram,8,Math.Min(DataLength,b.Length - pos));
				datagrams.Add(datagram);
			}
			pos = Math.Min(pos,b.Length);
			data.SetLength(0);
			data.Write(b,pos,b.Length - pos);
		}

		static byte[] Datagram(int stream,int number) {
			byte[] datagram = new byte[8 + DataLength];
			datagram[3] = (byte)stream;
			datagram[4] = (byte)(number >> 24);
			datagram[5] = (byte)(number >> 16);
			datagram[6] = (byte)(number >> 8);
			datagram[7] = (byte)number;
			return datagram;
		}

		void SendStreams() {
			Thread.Sleep(200);	// the recorder gets ready to receive
			ArrayList datagrams = BuildDatagrams();
			((byte[])datagrams[datagrams.Count - 1])[1] = 2;	// StreamLast
			// the last super packet is never completed, so the recorder can't ask for its resends
			int fullSuperPackets = datagrams.Count / 256 * 256;
			DateTime start = DateTime.Now;
			for(int j = 0;j < datagrams.Count && !isStopped;++j) {
				SendResends();
				byte[] datagram = (byte[])datagrams[j];
				int pos = j % 256;
				int buf = j / 256 % spktBufNum;
				datagram[0] = (byte)pos;
				datagram[2] = (byte)buf;
				if(pos == 255)
					datagram[1] = 1;	// SPktLast
				lock(rounds) {
					if(pos == 0)
						Array.Clear(rounds[buf],0,256);
					rounds[buf][pos] = datagram;
				}
				if(drop == 0 || (j + 1) % drop != 0 || j >= fullSuperPackets) {
					byte[] copy = (byte[])datagram.Clone();
					udp.SendTo(copy,target);
				}
				// resends go out with status 0
				if(datagram[1] == 1) {
					byte[] resend = (byte[])datagram.Clone();
					resend[1] = 0;
					lock(rounds)
						rounds[buf][pos] = resend;
				}
				TimeSpan wait = start.AddSeconds((j + 1) / (double)rate) - DateTime.Now;
				if(wait > TimeSpan.Zero)
					Thread.Sleep(wait);
			}
			Console.WriteLine("sent {0} datagrams",datagrams.Count);
			while(!isStopped) {	// resends asked for after the last datagram
				SendResends();
				Thread.Sleep(10);
			}
		}

		void SendResends() {
			lock(rounds)
				while(resends.Count > 0)
					udp.SendTo((byte[])resends.Dequeue(),target);
		}
	}

	static void SendRecordCommands(string host,int port,int seconds,string title) {
		int[] ids = StreamIds();
		StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<box>\n<record command=\"record\">\n");
		xml.AppendFormat("<channelname>Stand-in</channelname>\n<epgtitle>{0}</epgtitle>\n",title);
		xml.AppendFormat("<videopid>{0}</videopid>\n<audiopids>\n",ids.Length > 0 && ids[0] >= 0xe0 ? ids[0] : 0);
		foreach(int id in ids)
			if(id < 0xe0)
				xml.AppendFormat("<audio pid=\"{0}\" name=\"{0:x3}\">\n",id);
		xml.Append("</audiopids>\n<vtxtpid>32</vtxtpid>\n");
		xml.AppendFormat("<onidsid>{0}</onidsid>\n</record>\n</box>\n",0x10000 | ServiceId);
		SendCommand(host,port,xml.ToString());
		Thread.Sleep(seconds * 1000);
		SendCommand(host,port,"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<box>\n<record command=\"stop\"/>\n</box>\n");
	}

	static void SendCommand(string host,int port,string command) {
		for(int i = 0;;++i) {
			try {
				TcpClient client = new TcpClient(host,port);
				byte[] b = Encoding.UTF8.GetBytes(command);
				client.GetStream().Write(b,0,b.Length);
				Thread.Sleep(1000);
				client.Close();
				Console.WriteLine("record command sent to {0}:{1}",host,port);
				return;
			} catch(SocketException) {
				if(i == 20)
					throw;
				Thread.Sleep(500);
			}
		}
	}

	const int ServiceId = 0x64;
	const int PmtPid = 0x100;	// carries nothing

	// the program association section, after a 42-byte HTTP header and one byte 0x00
	static void ServePat() {
		TcpListener listener = new TcpListener(IPAddress.Loopback,31338);
		listener.Server.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress,true);
		listener.Start();
		while(true) {
			Socket client = listener.AcceptSocket();
			client.Receive(new byte[1000]);
			MemoryStream m = new MemoryStream();
			byte[] header = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nServer: dbox stand-in\r\n\r\n");
			m.Write(header,0,header.Length);
			byte[] section = {
				0x00, 0x00, 0xb0, 13, 0x00, 0x01, 0xc1, 0x00, 0x00,
				(byte)(ServiceId >> 8), (byte)ServiceId, (byte)(0xe0 | PmtPid >> 8), (byte)(PmtPid & 0xff),
				0, 0, 0, 0 };
			uint crc = 0xffffffff;
			for(int i = 1;i < section.Length - 4;++i)
				for(int bit = 7;bit >= 0;--bit)
					crc = ((crc >> 31) ^ (uint)(section[i] >> bit & 1)) != 0 ? crc << 1 ^ 0x04c11db7 : crc << 1;
			for(int i = 0;i < 4;++i)
				section[section.Length - 4 + i] = (byte)(crc >> 24 - 8 * i);
			m.Write(section,0,section.Length);
			client.Send(m.ToArray());
			client.Close();
		}
	}
}
