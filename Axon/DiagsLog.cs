/*
 * Appends a timestamped message, with an optional exception's full text, to a log file in the
 * user's temp folder and echoes it to the console. The file is opened in append mode and closed
 * again on every call, and errors while opening or writing are swallowed so the caller never sees
 * them.
 */
using System;
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace Axon
{
  internal class DiagsLog
  {
    private const string logFilename = "Axon 2 diagnostics log.txt";

    public static void WriteLine(string logMessage)
    {
      WriteLine(logMessage, null);
    }

    public static void WriteLine(string logMessage, Exception ex)
    {
      StreamWriter logFileWriter = null;

      try
      {
        string tempPath = System.IO.Path.GetTempPath();

        logFileWriter = new StreamWriter(tempPath+"\\"+logFilename, true);
        logFileWriter.AutoFlush = true;

        // The en-GB format puts the day before the month.
        string timedLogMessage = DateTime.Now.ToString(new CultureInfo("en-GB", false)) + "." + DateTime.Now.Millisecond.ToString(new CultureInfo("en-GB", false)) + " " + logMessage;
        if (ex != null)
          timedLogMessage += "\r\n" + ex.ToString();

        logFileWriter.WriteLine(timedLogMessage);
        Console.WriteLine(timedLogMessage);
      }
      catch
      {
      }
      finally
      {
        if (logFileWriter != null)
        {
          logFileWriter.Close();
          logFileWriter = null;
        }
      }
    }
  }
}
