/*
 * Owns the ESSplitWriter objects of one recording and passes Split and Close on to each of them.
 * Each data type has its own counter, so stream numbers in file names run separately for video,
 * MP2 and AC3. The index-file flag given to the constructor is handed to every writer.
 */
using System;
using System.Text;
using System.Collections;

class ESSplitWriterList : ISplitWriterList
{
  ArrayList writers;

  int mpvCount = 0;
  int mp2Count = 0;
  int ac3Count = 0;
  public bool isWriteIddFiles = false;

  public ESSplitWriterList (bool isWriteIddFiles)
  {
    writers = new ArrayList ();
    this.isWriteIddFiles = isWriteIddFiles;
  }

  public void Split ()
  {
    for (int i = 0; i < writers.Count; ++i)
    {
      ((ISplitWriter) writers[i]).Split ();
    }
  }

  public string LongestSplitFileNames
  {
    get
    {
      if (writers.Count == 0)
        return "";

      // The longest part is taken from the first writer only, and that part index is used for all
      // writers, giving e.g. "rec_02_00.mpv rec_02_00.mp2 " with a trailing space.
      int splitPos = ((ESSplitWriter) writers[0]).MaxLengthSplitPos;

      StringBuilder targetNames = new StringBuilder ();

      foreach (ESSplitWriter writer in writers)
      {
        targetNames.Append (writer.GetFileName (splitPos));
        targetNames.Append (" ");
      }
      return targetNames.ToString ();
    }
  }

  public ISplitWriter Add (string baseFileName, PSPackList.Data dataType)
  {
    int streamNum = 99;

    switch (dataType)
    {
      case PSPackList.Data.Video:
        streamNum = mpvCount++;
        break;

      case PSPackList.Data.MP2:
        streamNum = mp2Count++;
        break;

      case PSPackList.Data.AC3:
        streamNum = ac3Count++;
        break;

      default:
        // Unsupported types add no writer and return null, so list positions count only accepted
        // streams.
        return null;
    }

    ISplitWriter writer = new ESSplitWriter (baseFileName, streamNum, dataType, isWriteIddFiles);
    writers.Add (writer);
    return writer;
  }

  public ISplitWriter this[int streamNum]
  {
    // The index is the position in Add order, not the per-type stream number.
    get { return (ISplitWriter) writers[streamNum]; }
  }

  public void Close ()
  {
    foreach (ISplitWriter writer in writers)
      writer.Close ();
  }
}
