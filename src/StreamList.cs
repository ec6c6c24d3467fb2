/*
 * Holds one packet list per stream of a recording, built either from local files or from the box's
 * reply describing its streams. Incoming UDP packets are routed to the list of their stream. The
 * list array can be set only once. ParseDBoxReply returns 0 for mode notices, after adjusting the
 * stream type when needed, a negative code for a malformed reply, or otherwise the stream count.
 */
using System;
using System.IO;

class StreamList
{
  public PacketList[] List;
  public string AvString;

  string[] dboxArgs; // split dboxReply
  Record record;

  public void SetFileMode (Stream[] files)
  {
    if (List != null)
      throw new InvalidOperationException ("List[] is inititalized twice");

    List = new StreamPacketList[files.Length];

    for (int i = 0; i < files.Length; i++)
      List[i] = new StreamPacketList (files[i], 102400, record);
  }

  public StreamList (Record record)
  {
    this.record = record;
  }

  public int ParseDBoxReply (string dboxReply, int spktBufNum)
  {
    if (List != null)
      throw new InvalidOperationException ("List[] is inititalized twice");

    dboxArgs = dboxReply.Split ();

    // A forced mode that differs from the current type switches record.StreamType and returns 0,
    // as do an unknown mode and a non-forced INFO; a forced mode that already matches falls
    // through and yields -1, since the first word is not PID.
    if (dboxArgs[0] == "INFO:")
      {
	if (dboxArgs[1] == "forced")
	  {
	    if (dboxArgs[2] == "TS-Mode")
	      {
		if (record.StreamType != Record.StreamTypes.TS)
		  {
		    record.Log.Write ("dbox is in spts mode, forcing -ts\n");
		    record.StreamType = Record.StreamTypes.TS;
		    return 0;
		  }
	      }
	    else if (dboxArgs[2] == "PES-Mode")
	      {
		if (record.StreamType == Record.StreamTypes.TS)
		  {
		    record.Log.Write ("dbox is in pes mode, forcing -pes\n");
		    record.StreamType = Record.StreamTypes.PES;
		    return 0;
		  }
	      }
	    else
	      {
		record.Log.Write (String.Format ("unknown stream mode: {0}\n", dboxArgs[2]));
		return 0;
	      }
	  }
	else
	  return 0;
      }

    if (dboxArgs[0] != "PID")
      return -1;
    if (dboxArgs.Length < 4)
      return -2;

    AvString = dboxArgs[1];

    int streamCount = Convert.ToInt32 (dboxArgs[2]);
    // The count may not exceed the words after the first three nor the letters of AvString, which
    // gives each stream one type letter; e.g. "PID va 2 100 200" passes with 2 streams.
    if (streamCount < 0 || streamCount > dboxArgs.Length - 3 || streamCount > AvString.Length)
      return -3;

    List = new UdpPacketList[streamCount];

    // Capacity scales with the buffer factor and the super-packet buffer count: factor 2 and 4
    // buffers give 128, so video lists get 2560 and 1280, and audio lists 512 and 384.
    int bufSpktCount = record.ReceiveBufferFactor * 16 * spktBufNum;

    for (int i = 0; i < streamCount; i++)
      {
        // Only 'v' counts as video; any other letter gets the smaller audio sizing.
        if (AvString[i] == 'v')
          List[i] = new UdpPacketList (20 * bufSpktCount, record, 10 * bufSpktCount);
        else
          List[i] = new UdpPacketList (4 * bufSpktCount, record, 3 * bufSpktCount);
      }

    return streamCount;
  }

  public UdpPacket Write (UdpPacket packet)
  {
    // A null packet is answered with a fresh UdpPacket.
    if (packet == null)
      return new UdpPacket ();

    // A packet whose stream number lies beyond the list is handed back unchanged instead of being
    // stored.
    if (packet.Stream >= List.Length)
        return packet;
    else
        return ((UdpPacketList[])List)[packet.Stream].Write (packet);
  }

  public void Stop ()
  {
    for (int i = 0; i < List.Length; i++)
      ((UdpPacketList[]) List)[i].Stop();
  }
}
