using System;

/// <summary>
/// Common 8-byte header of an MPEG-2 PSI section. Read returns 8, or 0 to reject.
/// </summary>
internal abstract class PSISection {
  /// <summary>
  /// Version is bits 1..5 of byte 5 and current_next is bit 0.
  /// </summary>
  public int VersionNumber { get { return (Byte3 & 0x3e) >> 1; } }
  public bool IsCurrent { get { return (Byte3 & 0x01) == 0x01; } }
  public int SectionNumber { get { return sectionNumber; } }
  public int LastSectionNumber { get { return lastSectionNumber; } }

  public override string ToString () {
    return String.Format("   version number:      {0}\n" +
			 "   current:             {1}\n" +
			 "   section:             {2}\n" +
			 "   last section:        {3}\n",
			 VersionNumber,
			 IsCurrent,
			 sectionNumber,
			 lastSectionNumber);
  }

  public enum Ids {
    ProgramAssociation = 0,
    ConditionalAccess  = 1,
    ProgramMap         = 2
  }

  private int Word1;
  protected int Word2;
  private int Byte3;
  private int sectionNumber;
  private int lastSectionNumber;
  protected int SectionLength;

  virtual public int Read(byte[] Buffer, int Offset)
  {
    Word1 = Buffer[Offset + 1] << 8 | Buffer[Offset + 2];
    // The section syntax indicator must be set. SectionLength is the low 12 bits, limited to 1021.
    if ((Word1 & 0x8000) != 0x8000) return 0;
    SectionLength = Word1 & 0x0fff;
    if (SectionLength > 1021) return 0;

    Word2 = Buffer[Offset + 3] << 8 | Buffer[Offset + 4];
    Byte3 = Buffer[Offset + 5];
    sectionNumber = Buffer[Offset + 6];
    lastSectionNumber = Buffer[Offset + 7];
    return 8;
  }
}
