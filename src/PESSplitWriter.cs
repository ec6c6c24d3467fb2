/*
 * Writes one stream, unsplit, into a single file. The file name is the base name plus a two-digit
 * stream number and an extension chosen by data type, or the bare base name for Other data. Split
 * does nothing, and an unknown data type leaves the writer inactive so writes are dropped.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

class PESSplitWriter : ISplitWriter
{
  string baseFileName;
  string fileNameExtension;
  Stream file;

  bool isActive = true;
  public bool IsActive
  {
    get { return isActive; }
    set
    {
      // Setting true is ignored; a deactivated writer cannot be reactivated.
      if (value == true)
        return;
      isActive = false;
      if (file != null)
        file.Close ();
    }
  }

  public PESSplitWriter (string baseFileName, int streamNum, PSPackList.Data dataType)
  {
    this.baseFileName = baseFileName;

    switch (dataType)
    {
      case PSPackList.Data.Video:
        // E.g. base "rec" and stream 1 give "rec_01.vpes"; MP2 and AC3 share the .apes extension.
        fileNameExtension = String.Format ("_{0:d2}.vpes", streamNum);
        break;

      case PSPackList.Data.MP2:
      case PSPackList.Data.AC3:
        fileNameExtension = String.Format ("_{0:d2}.apes", streamNum);
        break;

      case PSPackList.Data.Other:
        fileNameExtension = String.Format ("_{0:d2}.ts", streamNum);
        break;

      default:
        isActive = false;
        return;
    }

    // For Other data the extension computed above is not used and the file is the bare base name.
    file = new FileStream (dataType == PSPackList.Data.Other ? baseFileName 
                                   : String.Format ("{0}{1}", baseFileName, fileNameExtension), 
                           FileMode.Create, FileAccess.Write, FileShare.Read, 102400);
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

  public void Split ()
  {
  }

  public void Close ()
  {
    // An inactive writer has either no file or one already closed by IsActive, so Close skips it.
    if (!isActive)
      return;
    file.Close ();
  }
}
