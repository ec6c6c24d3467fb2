/// <summary>
/// Holds an SCR as a base and a 0-299 extension. Each Next advances it by 86 base units plus 146
/// extension units (25946 extension units in all). Write packs the value into the six-byte SCR
/// field with its marker bits.
/// </summary>
internal class SystemClockReference {
  public void Next() {
    scrBase += 86;
    scrExtension += 146;
    // For example, an extension of 200 + 146 = 346 wraps to 46 and carries one into the base.
    if (scrExtension >= 300) {
      scrExtension -= 300;
      scrBase++;
    }
  }

  public int Write(byte[] buffer, int offset) {
    int extension = scrExtension;
    long scr = scrBase;
    buffer[offset + 5] = (byte)(((extension & 0x7f) << 1) | 0x01);
    extension >>= 7;
    buffer[offset + 4] = (byte)((extension & 0x03) | 0x04 | (int)(scr & 0x1f) << 3);
    scr >>= 5;
    buffer[offset + 3] = (byte)(scr & 0xff);
    scr >>= 8;
    buffer[offset + 2] = (byte)((int)(scr & 0x03) | 0x04 | (int)(scr & 0x7c) << 1);
    scr >>= 7;
    buffer[offset + 1] = (byte)(scr & 0xff);
    scr >>= 8;
    buffer[offset] = (byte)((int)(scr & 0x03) | 0x44 | (int)(scr & 0x1c) << 1);
    return 6;
  }

  public int Base {
    set { scrBase = value; scrExtension = 0; }
  }
  private long scrBase = 0;
  private int scrExtension = 0;
}
