/// <summary>
/// Same AC-3 parsing, but PES headers take four extra bytes.
/// </summary>
internal class DvdAC3_PES : AC3_PES, IPesStream {

  public DvdAC3_PES (PacketList pl, Packet p, uint s, int pos)
    :base(pl, p, s, pos) {
    isDvdPrivate1Stream = true;
  }
}
