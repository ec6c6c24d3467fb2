/*
 * Writes one elementary stream (video, MP2 or AC3) into a sequence of numbered part files, opening
 * the next part on each Split. When index files are enabled, it also writes an index file per part
 * and, for video, an XML info file. Each part is named from the base name, a two-digit part
 * counter starting at 1 and the stream number. When a part closes, its name is recorded and the
 * longest part is remembered, so callers can look up file names by part index. Unsupported data
 * types leave the writer inactive, and writes then do nothing.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;

class ESSplitWriter : ISplitWriter
{
  int streamNum;
  byte iddVersion;
  string baseFileName;
  string fileNameExtension;
  /// <summary>
  /// Number of the next part to open; OpenNextFiles uses it and then increments it.
  /// </summary>
  int splitCount = 1;
  FileStream file = null;
  Stream iddFile = Stream.Null;
  Stream infoFile = Stream.Null;
  public BinaryWriter IddWriter = null;
  public BinaryWriter InfoWriter = null;
  bool isWriteIddFiles;
  ArrayList fileNames;
  long maxFileLength = 0;
  /// <summary>
  /// Index into fileNames of the longest part closed so far; stays 0 when no part has been closed.
  /// </summary>
  int maxLengthSplitPos = 0;

  public bool IsActive
  {
    get { return isActive; }
    // Only false has an effect: it deactivates the writer and closes the current part, recording
    // its name and length the same way Split does.
    set
    {
      if (value == true)
        return;
      isActive = false;
      if (file != null)
      {
        file.Flush ();
        fileNames.Add(file.Name);
	if (file.Length > maxFileLength)
	{
          maxFileLength = file.Length;
	  maxLengthSplitPos = fileNames.Count - 1;
	}
        file.Close ();
      }
    }
  }
  bool isActive = true;

  public int MaxLengthSplitPos
  {
    get { return maxLengthSplitPos; }
  }

  public string GetFileName (int splitPos)
  {
    // Out-of-range positions yield an empty string, so a position taken from another writer with
    // more parts gives "" here.
    if (splitPos >= fileNames.Count || splitPos < 0)
      return "";
    else
      return (string) fileNames[splitPos];
  }

  public ESSplitWriter (string baseFileName, int streamNum, PSPackList.Data dataType, bool isWriteIddFiles)
  {
    this.isWriteIddFiles = isWriteIddFiles;
    fileNames = new ArrayList ();
    this.baseFileName = baseFileName;
    this.streamNum = streamNum;
    switch (dataType)
    {
      case PSPackList.Data.Video:
        fileNameExtension = ".mpv";
        iddVersion = 2;
        break;

      case PSPackList.Data.MP2:
        fileNameExtension = ".mp2";
        iddVersion = 3;
        break;

      case PSPackList.Data.AC3:
        fileNameExtension = ".ac3";
        iddVersion = 3;
        break;

      // Any other data type opens no files and marks the writer inactive, so Write returns without
      // writing.
      default:
        isActive = false;
        return;
    }

    OpenNextFiles ();
  }

  void OpenNextFiles ()
  {
    // With base "rec", counter 1 and stream 0 this gives "rec_01_00.mpv"; the counter is
    // incremented after use.
    string fileName = String.Format ("{0}_{1:d2}_{2:d2}{3}", baseFileName, splitCount++,
                                     streamNum, fileNameExtension);
    file = new FileStream (fileName, FileMode.Create, FileAccess.Write, FileShare.Read, 102400);

    // For video the extension is dropped, so index names become "rec_01_00.mpv.info" and
    // "rec_01_00.idd"; audio keeps it, giving "rec_01_00.mp2.idd".
    if (fileNameExtension == ".mpv")
      fileName = String.Format ("{0}_{1:d2}_{2:d2}", 
                                baseFileName, splitCount - 1, streamNum);

    if (isWriteIddFiles)
    {
      if (fileNameExtension == ".mpv")
        infoFile = new FileStream (fileName + ".mpv.info", FileMode.Create);
      else
        infoFile = Stream.Null;
      iddFile = new FileStream (fileName + ".idd", FileMode.Create);
    }
    else
    {
      iddFile = Stream.Null;
      infoFile = Stream.Null;
    }
    // The header, "idd" plus the version byte (2 for video, 3 for audio), is written even when
    // index files are off; it then goes to Stream.Null and is discarded.
    IddWriter = new BinaryWriter (iddFile);
    byte[] signature = System.Text.Encoding.ASCII.GetBytes ("idd");
    IddWriter.Write (signature, 0, signature.Length);
    IddWriter.Write (iddVersion);

    InfoWriter = new BinaryWriter (infoFile);
    // The XML prolog and the opening IndexContainer element start the info file; CloseIndexFiles
    // appends the closing tag.
    InfoWriter.Write (Encoding.UTF8.GetBytes (
                      "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                    + "<IndexContainer xmlns=\"http://www.cuttermaran.de\"><Version>1.61</Version>"));
  }

  public void Write (byte[] buffer, int offset, int length, long sortDts, long ptsOffset, bool isPFrame)
  {
    if (!isActive)
      return;
    file.Write (buffer, offset, length);
  }

  public void Write (byte[] buffer, int offset, int length)
  {
    if (!isActive)
      return;
    file.Write (buffer, offset, length);
  }

  void CloseIndexFiles ()
  {
    iddFile.Close ();
    if (infoFile.CanWrite)
      InfoWriter.Write (Encoding.UTF8.GetBytes ("</IndexContainer>"));
    infoFile.Close ();
  }

  public void Split ()
  {
    CloseIndexFiles ();

    if (!isActive)
      return;
    // Flushing before reading Length makes the recorded size include buffered bytes, and recording
    // name and size before closing lets GetFileName and MaxLengthSplitPos cover this part.
    file.Flush ();
    fileNames.Add(file.Name);
    if (file.Length > maxFileLength)
    {
      maxFileLength = file.Length;
      maxLengthSplitPos = fileNames.Count - 1;
    }
    file.Close ();
    // Opening the next part also starts fresh index files with a new header.
    OpenNextFiles ();
  }

  public void Close ()
  {
    CloseIndexFiles ();

    if (!isActive)
      return;
    file.Flush ();
    fileNames.Add(file.Name);
    if (file.Length > maxFileLength)
    {
      maxFileLength = file.Length;
      maxLengthSplitPos = fileNames.Count - 1;
    }
    file.Close ();

    iddFile.Close ();
  }
}
