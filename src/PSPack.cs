/*
 * Program stream packs of 0x800 bytes that buffer video payload. Read copies as much of a chunk as
 * fits and records a sort key. Write emits a pack header, the PES packet and, when more than 7
 * bytes are left, a padding packet, then resets the pack for reuse. FirstVideoPack also carries a
 * PTS and DTS, so its payload room is ten bytes smaller than VideoPack's. CompareTo orders packs
 * by sortCycles for the muxer.
 */
using System;

internal abstract class PSPack : IComparable {
  public const int Length = 0x800;

  protected long sortCycles = 0;
  public bool IsPFrame = false;
  public int CompareTo(Object obj) {
    if (obj is PSPack)
      return sortCycles.CompareTo(((PSPack)obj).sortCycles);
    else
      throw new System.ArgumentException("object is nat a PSPack");
  }
  public abstract void Write(ISplitWriter s, SystemClockReference scr);
  public abstract int Read(byte[] buffer, int offset, int length, long sortCycles, long ptsOffsetCycles);
}

internal class FirstVideoPack : PSPack {
  private byte[] buffer;
  private PackHeader packHeader;
  private PaddingPacket paddingPacket;
  const int dataOffset = 19;
  /// <summary>
  /// 14-byte pack header + 19-byte PES header + 2015 payload = 2048, one full pack.
  /// </summary>
  public new const int Length = 2015;
  private int usedLength = 0;
  private long ptsOffsetCycles = 0;

  private TimeStamp pts;
  private TimeStamp dts;

  public FirstVideoPack (int streamNum) {
    if (streamNum > 0xf)
      throw new ArgumentOutOfRangeException("VideoStreamNum too large");

    packHeader = new PackHeader();
    paddingPacket = new PaddingPacket();
    dts = new TimeStamp();
    pts = new TimeStamp();
    buffer = new byte[PSPack.Length];
    buffer[0] = 0;
    buffer[1] = 0;
    buffer[2] = 1;
    // 0xE0 | streamNum forms the video stream id, so streamNum must fit in four bits.
    buffer[3] = (byte)(0xe0 | streamNum);
    buffer[6] = 0x80;
    // Flags 0xC0 mark both PTS and DTS present, and header data length 10 makes room for the two
    // 5-byte stamps at 9 and 14.
    buffer[7] = 0xc0;
    buffer[8] = 10;
  }

  public override int Read (byte[] buffer, int offset, int length, long sortCycles, long ptsOffsetCycles) {
    // The first Read into an empty pack keeps its sort key and PTS offset. A later Read into the
    // same pack sets the DTS from its own key if none is set yet.
    if (this.sortCycles == 0) {
      this.sortCycles = sortCycles;
      this.ptsOffsetCycles = ptsOffsetCycles;
    }
    else if (dts.Cycles == 0) {
      // Dividing by SortFactor undoes PSPackList's sortDts * 7000 + index; for example, 630000003
      // / 7000 = 90000.
      dts.Cycles = sortCycles / PSMuxer.SortFactor;
      pts.Cycles = dts.Cycles + ptsOffsetCycles;
    }
    int packLength;
    if (Length - usedLength - length >= 0)
      packLength = length;
    else
      packLength = Length - usedLength;
    Array.Copy(buffer, offset, this.buffer, dataOffset + usedLength, packLength);
    // The DTS is taken from the first chunk only when that chunk fits completely here.
    if (packLength == length && dts.Cycles == 0) {
      dts.Cycles = this.sortCycles / PSMuxer.SortFactor;
      pts.Cycles = dts.Cycles + this.ptsOffsetCycles;
    }
    usedLength += packLength;
    return packLength;
  }

  public override void Write(ISplitWriter s, SystemClockReference scr) {
    // The PES length counts the 3 flag bytes, the 10 stamp bytes and the payload, hence usedLength
    // + 13.
    buffer[4] = (byte)((usedLength + 13) >> 8);
    buffer[5] = (byte)((usedLength + 13) & 0xff);
    pts.Write(buffer, 9, 48);
    dts.Write(buffer, 14, 16);
    // Up to 7 spare bytes become pack-header stuffing. More need a padding packet, which here
    // always exceeds its 6-byte minimum.
    int packStuffingLength = Length - usedLength;
    if (packStuffingLength <= 7){
      packHeader.Write(s, scr, packStuffingLength);
      s.Write(buffer, 0, usedLength + dataOffset);
    }
    else {
      packHeader.Write(s, scr, 0);
      s.Write(buffer, 0, usedLength + dataOffset);
      paddingPacket.Write(s, packStuffingLength);
    }
    // Zeroed keys make the next Read treat the pack as empty.
    dts.Cycles = 0;
    sortCycles = 0;
    usedLength = 0;
  }
}

internal class VideoPack : PSPack {
  private byte[] buffer;
  private PackHeader packHeader;
  private PaddingPacket paddingPacket;
  const int dataOffset = 9;
  /// <summary>
  /// 14 + 9 + 2025 = 2048 bytes.
  /// </summary>
  public new const int Length = 2025;
  private int usedLength = 0;

  public VideoPack (int streamNum) {
    if (streamNum > 0xf)
      throw new ArgumentOutOfRangeException("VideoStreamNum too large");
    packHeader = new PackHeader();
    paddingPacket = new PaddingPacket();
    buffer = new byte[PSPack.Length];
    buffer[0] = 0;
    buffer[1] = 0;
    buffer[2] = 1;
    buffer[3] = (byte)(0xe0 | streamNum);
    // No PTS/DTS flags and a zero header data length, so payload starts at byte 9.
    buffer[6] = 0x80;
    buffer[7] = 0;
    buffer[8] = 0;
  }

  public override int Read(byte[] buffer, int offset, int length, long sortCycles, long ptsOffsetCycles) {
    if (this.sortCycles == 0)
      this.sortCycles = sortCycles;
    int packLength;
    if (Length - usedLength - length >= 0)
      packLength = length;
    else
      packLength = Length - usedLength;
    Array.Copy(buffer, offset, this.buffer, dataOffset + usedLength, packLength);
    usedLength += packLength;
    return packLength;
  }

  public override void Write(ISplitWriter s, SystemClockReference scr) {
    // Only the 3 flag and length bytes precede the payload, hence usedLength + 3.
    buffer[4] = (byte)((usedLength + 3) >> 8);
    buffer[5] = (byte)((usedLength + 3) & 0xff);
    int packStuffingLength = Length - usedLength;
    if (packStuffingLength <= 7){
     packHeader.Write(s, scr, packStuffingLength);
      s.Write(buffer, 0, usedLength + dataOffset);
    }
    else {
      packHeader.Write(s, scr, 0);
      s.Write(buffer, 0, usedLength + dataOffset);
      paddingPacket.Write(s, packStuffingLength);
    }
    sortCycles = 0;
    usedLength = 0;
  }
}
