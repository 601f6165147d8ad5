/*
 * Immutable record of one snapshot: its index file, the profiled process's command line and
 * executable, and whether it was taken in sampling mode; all fields are set once in the
 * constructor.
 */
#nullable disable
using JetBrains.Util;

namespace JetBrains.dotTrace.Reporter.ShellComponents
{
  public class SnapshotDetails
  {
    public readonly FileSystemPath IndexFile;
    public readonly string CommandLine;
    public readonly string Executable;
    public readonly bool IsSamplingMode;

    public SnapshotDetails(FileSystemPath indexFile, string commandLine, string executable, bool isSamplingMode)
    {
      IndexFile = indexFile;
      CommandLine = commandLine;
      Executable = executable;
      IsSamplingMode = isSamplingMode;
    }
  }
}
