/*
 * Settings shared by the compare and report commands: boolean flags, a pattern file path, and
 * result-file handling.
 */
using JetBrains.Util;

namespace JetBrains.dotTrace.Reporter.ReporterOptions.Interfaces
{
  public interface IReporterBaseCommand
  {
    bool OnlyCallCount { get; }
    FileSystemPath PatternFile { get; }
    FileSystemPath ResultFile { get; }
    bool Overwrite { get; }
    bool SaveSignature { get; }
  }
}
