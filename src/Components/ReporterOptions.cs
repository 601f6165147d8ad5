/*
 * Describes the reporter's command-line options as attributed readonly fields that
 * CommandLineParser fills in for RunApplication. Two nested groups share the group id "mode".
 * Report takes a snapshot wildcard, a pattern file and an output file. Compare takes two snapshot
 * paths, a pattern file and an output file. RunApplication acts on whichever group comes back
 * non-null. The two bool flags sit outside both groups, so they apply to either mode and are
 * passed on to both report calls. The example attributes show the argument order that the
 * positional indices expect.
 */
using JetBrains.Common.Util.Shell.CommanLineParser;
using JetBrains.Util;

namespace JetBrains.dotTrace.Reporter.Components
{
  [HelpKeys]
  [ExampleHelpInfo("Example (generate report):", @"/reporting C:\snapshots\*.dtp pattern.xml output.xml", 1)]
  [ExampleHelpInfo("Example (compare two snapshots):", @"/compare snapshot1.dtp snapshot2.dtp pattern.xml output.xml", 2)]
  public class ReporterOptions
  {
    /// <summary>
    /// Both groups use the id "mode". RunApplication checks ReportMode first, so when it is
    /// non-null CompareMode is never consulted.
    /// </summary>
    [RequiredImplicitGroup("mode", "get performance report", "reporting", GroupIdDescription = "get performance report on a particular snapshot(s) or compare two snapshots")]
    public readonly Report ReportMode;

    [RequiredImplicitGroup("mode", "compare two snapshots", "compare")]
    public readonly Compare CompareMode;

    [BoolOption("only_call_count", "take into account functions calls count only, without time spent in them")]
    public readonly bool OnlyCallCountOption;

    [BoolOption("add_process_info", "add information about process (path to the binary and command line) to resulting report file.")]
    public readonly bool AddProcessInfo;

    public class Report
    {
      [BoolOption("reporting", "", Required = true)]
      public readonly bool IsReportingMode;

      /// <summary>
      /// This is position 0 of the reporting group. It is an array because a wildcard path such as
      /// C:\snapshots\*.dtp can match several snapshots.
      /// </summary>
      [WildcartFileSystemPath(0, "path_to_snapshot",
        "path to the source snapshot file(s) to analyze (to specify more than one snapshot, use the * or ? wildcards).",
        Required = true, SearchFlag = PathSearchFlags.RecurseIntoSubdirectories)]
      public readonly FileSystemPath[] InputSnapshot;

      [FileSystemPathOption(1, "path_to_pattern",
        "path to the XML pattern file which contains names of the methods added to the report.",
        Required = true, FileExistence = Existence.MustExist)]
      public readonly FileSystemPath PatternFile;

      /// <summary>
      /// ResultFile is position 2 here but position 3 in Compare, because comparing reads two
      /// snapshot paths before the pattern file.
      /// </summary>
      [FileSystemPathOption(2, "path_to_report",
        "path to the resulting report file.",
        Required = true, FileExistence = Existence.New)]
      public readonly FileSystemPath ResultFile;
    }

    public class Compare
    {
      [BoolOption("compare", "", Required = true)]
      public readonly bool IsCompareMode;

      [FileSystemPathOption(0, "path_to_snapshot1", "path to the reference snapshot file.",
        Required = true, FileExistence = Existence.MustExist)]
      public readonly FileSystemPath InputSnapshot1;

      [FileSystemPathOption(1, "path_to_snapshot2", "path to the second snapshot file.",
        Required = true, FileExistence = Existence.MustExist)]
      public readonly FileSystemPath InputSnapshot2;

      [FileSystemPathOption(2, "path_to_pattern",
        "path to the XML pattern file which contains names of the methods added to the report.",
        Required = true, FileExistence = Existence.MustExist)]
      public readonly FileSystemPath PatternFile;

      [FileSystemPathOption(3, "path_to_report",
        "path to the resulting report file.",
        Required = true, FileExistence = Existence.New)]
      public readonly FileSystemPath ResultFile;
    }
  }
}
