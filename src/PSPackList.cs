/// <summary>
/// Spreads elementary stream chunks over preallocated packs. Write copies each chunk through
/// consecutive packs and tags each with sortDts * SortFactor plus its index. Read hands the filled
/// packs to a PSMuxer and recycles the list. A Write leaves packNum on its last, partly filled
/// pack, which the next Write continues. The three-argument Write only prints a console message,
/// and Split and Close do nothing.
/// </summary>
internal interface ISplitWriter {
  void Write(byte[] buffer, int offset, int length);
  void Write(byte[] buffer, int offset, int length, long sortDts, long ptsOffset, bool isPFrame);
  void Split();
  void Close();

  bool IsActive { get; set; }
}

internal class PSPackList : ISplitWriter {
  public enum Data {Video, MP2, AC3, Other, None}

  public bool IsActive {
      get { return isActive; }
      set { isActive = value; }
  }

  public void Split() {
  }

  public void Close() {
  }

  private PSPack[] packList;
  private int packNum = 0;
  private bool isActive = true;

  public PSPackList (Data data, int streamNum, int packetNum) {
    // packetNum must be at least 700 for video and 100 for audio, or the fill loops below run past
    // the array.
    packList = new PSPack[packetNum];
    switch (data) {
    case Data.Video:
      packList[0] = new FirstVideoPack(streamNum);
      for (int i = 1; i < PSMuxer.VideoStreamFactor; i++)
	packList[i] = new VideoPack(streamNum);
      break;
    case Data.MP2:
      packList[0] = new FirstMP2Pack(streamNum);
      for (int i = 1; i < PSMuxer.AudioStreamFactor; i++)
	packList[i] = new MP2Pack(streamNum);
      break;
    case Data.AC3:
      packList[0] = new FirstAC3Pack(streamNum);
      for (int i = 1; i < PSMuxer.AudioStreamFactor; i++)
	packList[i] = new AC3Pack(streamNum);
      break;
    }
  }

  public void Read (PSMuxer mux) {
    // The partly filled last pack is not handed over; it moves to the front and keeps filling on
    // the next Write.
    for (int i = 0; i < packNum; i++)
      mux.Read(packList[i]);
    // Swapping rather than copying keeps each pack object in the array exactly once.
    PSPack lastPack = packList[packNum];
    packList[packNum] = packList[0];
    packList[0] = lastPack;
    packNum = 0;
  }

  public void Write(byte[] buffer, int offset, int length) {
    System.Console.WriteLine("Don't use this implementation of PSPakckList!");
  }

  public void Write(byte[] buffer, int offset, int length, long sortDts, long ptsOffset, bool isPFrame) {
    if (isPFrame)
      packList[packNum].IsPFrame = true;

    int lengthRest = length;
    int offsetRest = offset;
    // For example, sortDts 90000 gives 630000000. Adding the pack index keeps one chunk's packs in
    // order after sorting.
    long sortCycles = sortDts * PSMuxer.SortFactor;
    try{
      int packLength;
      do {
	// packNum++ takes effect before the argument is evaluated, so the pack at index i gets
	// sortCycles + i + 1.
	packLength = packList[packNum++].Read(buffer, offsetRest, lengthRest, sortCycles + packNum, ptsOffset);
	lengthRest -= packLength;
	offsetRest += packLength;
      } while (lengthRest > 0);
    }
    catch (System.IndexOutOfRangeException e) {
      System.Console.WriteLine("VideoPackList.maxPackNum too small");
      throw e;
    }
    // The loop leaves packNum one past the last pack used. Stepping back makes the next Write
    // resume that pack.
    packNum--;  // last pack not completely filled
  }
}
