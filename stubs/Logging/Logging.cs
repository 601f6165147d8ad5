// Stand-in for the vendor's logging library: levels, the log manager and its listeners, as the Reporter calls them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.Diagnostics
{
  /// <summary>
  /// From the most severe to the most detailed.
  /// </summary>
  public enum LoggingLevel
  {
    ERROR,
    INFO,
    VERBOSE
  }
}

namespace JetBrains.Util
{
  /// <summary>
  /// The logger that the host hands to components.
  /// </summary>
  public interface ILogger
  {
    void Info(string format, params object[] args);

    /// <summary>
    /// Runs the action; an exception's message is logged as an error instead of being let out.
    /// </summary>
    void CatchAsOuterDataError(Action action);
  }
}

namespace JetBrains.Util.Logging
{
  public interface ILogEventListener : IDisposable
  {
    void OnLogEvent(LoggingLevel level, string message);
  }

  /// <summary>
  /// Hands each message to the listeners whose level takes it.
  /// </summary>
  public sealed class LogManager
  {
    public static readonly LogManager Instance = new LogManager();

    private readonly List<KeyValuePair<ILogEventListener, LoggingLevel>> myListeners =
      new List<KeyValuePair<ILogEventListener, LoggingLevel>>();

    /// <summary>
    /// The listener takes messages at or above the level until the lifetime ends; then it is
    /// removed and disposed. The last argument is taken for the caller's signature and not used.
    /// </summary>
    public void AddOmnipresentLogger(Lifetime lifetime, ILogEventListener listener, LoggingLevel level, double unused)
    {
      var entry = new KeyValuePair<ILogEventListener, LoggingLevel>(listener, level);
      lock (myListeners)
        myListeners.Add(entry);
      lifetime.OnTermination(() =>
      {
        lock (myListeners)
          myListeners.Remove(entry);
        listener.Dispose();
      });
    }

    public void Log(LoggingLevel level, string message)
    {
      lock (myListeners)
      {
        foreach (var entry in myListeners)
        {
          if (level <= entry.Value)
            entry.Key.OnLogEvent(level, message);
        }
      }
    }
  }

  public static class Logger
  {
    public static void LogMessage(LoggingLevel level, string message)
    {
      LogManager.Instance.Log(level, message);
    }

    public static void LogMessage(LoggingLevel level, string format, params object[] args)
    {
      LogManager.Instance.Log(level, string.Format(format, args));
    }
  }

  /// <summary>
  /// Writes each message it takes as a line of the file, which it closes when disposed.
  /// </summary>
  public sealed class FileLogEventListener : ILogEventListener
  {
    private readonly StreamWriter myWriter;

    public FileLogEventListener(FileSystemPath path, bool append, Encoding encoding)
    {
      myWriter = new StreamWriter(path.FullPath, append, encoding ?? new UTF8Encoding(false)) { AutoFlush = true };
    }

    public void OnLogEvent(LoggingLevel level, string message)
    {
      myWriter.WriteLine("{0:u} {1} {2}", DateTime.Now, level, message);
    }

    public void Dispose()
    {
      myWriter.Dispose();
    }
  }
}
