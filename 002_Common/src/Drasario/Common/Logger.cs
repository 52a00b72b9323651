/*
 * Prefixes log messages with a namespace tag before passing them to Unity's Debug API, and in the
 * editor wraps each line in a color tag. It also copies every Unity log message into a text file
 * for the current session under the persistent data path. The static constructor subscribes
 * LogReceived to Unity's threaded log callback, so every Debug call, including those made by Log,
 * LogWarning and LogError, reaches LogMessage. File output starts only after a caller sets
 * _EnableFileLog to true and _MainThread to a thread. The submit methods count, read, delete or
 * trim the files in the log folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using UnityEngine;

namespace Drasario.Common
{
  public class Logger
  {
    private static readonly string LogFileDirectory;
    private static string LogFileName;

    /// <summary>
    /// Both of these fields must be set before any message is written to a file: this flag and the
    /// main thread reference.
    /// </summary>
    public static bool _EnableFileLog;
    public static Thread _MainThread;

    static Logger()
    {
      _EnableFileLog = false;
      _MainThread = null;

      LogFileDirectory = "Logs";
      LogFileName = "Log.txt";

      Application.logMessageReceivedThreaded += new Application.LogCallback(LogReceived);
      // Each run writes to its own file, named after the UTC start time with '/' and ':' replaced
      // by '-'. Files from earlier runs therefore have other names and count as pending.
      LogFileName = "Log_" + DateTime.UtcNow.ToString().Replace("/", "-").Replace(":", "-") +  ".txt";
    }

    #region MessageReceiver
    public static void LogReceived(string condition, string stackTrace, LogType type)
    {
      // Every message Unity reports arrives here, and the stack trace is written after a blank
      // line.
      LogMessage(type,condition+"\n\n"+stackTrace);
    }
    #endregion

    #region CoreAPI
    public static void Log(string nameSpace, object message)
    {
      Log(nameSpace, message, null);
    }

    public static void Log(string nameSpace, object message, UnityEngine.Object context)
    {
      // Convert.ToString turns a null message into an empty string, so a null message is logged as
      // just the prefix.
      Debug.Log(BuildMessage(nameSpace, Convert.ToString(message), _ColorFromType(LogType.Log)), context);
    }

    public static void LogWarning(string nameSpace, object message)
    {
      LogWarning(nameSpace, message, null);
    }

    public static void LogWarning(string nameSpace, object message, UnityEngine.Object context)
    {
      Debug.LogWarning(BuildMessage(nameSpace, Convert.ToString(message), _ColorFromType(LogType.Warning)), context);
    }

    public static void LogError(string nameSpace, object message)
    {
      LogError(nameSpace, message, null);
    }

    public static void LogError(string nameSpace, object message, UnityEngine.Object context)
    {
      Debug.LogError(BuildMessage(nameSpace, Convert.ToString(message), _ColorFromType(LogType.Error)), context);
    }
    #endregion

    #region SubmitAPI
    /// <summary>
    /// Returns true when the log folder holds any file other than the current session's file.
    /// </summary>
    public static bool _HasPendingLogFile()
    {
      FileInfo[] files = GetLogFilesInfo();

      int nonCurrentLogFileCount = 0;
      for (int i = 0; i < files.Length; i++)
      {
        if (files[i].Name != LogFileName)
          nonCurrentLogFileCount++;
      }

      return nonCurrentLogFileCount > 0;
    }

    public static Dictionary<string, string> _ReadLogFiles()
    {
      FileInfo[] files = GetLogFilesInfo();

      Dictionary<string, string> logFilesContent = new Dictionary<string, string>(files.Length);

      for (int i = 0; i < files.Length; i++)
      {
        if (files[i].Name != LogFileName)
        {
          using (StreamReader reader = files[i].OpenText())
          {
            // Each entry is keyed by file name and holds the file's whole text, read into memory.
            logFilesContent.Add(files[i].Name, reader.ReadToEnd());
          }
        }
      }

      return logFilesContent;
    }

    public static void _DeleteLogFiles()
    {
      FileInfo[] logFiles = GetLogFilesInfo();

      for (int i = 0; i < logFiles.Length; i++)
      {
        if (logFiles[i].Name != LogFileName)
          logFiles[i].Delete();
      }
    }

    /// <summary>
    /// Deletes files by earliest creation time until the folder's total size is at most maxSize.
    /// The total includes the current session file, so that file can be deleted too.
    /// </summary>
    public static void _DeleteLogFileUntilSize(long maxSize)
    {
      FileInfo[] logFiles = GetLogFilesInfo();
      long logFilesSize = ComputeLogFilesSize(logFiles);

      while (logFilesSize > maxSize)
      {
        logFiles = DeleteOldestFile(logFiles);
        logFilesSize = ComputeLogFilesSize(logFiles);
      }
    }

    public static long _ComputeLogFilesSize()
    {
      return ComputeLogFilesSize(GetLogFilesInfo());
    }
    #endregion

    private static bool IsOnMainThread()
    {
      // CurrentThread is never null, so while _MainThread is null this returns false and nothing
      // is written to a file.
      if (Thread.CurrentThread == _MainThread)
        return true;

      return false;
    }

    private static void LogMessage(LogType type,object message,UnityEngine.Object context = null)
    {
      // Messages that Unity reports from any thread other than _MainThread are dropped from the
      // file.
      if (_EnableFileLog && IsOnMainThread())
      {
        string contextName = "";
        if (context != null)
        {
          if (context is UnityEngine.GameObject)
            contextName = ((GameObject)context).name;

          // A MonoBehaviour's name replaces the name set by the GameObject check.
          if (context is UnityEngine.MonoBehaviour)
            contextName = ((MonoBehaviour)context).name;
        }

        string logMessage = "[" + System.DateTime.UtcNow.ToString() + "] " + type.ToString().ToUpper() + " : \n";

        if (contextName.Length > 0)
          logMessage += "Context : " + contextName + "\n";

        logMessage += message + "\n";
        logMessage += "-------------------------------------------------------------------\n\n";
        // Only tags for this message type's color are removed. For example, a Warning message has
        // its "<color=yellow>" tags removed, but tags of any other color stay in the text.
        logMessage = logMessage.Replace(_ColorBeginBalise(_ColorFromType(type)), "");
        logMessage = logMessage.Replace(_ColorEndBalise(), "");

        AppendToLogFile(logMessage);
      }
    }

    private static string BuildMessage(string nameSpace, string message, string color)
    {
      // nameSpace must not be null. An empty nameSpace skips the bracketed prefix.
      if (nameSpace.Length > 0)
      {
        if (Application.isEditor)
          return RebuildWithColor(color, "<b>[" + nameSpace + "]</b> " + message);
        else return "[" + nameSpace + "] " + message;
      }
      return RebuildWithColor(color, message);
    }

    private static string RebuildWithColor(string color,string message)
    {
      if (Application.isEditor)
      {
        // Each line gets its own tags, so "a\nb" in grey becomes
        // "<color=grey>a</color>\n<color=grey>b</color>\n", with a trailing newline added.
        string[] msgLines = message.Split('\n');
        string newMsg = "";
        for (int i = 0; i < msgLines.Length; ++i)
          newMsg += _ColorBeginBalise(color) + msgLines[i] + _ColorEndBalise() + "\n";

        return newMsg;
      }
      return message;
    }

    private static string _ColorFromType(LogType type)
    {
      switch (type)
      {
        case LogType.Log:
          return "grey";

        case LogType.Warning:
          return "yellow";

        case LogType.Exception:
        case LogType.Assert:
        case LogType.Error:
          return "red";

        default:
          return "grey";
      }
    }

    private static string _ColorBeginBalise(string color)
    {
      return "<color=" + color + ">";
    }

    private static string _ColorEndBalise()
    {
      return "</color>";
    }

    private static void AppendToLogFile(string message)
    {
      string path = GetPersistentDataFilePath(LogFileDirectory, LogFileName);
      string dir = System.IO.Path.GetDirectoryName(path);

      // Build directory
      if (!System.IO.Directory.Exists(dir))
        System.IO.Directory.CreateDirectory(dir);

      using (StreamWriter sw = File.AppendText(path))
      {
        sw.WriteLine(message);
      }
    }

    private static bool IsOnMobilePlatform()
    {
      // Returns true for the Windows, Android and iPhone players.
      return (Application.platform == RuntimePlatform.WindowsPlayer ||
              Application.platform == RuntimePlatform.Android ||
              Application.platform == RuntimePlatform.IPhonePlayer );
    }

    private static string GetPersistentDataFilePath(string folder, string filename)
    {
      string path = "";

      if (IsOnMobilePlatform())
      {
        // Only the iPhone player gets an extra leading "/". Every other platform uses
        // persistentDataPath unchanged.
        if (Application.platform == RuntimePlatform.IPhonePlayer)
          path = "/" + Application.persistentDataPath;
        else path = Application.persistentDataPath;

        if (Application.platform == RuntimePlatform.Android)
          path = Application.persistentDataPath;
      }
      else path = Application.persistentDataPath;

      // GetLogFilesInfo passes an empty filename, which gives the folder path ending in "/".
      if (string.IsNullOrEmpty(folder))
        return path + "/" + filename;
      return path + "/" + folder + "/" + filename;
    }

    private static FileInfo[] GetLogFilesInfo()
    {
      string directory = GetPersistentDataFilePath(LogFileDirectory, "");

      if (Directory.Exists(directory))
      {
        DirectoryInfo di = new DirectoryInfo(directory);
        // The result includes every file in the folder, whatever its name or extension.
        return di.GetFiles();
      }
      else return new FileInfo[0];
    }

    private static long ComputeLogFilesSize(FileInfo[] files)
    {
      long size = 0;

      foreach (FileInfo info in files)
        size += info.Length;

      return size;
    }

    private static FileInfo[] DeleteOldestFile(FileInfo[] logFiles)
    {
      if (logFiles.Length > 0)
      {
        FileInfo oldestFileInfo = logFiles[0];
        for (int i = 0; i < logFiles.Length; ++i)
        {
          // Scans for the earliest CreationTimeUtc. Ties keep the earlier array position.
          if (logFiles[i].CreationTimeUtc < oldestFileInfo.CreationTimeUtc)
            oldestFileInfo = logFiles[i];
        }
        oldestFileInfo.Delete();

        // Remove deleted log file from array
        FileInfo[] updatedLogFiles = new FileInfo[logFiles.Length - 1];

        int logFileIndex = 0;
        int updateLogFileIndex = 0;
        for (int i = 0; i < logFiles.Length; ++i)
        {
          // Returns a copy without the deleted entry. With three files and the oldest at index 1,
          // updateLogFileIndex stays at 1 after that step, so the result is [f0, f2].
          if (logFiles[i] != oldestFileInfo)
            updatedLogFiles[updateLogFileIndex] = logFiles[logFileIndex];
          else updateLogFileIndex--;

          logFileIndex++;
          updateLogFileIndex++;
        }

        return updatedLogFiles;
      }
      else return logFiles;
    }
  }
}
