/*
 * Settings for a command that reads exactly two snapshot files, plus shared reporter settings.
 */
using JetBrains.Util;

namespace JetBrains.dotTrace.Reporter.ReporterOptions.Interfaces
{
  public interface ICompareCommand : IReporterBaseCommand
  {
    FileSystemPath InputSnapshot1 { get; }
    FileSystemPath InputSnapshot2 { get; }
  }
}
