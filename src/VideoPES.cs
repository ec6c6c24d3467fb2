/*
 * Splits an MPEG video stream carried in PES packets into blocks, each starting at a 00 00 01
 * start code with id 0x00, 0xb3 or 0xb8. Each Read fills the caller's buffer with one block and
 * returns its length, or 0 when packets run out. The constructor marks those ids as block starts,
 * consumes input up to the first block and fetches its PTS. PES header parsing, the state machine
 * and PTS tracking are in the base PES class.
 */
using System;

internal class VideoPES : PES, IPesStream {

  public VideoPES (PacketList pl, Packet p, uint s, int pos)
    :base(pl, p, s, pos) {
    // A Write id ends the current block. All other ids keep the base mapping: Ignore below 0xb9,
    // End from 0xb9 upwards, and Begin for this stream's own id.
    syncIdList[0x00] = SyncId.Write;
    syncIdList[0xb3] = SyncId.Write;
    syncIdList[0xb8] = SyncId.Write;
    /* evaluate first pes header */
    const int bufferLength = 0x10000;
    byte[] dummyBuffer = new byte[bufferLength];
    for (int i = 0; i < 4; i++)  // mpeg2 doesn't contain the stream id
      dummyBuffer[i] = 0xff;  // with sync 0x000001bb
    // The output is discarded; the 0xff bytes before offset 4 keep the sync EvalPesHeader rebuilds
    // from looking like zeros.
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
	  // The low byte of this four-byte window lags the input by three, which lets Parse take back
	  // a sync's first byte.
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
	  // The three oldest window bytes are 00 00 01, and the newest byte, sync >> 24, is the id.
	  if ((sync & 0xffffff) == 0x010000) {
	    Parse(syncIdList[sync >> 24]);
	  }
	  else {
	    continue;
	  }

	  if (parseState == 3) {
	    if (outPos >= outBuf.Length) {
	      inPacketList.Record.Log.Write(String.Format("Video PES: sync block too long ({0} bytes)\n",
							  outPos - offset));
	      // The block overran the buffer, so it is dropped and reading restarts at offset with the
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
	  // Unlike the audio parsers, this returns 0 rather than -1 at the end of the list.
	  return 0;
	}
	inPos = inPacket.DataOffset;
	inBuf = inPacket.Buffer;
	packetLength = inPacket.UsedLength;
      }
    }
  }
}
