/*
 * Writes a padding PES packet (id 0xbe) of a given total length, filled with 0xff. The length
 * field holds the bytes after the six-byte header, so 46 is stored as 40.
 */
using System;
internal class PaddingPacket {
  private byte[] buffer;

  public PaddingPacket() {
    buffer = new byte[PSPack.Length];
    buffer[0] = 0;
    buffer[1] = 0;
    buffer[2] = 1;
    buffer[3] = 0xbe;  // pad pes
    for (int i = 6; i < buffer.Length; i++) {
      buffer[i] = (byte)0xff;
    }
  }

  public void Write (ISplitWriter s, int length) {
    if (length < 6)
      throw new ArgumentException("length too small");
    buffer[4] = (byte)((length - 6 & 0xff00) >> 8);
    buffer[5] = (byte)((length - 6) & 0x00ff);
    s.Write(buffer, 0, length);
  }
}
