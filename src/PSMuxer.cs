/*
 * Collects filled PSPacks from the pack lists, then writes them sorted by sortCycles. Each pack
 * gets the next system clock reference. The list is cleared afterwards for the next round.
 */
using System.Collections;

internal class PSMuxer {
  public const int AudioStreamFactor = 100;
  public const int VideoStreamFactor = 700;
  public const int SortFactor = VideoStreamFactor * 10;
  public const long FirstDts = 8467200L;
  private ArrayList packList;
  private SystemClockReference scr;

  public PSMuxer () {
    packList = new ArrayList();
    scr = new SystemClockReference();
  }

  public void Read(PSPack pack) {
    packList.Add(pack);

  }
  public void Write(ISplitWriter s) {
    packList.Sort();
    foreach (PSPack p in packList) {
      p.Write(s, scr);
      scr.Next();
    }
    packList.Clear();
  }
}
