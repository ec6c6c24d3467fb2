/// <summary>
/// Writes a fixed 24-byte system header (start code 0x000001bb) from a static table. The size check
/// only prints a console message.
/// </summary>
internal class SystemHeader {
  private const int Length = 24;

  public void Write (ISplitWriter s) {
    if (buffer.Length != Length)
      System.Console.WriteLine("SystemHeader error");
    s.Write(buffer, 0, buffer.Length);
  }

  static private byte[] buffer = new byte [] {
    0x00,0x00,0x01,0xbb,0x00,0x12,0x80,0xc4,0xe1,0x00,0xe1,
    0x7f,0xb9,0xe0,0xe8,0xb8,0xc0,0x20,0xbd,0xe0,0x3a,0xbf,
    0xe0,0x02
  };
}
