/*
 * Splits an AC-3 stream carried in PES packets from a PacketList into sync blocks, each starting
 * at a 0x0B 0x77 byte pair. Each Read call fills the caller's buffer with one block and returns
 * its length. The constructor runs one Read and then GetPTS, so the first PTS is ready before any
 * caller reads. The base PES class parses headers, runs the state machine and tracks PTS; Read
 * drives it by calling Parse on each sync.
 */
using System;

internal class AC3_PES : PES, IPesStream {

  public AC3_PES (PacketList pl, Packet p, uint s, int pos)
    :base(pl, p, s, pos) {

    /* evaluate first pes header */
    /* a dvd ac3 pes contains the stream id and the number of frames */
    /* in the first 4 bytes */
    const int bufferLength = 0x10000;
    // The output of this Read is thrown away; it only consumes input up to the first block. The
    // 0xff bytes before offset 4 keep EvalPesHeader from rebuilding sync out of zeros.
    byte[] dummyBuffer = new byte[bufferLength];
    for (int i = 0; i < 4; i++)
      dummyBuffer[i] = 0xff;
    Read(dummyBuffer, 4);
    GetPTS();
  }

  public override int Read(byte[] buffer, int offset) {
    while (true) {
      outBuf = buffer;
      outPos = offset;

      if (parseState == 3) {
	try {
	  outBuf[outPos++] = (byte)(sync & 0xff);
	}
	catch (IndexOutOfRangeException) {
	  outPos++;
	}
	parseState = 2;
      }
      bool isTooLong = false;
      while (true) {
	while (inPos < packetLength) {
	  // sync holds the last four input bytes, newest on top. Its low byte lags the input by three,
	  // so the byte copied out can still be taken back when a sync turns out to start the next
	  // block.
	  sync = (sync >> 8) | ((uint)inBuf[inPos++] << 24);
	  inPacketList.IncCount();
	  remainingProtectedLength--;

	  if (readMode) {
	    if (outPos < outBuf.Length) {
	      outBuf[outPos++] = (byte)(sync & 0xff);
	    }
	    else {
	      outPos++;
	    }
	  }
	  // Low 16 bits of 0x770b mean the two oldest window bytes were 0x0B, then 0x77.
	  if ((sync & 0xffff) == 0x770b)
	    Parse(SyncId.Write);
	  else if ((sync & 0xffffff) == 0x010000) {
	    Parse(syncIdList[sync >> 24]);
	  }
	  else {
	    continue;
	  }
	  if (parseState == 3) {
	    if (outPos >= outBuf.Length) {
	      inPacketList.Record.Log.Write(String.Format("AC3 PES: sync block too long ({0} bytes)\n",
							  outPos - offset));
	      // An overlong block is dropped: the outer loop restarts at offset and keeps only the
	      // next block.
	      isTooLong = true;
	      break;
	    }
	    else {
	      return outPos - offset;
	    }
	  }
	}
	if (isTooLong)
	  break;
	inPacket = inPacketList.Read();
	if (inPacket == null) {
	  packetLength = 0;
	  // -1 tells the caller the PacketList has run out.
	  return -1;
	}
	inPos = inPacket.DataOffset;
	inBuf = inPacket.Buffer;
	packetLength = inPacket.UsedLength;
      }
    }
  }
}
