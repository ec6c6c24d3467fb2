/*
 * Represents an MPEG timestamp as a count of cycles at 17,640,000 per second, which is 196 times
 * the 90 kHz PTS clock, and converts between that count, the 5-byte PES timestamp field and text.
 */
using System;

public class TimeStamp
{
  public const long PtsCycleFactor = 196;
  public const long CyclesPerSecond = 17640000;

  public long Cycles = 0;

  public const long OverflowOffset = 1683627180032L;

  public TimeStamp () {}

  public TimeStamp (long cycles)
  {
    Cycles = cycles;
  }

  public TimeStamp (byte[] buffer, int offset)
  {
    // Reassembles the 33-bit PTS from its 3-, 15- and 15-bit pieces, skipping the marker bits,
    // then scales it to cycles.
    Cycles = (buffer[offset] & 0x0eL) << 29;
    Cycles |= (long) buffer[offset +  1] << 22;
    Cycles |= (buffer[offset + 2] & 0xfeL) << 14;
    Cycles |= (long) buffer[offset + 3] << 7;
    Cycles |= (buffer[offset + 4] & 0xfeL) >> 1;

    Cycles *= PtsCycleFactor;
  }

  const long tolerance = 176400; // 1/100 second

  /// <summary>
  /// The bound is strict: a difference of exactly the tolerance does not count as equal.
  /// </summary>
  public bool IsNearlyEqual (long cycles)
  {
    if (Math.Abs (cycles - Cycles) < tolerance)
      return true;
    else
      return false;
  }

  public override string ToString ()
  {
    long h, m, s, c;
    // E.g. 17,640,000*3725 + 8,820,000 cycles give "01:02:05.08820000"; the fraction is printed as
    // raw leftover cycles.
    c = Cycles % CyclesPerSecond;

    h = Cycles / CyclesPerSecond;
    s = h % 60;
    h /= 60;
    m = h % 60;
    h /= 60;

    return String.Format ("{0:D2}:{1:D2}:{2:D2}.{3:D8}", h, m, s, c);
  }

  public string ToString (long frameCycles)
  {
    long h, m, s, c, f;
    c = Cycles % CyclesPerSecond;
    // The frame number counts whole frames within the second; e.g. 705,600-cycle frames (25 per
    // second) and a remainder of 8,820,000 give frame 12.
    f = c / frameCycles;
    c %= frameCycles;

    h = Cycles / CyclesPerSecond;
    s = h % 60;
    h /= 60;
    m = h % 60;
    h /= 60;

    return String.Format ("{0:D2}:{1:D2}:{2:D2}.{3:D2}", h, m, s, f);
  }

  public void Write (byte[] buffer, int offset, byte marker)
  {
    // Inverse of the byte constructor: the cycle count is truncated to PTS ticks and written as
    // 3-, 15- and 15-bit parts, each followed by a set marker bit, with marker ORed into the first
    // byte.
    long c = Cycles / PtsCycleFactor;

    buffer[offset + 4] = (byte) ((c & 0x7fL) << 1 | 1L);
    c >>= 7;

    buffer[offset + 3] = (byte) (c & 0xffL);
    c >>= 8;

    buffer[offset + 2] = (byte) ((c & 0x7fL) << 1 | 1L);
    c >>= 7;

    buffer[offset + 1] = (byte) (c & 0xffL);
    c >>= 8;

    buffer[offset] = (byte) ((c & 0x07L) << 1 | 1L | marker);
  }
}
