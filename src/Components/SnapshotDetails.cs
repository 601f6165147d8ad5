/*
 * Immutable holder for a snapshot index file path together with a command line and an executable
 * string, all set once in the constructor.
 */
using JetBrains.Util;

namespace JetBrains.dotTrace.Reporter.Components
{
  public class SnapshotDetails
  {
    public readonly FileSystemPath IndexFile;
    public readonly string CommandLine;
    public readonly string Executable;

    public SnapshotDetails(FileSystemPath indexFile, string commandLine, string executable)
    {
      IndexFile = indexFile;
      CommandLine = commandLine;
      Executable = executable;
    }
  }
}
