/*
 * Settings for a command that reads a sequence of snapshot files, plus shared reporter settings.
 */
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.dotTrace.Reporter.ReporterOptions.Interfaces
{
  public interface IReportCommand : IReporterBaseCommand
  {
    IEnumerable<FileSystemPath> InputSnapshots { get; }
  }
}
