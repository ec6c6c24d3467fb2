/*
 * Base class for PSI table sections. Read decodes the common eight-byte header at Offset and keeps
 * the length, table id extension, version, current flag and section numbers for the properties.
 * Subclasses check the table id in the first byte. Read returns 8 for the header bytes consumed,
 * or 0 when the syntax bit is clear or the length exceeds 1021.
 */
using System;

internal abstract class PSISection {
  /// <summary>
  /// Version is bits 1-5 of the sixth header byte. For example, 0xC5 gives (0x04)&gt;&gt;1 = 2, and
  /// its set bit 0 makes IsCurrent true.
  /// </summary>
  public int VersionNumber { get { return (versionAndCurrentNext & 0x3e) >> 1; } }
  public bool IsCurrent { get { return (versionAndCurrentNext & 0x01) == 0x01; } }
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

  private int syntaxAndLength;
  protected int TableIdExtension;
  private int versionAndCurrentNext;
  private int sectionNumber;
  private int lastSectionNumber;
  protected int SectionLength;

  virtual public int Read(byte[] Buffer, int Offset)
  {
    syntaxAndLength = Buffer[Offset + 1] << 8 | Buffer[Offset + 2];
    if ((syntaxAndLength & 0x8000) != 0x8000) return 0;
    // The low 12 bits count the bytes that follow the length field.
    SectionLength = syntaxAndLength & 0x0fff;
    if (SectionLength > 1021) return 0;

    TableIdExtension = Buffer[Offset + 3] << 8 | Buffer[Offset + 4];
    versionAndCurrentNext = Buffer[Offset + 5];
    sectionNumber = Buffer[Offset + 6];
    lastSectionNumber = Buffer[Offset + 7];
    return 8;
  }
}
