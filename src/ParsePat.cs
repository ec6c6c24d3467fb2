/*
 * Fetches one PAT section over TCP from record.DBoxIPAddress, port 31338, using an HTTP GET for
 * /0. It finds the PMT PID for serviceId and adds 0 and that PID to the record's audio PID list.
 * It logs and returns early if the PAT is unavailable, fails to parse, or lacks the service.
 */
using System;
using System.Text;
using System.Net.Sockets;

internal class ParsePat {
  public static void GetPmtPid(Record record, int serviceId) {

    if (!record.IsStreamPAT)
      return;

    record.Log.Write("streaming PAT\n");
    String requestString = "GET /0 HTTP/1.0\r\n\r\n";
    byte[]  buffer = new byte[1000];
    TcpClient client = new TcpClient();
    try {
      client.Connect(record.DBoxIPAddress, 31338);
      NetworkStream stream = client.GetStream();
      byte[] writeBuffer = Encoding.ASCII.GetBytes(requestString);
      stream.Write(writeBuffer, 0, writeBuffer.Length);
      // The first 42 bytes received are taken as the HTTP header and overwritten by the next read.
      stream.Read(buffer, 0, 42); // Skip HTTP Header
      stream.Read(buffer, 0, 256);
    }
    finally {
      client.Close();
    }

    ProgramAssociationSection pas = new ProgramAssociationSection();
    // Parsing starts past the first received byte. A result of 0 means a wrong table id or a bad
    // header.
    if (pas.Read(buffer, 1) == 0) {
      record.Log.Write("PAT parsing error\n");
      return;
    }

    int pmtPid;
    try {
      pmtPid = pas.FindPid(serviceId);
    }
    catch (System.ArgumentException) {
      record.Log.Write("can't find service id in PAT\n");
      return;
    }

    record.Args.AddAudioPid(0);
    record.Args.AddAudioPid(pmtPid);
  }
}
