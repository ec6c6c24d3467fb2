/*
 * Decodes a program association section into 32-bit entries, each a 16-bit service id above a PID
 * in the low 13 bits, and looks up a service's PID. Read returns the whole section size, or 0 for
 * a wrong table id or bad header. It returns -4 when the entry area isn't a multiple of four
 * bytes.
 */
using System;
using System.Text;

internal class ProgramAssociationSection : PSISection {
  public int TransportStreamId { get { return TableIdExtension; } }
  public int ProgramListLength { get { return programListLength; } }

  public int ServiceId (int Pos) {
    if (Pos >= programListLength || Pos < 0) return -1;
    // The service id is the entry's upper 16 bits.
    return (int)(ProgramList[Pos] >> 16);
  }

  public int Pid (int Pos) {
    if (Pos >= programListLength || Pos < 0) return -1;
    return (int)(ProgramList[Pos] & 0x1fff);

  }

  public override string ToString() {
    StringBuilder sb = new StringBuilder("program association section\n");
    sb.AppendFormat("   transport stream id: {0:x4}\n",  TransportStreamId);
    sb.Append(base.ToString());
    for (int i = 0; i < programListLength; i++)
      sb.AppendFormat("   service id/pid:      {0:x4} {1:x4}\n", ServiceId(i), Pid(i));
    return sb.ToString();
  }

  public ProgramAssociationSection() {
    // 0x101 slots exceed the 253 entries that a SectionLength of 1021 allows: (1016 / 4) - 1.
    ProgramList = new uint[0x101];
  }

  override public int Read(byte[] Buffer, int Offset)
  {
    if (Buffer[Offset] != (int)Ids.ProgramAssociation) return 0;
    if (base.Read(Buffer, Offset) == 0) return 0;
    if (((SectionLength - 5) % 4) != 0) return -4;

    // SectionLength covers 5 header bytes, 4 bytes per entry and a 4-byte CRC, hence the -1. For
    // example, 17 gives 12 / 4 - 1 = 2 entries.
    programListLength = ((SectionLength - 5) / 4) - 1;
    for (int i = 0; i < programListLength; i++)
      ProgramList[i] = ((uint)Buffer[Offset + 8 + (4 * i)] << 24)
              | ((uint)Buffer[Offset + 9 + (4 * i)] << 16)
              | ((uint)Buffer[Offset + 10 + (4 * i)] << 8)
              | Buffer[Offset + 11 + (4 * i)];
    // Adds the table id and the two length bytes to give the full section size.
    return SectionLength + 3;
  }

  public int FindPid(int serviceId) {
    for (int i = 0; i < programListLength; i++)
      if (ServiceId(i) == serviceId)
	return Pid(i);
    // No entry matched; ParsePat catches this and logs it.
    throw new ArgumentException();
  }

  private int programListLength;
  private uint[] ProgramList;
}
