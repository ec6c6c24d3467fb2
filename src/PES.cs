using System;

/// <summary>
/// Base of the elementary stream extractors. sync holds the last four input bytes, oldest in the
/// low byte. Each Read strips PES headers and copies one sync block into the caller's buffer.
/// </summary>
internal abstract class PES {
  protected PacketList inPacketList;
  protected Packet inPacket;
  protected uint sync;

  protected byte[] inBuf;
  protected int inPos;
  protected byte[] outBuf;
  protected int outPos;
  protected int packetLength;

  protected int remainingProtectedLength = 0;
  private int protectedLength = 0;

  /// <summary>
  /// Start state 3 means a sync block begins at the next Read.
  /// </summary>
  protected int parseState = 3;
  protected bool readMode = true;
  protected bool isDvdPrivate1Stream = false;
  protected enum SyncId { Begin, End, Write, Ignore };
  /// <summary>
  /// Rows are states and columns are SyncId Begin, End and Write. Ignore never reaches the table.
  /// </summary>
  private static int[,] parseTransition =
  {
    { 1, 0, 8 },
    { 6, 7, 3 },
    { 5, 4, 3 },
    { 5, 4, 3 },
    { 1, 0, 0 },
    { 6, 7, 3 },
    { 6, 7, 3 },
    { 1, 0, 0 },
    { 1, 0, 8 }
  };

  protected SyncId[] syncIdList;
  protected int[] syncIdCount;

  public PES (PacketList pl, Packet p, uint s, int pos) {
    inPacketList = pl;
    inPacket = p;
    sync = s;
    inPos = pos;
    if (inPacket != null) {
      inBuf = inPacket.Buffer;
      packetLength = inPacket.UsedLength;
    }
    else {
      throw new ArgumentNullException("inPacket == null");
    }
    // The byte after 00 00 01 decides the class: 0xb9..0xff end a block, the first packet's stream
    // id begins one, and subclasses mark their ES syncs as Write.
    syncIdList = new SyncId[0x100];
    for (int i = 0; i <= 0xb8; i++)
      syncIdList[i] = SyncId.Ignore;
    for (int i = 0xb9; i <= 0xff; i++)
      syncIdList[i] = SyncId.End;
    syncIdList[inBuf[inPos]] = SyncId.Begin;
    syncIdCount = new int[0x100];
    for (int i = 0; i < 0x100; i++)
      syncIdCount[i] = 0;

  }
  public abstract int Read(byte[] buffer, int offset);

  protected void Parse(SyncId id) {
    if (id == SyncId.Ignore) return;

    // Inside a protected zone only Write syncs count, and even a picture sync is skipped with
    // exactly 3 protected bytes left.
    if (remainingProtectedLength > 0) { // ignore all syncs except for pic sync in pad zone
      if (id != SyncId.Write ||
	   (remainingProtectedLength == 3 && sync == 0x00010000))
	return;
    }
    parseState = parseTransition[parseState, (int)id];
    switch (parseState) {
    case 0:
      EvalSkipHeader();
      break;
    case 1: // start of a new pic
      EvalPesHeader();
      readMode = true;
      break;
    case 3: // start of a syncblock
      // Each block end takes back one copied byte; the next Read begins by writing sync's low
      // byte.
      outPos--;
      break;
    case 4: // end of a picture, start of a pad zone without pes header
      outPos--;
      EvalSkipHeader();
      readMode = false;
      break;
    case 5: // end of a picture, start of a pad zone with a pes header
    case 6: // (if the last packet contains only 3 zeros)
      outPos--;
      EvalPesHeader();
      break;
    case 7: // end of a picture, still in a pad zone
      outPos--;
      EvalSkipHeader();
      readMode = false;
      break;
    }
  }

  /// <summary>
  /// Consumes the 5 fixed bytes after the stream id, then header-data-length more, reading further
  /// packets as needed. At the end of input packetLength becomes 0.
  /// </summary>
  private void EvalPesHeader() {
    int skipLen = 0;
    int headerLen = 5;
    // 300 covers the worst case 5 + 255 + 4 + 3 = 267.
    byte[] header = new byte[300];
    int headerPos = 0;

    while (true) {
      while (inPos < packetLength && headerLen != 0) {
	header[headerPos++] = inBuf[inPos++];
	inPacketList.IncCount();
	headerLen--;
	if (headerPos == 5) {   // length of pes-header
	  skipLen = header[4]; // isn't correct for private1
	  if (isDvdPrivate1Stream)
	    skipLen += 4;  // will be wrong for a long pes header
	  headerLen = skipLen;
	  if (outPos == 2 || outPos == 3)
	    headerLen += 3;
	}
      }
      if (inPos < packetLength)
	break;
      inPacket = inPacketList.Read();
      if (inPacket == null) {
	packetLength = 0;
	return;
      }
      inPos = inPacket.DataOffset;
      inBuf = inPacket.Buffer;
      packetLength = inPacket.UsedLength;
    }
    // Protected bytes = PES_packet_length minus the 3 flag/length bytes and the header data, plus
    // 4 for the sync window. Example: 2048 with 5 header bytes gives 2044.
    protectedLength = (header[0] << 8 | header[1])
            - (skipLen + 3) + 4;
    // The PTS flag is the top bit of the second flag byte, and the PTS starts at header[5].
    if ((header[3] & 0x80) == 0x80) {
      previousPts = currentPts;
      currentPts = new TimeStamp(header, 5);
    }
    // restore sync
    if (outPos >= 4) {
      try {
	sync = (uint)outBuf[outPos - 4]
	  | (uint)outBuf[outPos - 3] << 8
	  | (uint)outBuf[outPos - 2] << 16
	  | (uint)outBuf[outPos - 1] << 24;
	outPos -= 3;
      }
      catch (IndexOutOfRangeException) {
      }
    }
    else if (outPos == 2 || outPos == 3) {
      sync = (uint)header[headerPos - 3] << 8
	| (uint)header[headerPos - 2] << 16
	| (uint)header[headerPos - 1] << 24;
      protectedLength -= 3;
    }
    else {
      sync = 0xb4010000;
    }

    remainingProtectedLength = protectedLength;
  }

  private TimeStamp previousPts = null;
  private TimeStamp currentPts = null;
  private TimeStamp outputPts = null;
  private TimeStamp firstPts = null;

  /// <summary>
  /// Returns the PTS chosen by the previous call, one block behind. Fewer than 4 protected bytes
  /// consumed picks the previous header's PTS. Each PTS is handed out once.
  /// </summary>
  public TimeStamp GetPTS () {
    TimeStamp retPts = outputPts;

    /* if before the sync there are 3 padding bytes we can use the
       pts of the previous pic, if in last packet state other values too */

    /* MP2 & AC3: 5 padding bytes -> 4 is max, one sync = 4 remaining */
    if (protectedLength - remainingProtectedLength < 4) {
      outputPts = previousPts;
      previousPts = null;
    }
    else {
      outputPts = currentPts;
      currentPts = null;
    }
    if (retPts != null) {
      if (firstPts == null)
	firstPts = retPts;
      else
	if (retPts.Cycles + 63504000000L < firstPts.Cycles)
	  retPts.Cycles += TimeStamp.OverflowOffset;
    }
    return retPts;
  }

  /// <summary>
  /// Sync values 00 00 01 b9 and 00 00 01 ba protect a fixed 4 or 14 bytes. Any other header
  /// supplies a 2-byte length, and the next 4 bytes become the new sync.
  /// </summary>
  private void EvalSkipHeader() {
    if (sync == 0xb9010000) {
      remainingProtectedLength = 4;
      return;
    }
    else if (sync == 0xba010000) {
      remainingProtectedLength = 14;
      return;
    }

    byte[] header = new byte[10];
    int headerPos = 0;

    while (true) {
      while (inPos < packetLength && headerPos != 6) {
	header[headerPos++] = inBuf[inPos++];
	inPacketList.IncCount();
      }
      if (inPos < packetLength)
	break;
      inPacket = inPacketList.Read();
      if (inPacket == null) {
	packetLength = 0;
	return;
      }
      inPos = inPacket.DataOffset;
      inBuf = inPacket.Buffer;
      packetLength = inPacket.UsedLength;
    }
    // The -4 and +4 cancel: 0x07ec protects 2028 bytes.
    protectedLength = (header[0] << 8 | header[1]) - 4 + 4;
    remainingProtectedLength = protectedLength;
    sync = (uint)header[2] | (uint)header[3] << 8
      | (uint)header[4] << 16 | (uint)header[5] << 24;
    return;
  }

  public uint NextSync { get { return sync; } }
}
