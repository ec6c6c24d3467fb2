/*
 * Writes a 14-byte pack header from a template, with the SCR at byte 4 and the stuffing count
 * (0-7) in byte 13. The stuffing is that many 0xff bytes taken from the template's tail.
 */
using System;

internal class PackHeader {
  public const int Length = 14;

  public void Write(ISplitWriter s, SystemClockReference scr, int packStuffingLength) {
    if (packStuffingLength > 7 || packStuffingLength <0)
      throw new ArgumentOutOfRangeException("illegal packStuffingLength");
    buffer[13] = (byte)(0xf8 | packStuffingLength);
    scr.Write(buffer, 4);
    s.Write(buffer, 0, Length + packStuffingLength);
  }

  private byte[] buffer = new byte[] {
    0x00,0x00,0x01,0xba, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    0x01,0x89,0xc3,   0x00,
    0xff,0xff,0xff,0xff,0xff,0xff,0xff
  };
}
