/*
 * Writes timestamped log messages to the console or, in file mode, to a log file that is opened on
 * the first message and flushed after each write. Setting the file name closes any open stream so
 * the next write recreates it. After Close, file output stops for the rest of the object's life
 * and later writes go to the console.
 */
using System;
using System.IO;
using System.Text;

class ConsoleRecordLog : IRecordLog
{
  string fileName = "stream.log";
  bool isFileMode = false;
  /// <summary>
  /// Only Close clears this flag and nothing sets it back, so file output cannot resume once
  /// closed.
  /// </summary>
  bool isFileOpen = true;
  Stream logFile = null;

  public ConsoleRecordLog ()
  {
  }

  /// <summary>
  /// A log already opened under the old name is closed, so the next message opens the new one.
  /// </summary>
  public string FileName
  {
    set
    {
      if (logFile != null)
        logFile.Close ();
      logFile = null;
      fileName = value;
    }
  }

  public bool IsFileMode
  {
    get { return isFileMode; }
    set { isFileMode = value; }
  }

  public void Close ()
  {
    if (IsFileMode && logFile != null)
    {
      isFileOpen = false;
      logFile.Close ();
    }
  }

  public void Write (string message)
  {
    DateTime now = DateTime.Now;

    if (isFileMode && isFileOpen)
    {
      if (logFile == null)
        logFile = new FileStream (fileName, FileMode.Create);

      // Each field is padded to two digits, e.g. 9:05:03 becomes "09:05:03 " before the message;
      // no newline is added, so messages must carry their own.
      byte[] bytes = Encoding.ASCII.GetBytes (String.Format ("{0:D2}:{1:D2}:{2:D2} {3}",
                                                             now.Hour, now.Minute, now.Second, message));
      logFile.Write (bytes, 0, bytes.Length);
      logFile.Flush ();
    }
    else
    {
      Console.Write ("{0:D2}:{1:D2}:{2:D2} {3}", now.Hour, now.Minute, now.Second, message);
    }
  }
}
