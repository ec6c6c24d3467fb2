/*
 * Splits an MPEG audio stream carried in PES packets into frames, each starting at an 0xFF byte
 * followed by 0xFC or 0xFD. Each Read returns one frame in the caller's buffer, or -1 when packets
 * run out. The constructor reads up to the first frame and fetches its PTS, so later reads pair
 * frames with timestamps. The base PES class does the header parsing and the block state machine.
 */
using System;

internal class MP2_PES : PES, IPesStream {

  public MP2_PES (PacketList pl, Packet p, uint s, int pos)
    :base(pl, p, s, pos) {

    /* evaluate first pes header */
    const int bufferLength = 0x10000;
    // This buffer is discarded; the 0xff prefix stops EvalPesHeader from restoring sync as zeros.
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
	  // Copying the low byte of the window delays output by three bytes, so Parse can retract a
	  // sync's first byte.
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
	  // The mask keeps the lowest bit of the second byte free, so both 0xFF 0xFC and 0xFF 0xFD
	  // match.
	  if ((sync & 0xfeff) == 0xfcff) {
	    Parse(SyncId.Write);
	  }
	  else if ((sync & 0xffffff) == 0x010000) {
	    Parse(syncIdList[sync >> 24]);
	  }
	  else {
	    continue;
	  }

	  if (parseState == 3) {
	    if (outPos >= outBuf.Length) {
	      inPacketList.Record.Log.Write(String.Format("MP2 PES: sync block too long ({0} bytes)\n",
							   outPos - offset));
	      // The frame overran the buffer, so it is discarded and the next one is read from offset
	      // again.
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
	  return -1;
	}
	inPos = inPacket.DataOffset;
	inBuf = inPacket.Buffer;
	packetLength = inPacket.UsedLength;
      }
    }
  }
}
