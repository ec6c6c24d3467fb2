/*
 * Tracks which UDP packets of each super packet arrived and asks the box over TCP to resend the
 * missing ones, while a second thread measures the data rate. Acknowledge is called for each
 * received packet and marks slots in a ring of super-packet tables, advancing writeBuf. TcpSender
 * walks readBuf up to writeBuf, sends one RESEND line per incomplete table and resets it. On Stop
 * it sends STOP and logs statistics. Both threads are started by the constructor.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class Resend
{
  /// <summary>
  /// Each super packet has 256 slots, one character per packet.
  /// </summary>
  const int PacketsPerSuperPacket = 256;
  const int dataRateIntervalTime = 5; // seconds
  /// <summary>
  /// Converts packets per 5-second interval to Mbit/s: 3750 packets times 0.0024 gives 9.0, the
  /// threshold of the warning in DataRate.
  /// </summary>
  const double dataRateFactor = 0.0024;

  /// <summary>
  /// 'y' marks a packet still missing and 'n' one received; each row is sent unchanged in the
  /// RESEND request.
  /// </summary>
  char[][] bufTable;
  Thread tcpSendThread;
  Thread dataRateThread;
  Record record;

  int writeBuf = 0;
  int readBuf = 0;
  bool isStopped = false;
  long resendPacketCount = 0;
  int resendCount = 0;
  int maxPacketsPerResend = 0;
  int dataRateIntervalCount = 0;
  int dataRateMaxPacketsPerInterval = 0;

  public Resend (Record record)
  {
    this.record = record;
    // Every slot starts as missing, so a table that Acknowledge never touched would request all
    // 256 packets.
    bufTable = new char[record.SPktBufNum][];

    for (int i = 0; i < record.SPktBufNum; i++)
    {
      bufTable[i] = new char[PacketsPerSuperPacket];
      for (int j = 0; j < PacketsPerSuperPacket; j++)
        bufTable[i][j] = 'y';
    }

    dataRateThread = new Thread (new ThreadStart (DataRate));
    dataRateThread.Start ();

    tcpSendThread = new Thread (new ThreadStart (TcpSender));
    tcpSendThread.Start ();
  }

  /// <summary>
  /// Samples record.PacketCount every interval to find the peak rate. It runs until TcpSender
  /// aborts it on stop or when the connection to the box fails.
  /// </summary>
  void DataRate ()
  {
    try
    {
      long lastPacketCount = record.PacketCount;
      for (;;)
      {
        Thread.Sleep (dataRateIntervalTime * 1000);
        dataRateIntervalCount++;

        long packetCount = record.PacketCount;
        // The difference of two samples is the last interval's packets; e.g. counts 10000 then
        // 14000 give 4000, above 3750, so a warning is logged.
        int packetsPerInterval = (int) (packetCount - lastPacketCount);
        if (packetsPerInterval > dataRateMaxPacketsPerInterval)
          dataRateMaxPacketsPerInterval = packetsPerInterval;
        lastPacketCount = packetCount;

        if (packetsPerInterval > 3750)
          record.Log.Write ("data rate > 9Mbit/s\n");
      }
    }
    catch (ThreadAbortException)
    {
    }
  }

  int NextBuf (int bufPos)
  {
    // Wraps around the ring: with 4 buffers, position 3 goes to 0; a larger value is logged and
    // also mapped to 0.
    int next = bufPos + 1;
    if (next == record.SPktBufNum)
      return 0;
    else if (next > record.SPktBufNum)
    {
      record.Log.Write ("Resend() - BufPos too large\n");
      return 0;
    }
    else
      return next;
  }

  public void Acknowledge (UdpPacket packet)
  {
    if (packet == null)
      return;

    try
    {
      // A buffer or position out of range throws here and is only logged below; writeBuf then
      // stays unchanged.
      bufTable[packet.SPktBuf][packet.PacketPos] = 'n';

      // writeBuf follows the buffer of the latest packet, so a jump to a later buffer makes
      // TcpSender process every table before it.
      if (writeBuf != packet.SPktBuf)
        writeBuf = packet.SPktBuf;

      // After the last packet of a super packet, writeBuf moves past the current table and the
      // sender is woken from its sleep at once.
      if (packet.Status == UdpPacket.PacketStatus.SPktLast)
      {
        writeBuf = NextBuf (writeBuf);
        tcpSendThread.Interrupt ();
      }
    }
    catch (IndexOutOfRangeException)
    {
      record.Log.Write ("Resend() - Acknowledege out of range\n");
    }
  }

  void TcpSender ()
  {
    for (;;)
    {
      byte[] message;

      // Handles each table from readBuf up to, but not including, writeBuf.
      while (readBuf != writeBuf)
      {
        int missingCount = 0;
        for (int i = 0; i < PacketsPerSuperPacket; i++)
          if (bufTable[readBuf][i] == 'y')
            missingCount++;

        if (missingCount > 0)
        {
          // The request carries the buffer index and the full 256-character row, e.g. "RESEND 3
          // nnyn...n".
          string request = String.Format ("RESEND {0} {1}\n", readBuf, new string (bufTable[readBuf]));
          message = Encoding.ASCII.GetBytes (request);
          try
          {
            record.TcpSocket.Send (message, 0, message.Length, SocketFlags.None);
          }
          catch (SocketException)
          {
            record.Log.Write ("TcpSender: connection to dbox interrupted\n");
            // On a broken connection the rate thread is aborted and the sender ends without
            // sending STOP or statistics.
            dataRateThread.Abort ();
            return;
          }

          if (record.IsResendMessages)
            record.Log.Write (String.Format ("RESEND {0} packets\n", missingCount));

          if (missingCount > maxPacketsPerResend)
            maxPacketsPerResend = missingCount;
          resendPacketCount += missingCount;
          resendCount++;
        }

        // Resetting the row to missing readies it for reuse when the ring comes round again.
        for (int i = 0; i < PacketsPerSuperPacket; i++)
          bufTable[readBuf][i] = 'y';

        readBuf = NextBuf (readBuf);
      }

      // Stop is checked only after pending tables are drained, so outstanding resend requests go
      // out before STOP.
      if (isStopped)
      {
        dataRateThread.Abort ();

        record.Log.Write ("to DBox: STOP\n");
        message = Encoding.ASCII.GetBytes ("STOP\n");
        try
        {
          record.TcpSocket.Send (message, 0, message.Length, SocketFlags.None);
        }
        catch (SocketException)
        {
          record.Log.Write ("TcpSender: connection to dbox interrupted\n");
          return;
        }

        // Averages divide by intervals plus one to count the partial last interval; e.g. 30000
        // packets after 2 full intervals give 0.0024*30000/3 = 24.0 Mbit/s.
        if (resendPacketCount == 0)
          record.Log.Write (String.Format ("network statistics:\n"
                                         + "max:      {0:F1} Mbit/s total data rate\n"
                                         + "average:  {1:F1} Mbit/s total data rate\n"
                                         + "no resends\n",
                                           dataRateFactor * dataRateMaxPacketsPerInterval,
                                           dataRateFactor * record.PacketCount / (dataRateIntervalCount + 1)));
        else
          record.Log.Write (String.Format ("network statistics:\n"
                                         + "max:      {0:F1} Mbit/s total data rate\n"
                                         + "average:  {1:F1} Mbit/s total data rate\n"
                                         + "average:  {2:F3} Mbit/s resend data rate\n"
                                         + "count:    {3} resend packets\n"
                                         + "average:  1 resend packet per {4:F1} total packets\n"
                                         + "max:      {5} packets per resend\n"
                                         + "average:  {6:F1} packets per resend\n",
                                           dataRateFactor * dataRateMaxPacketsPerInterval,
                                           dataRateFactor * record.PacketCount / (dataRateIntervalCount + 1),
                                           dataRateFactor * resendPacketCount / (dataRateIntervalCount + 1),
                                           resendPacketCount,
                                           (double) record.PacketCount / (double) resendPacketCount,
                                           maxPacketsPerResend,
                                           (double) resendPacketCount / (double) resendCount));
        break;
      }

      try
      {
        // Polls every 200 ms; an Interrupt from Acknowledge ends the sleep early and the exception
        // is swallowed.
        Thread.Sleep (200);
      }
      catch (ThreadInterruptedException)
      {
      }
    }

    record.Log.Write ("TcpSender stopped\n");
  }

  public void Stop ()
  {
    // Only sets a flag; TcpSender notices it within one polling cycle.
    isStopped = true;
  }
}
