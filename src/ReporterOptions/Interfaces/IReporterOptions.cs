/*
 * Top-level reporter settings: the selected command plus process-info, update-check and log-file
 * options.
 */
using JetBrains.Util;

namespace JetBrains.dotTrace.Reporter.ReporterOptions.Interfaces
{
  public interface IReporterOptions
  {
    IReporterBaseCommand Command { get; }
    bool AddProcessInfo { get; }
    bool NoCheckForUpdates { get; }
    FileSystemPath LogFile { get; }
  }
}
