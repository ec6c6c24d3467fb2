/*
 * Collects PESSplitWriter objects, numbering each by its position in the list, and closes and
 * forgets all of them on Close; splitting does nothing and no longest-file names are reported.
 */
using System;
using System.Collections;

class PESSplitWriterList : ISplitWriterList
{
  ArrayList writers;

  public PESSplitWriterList ()
  {
    writers = new ArrayList ();
  }

  public void Split ()
  {
  }

  public string LongestSplitFileNames
  {
    get {return " "; }
  }

  public ISplitWriter Add (string baseFileName, PSPackList.Data dataType)
  {
    // The stream number is the count before adding, so it runs across all data types: 0, 1, 2 in
    // Add order.
    ISplitWriter writer = new PESSplitWriter (baseFileName, writers.Count, dataType);
    writers.Add (writer);
    return writer;
  }

  public ISplitWriter this[int streamNum]
  {
    get { return (ISplitWriter) writers[streamNum]; }
  }

  public void Close ()
  {
    foreach (ISplitWriter writer in writers)
      writer.Close ();

    writers.Clear ();
  }
}
