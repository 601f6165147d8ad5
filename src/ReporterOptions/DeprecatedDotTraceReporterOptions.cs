/*
 * Maps the older command-line style, in which a mode group chooses between reporting on snapshots
 * and comparing two of them, each with positional paths. The Command property turns the parsed
 * mode into the same command objects the current style produces, so the code after parsing sees
 * one shape. The global only_call_count flag is copied into whichever command is built, and
 * overwrite and signature saving are always false. The log file comes from the shared internal
 * sub-options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.dotTrace.Reporter.ReporterOptions.Interfaces;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.dotTrace.Reporter.ReporterOptions
{
  [AppName("Reporter")]
  [SupportsHelpKeys]
  [ImplicitGroupDefinition("<old-options-style>", 
    HelpText="Old (backward compatible) command line style. Expect it to be removed in future.")]
  public class DeprecatedDotTraceReporterOptions : IReporterOptions
  {
    public IReporterBaseCommand Command
    {
      get
      {
        // Chooses the command by the runtime type of the parsed mode group.
        switch (myCommand)
        {
          // For example, a report mode whose wildcard matched two snapshots becomes a
          // ReportCommand holding one list of both paths.
          case Report report:
            return new ReportCommand(@report.InputSnapshot.ToList(), @report.PatternFile, @report.ResultFile,
              myOnlyCallCountOption, overwrite: false, saveSignature: false);

          case Compare compare:
            return new CompareCommand(compare.InputSnapshot1, compare.InputSnapshot2, compare.PatternFile,
              compare.ResultFile, myOnlyCallCountOption, overwrite: false, saveSignature: false);
          // Reached only if the mode field holds neither subtype, for instance when it was never
          // filled.
          default:
            throw new InvalidOperationException();
        }
      }
    }

    public bool AddProcessInfo => myAddProcessInfo;

    public bool NoCheckForUpdates => myNoCheckForUpdates;

    /// <summary>
    /// Read from the internal sub-options, which the mapper fills in alongside these fields.
    /// </summary>
    public FileSystemPath LogFile => myInternalOptions.LogFile;

    [SubOptions]
    private readonly InternalOptions myInternalOptions;

    /// <summary>
    /// Report is the default group and Compare is the alternative; one of them is required.
    /// </summary>
    [ImplicitGroup("<mode>", typeof(Report),
                   new[]{typeof(Compare)},
                   IsRequired = true,
                   HelpText = "Mode: either report or compare. See details below.")]
    private readonly Mode myCommand;

    [BoolOption("only_call_count",
                HelpText = "Take into account functions calls count only, without time spent in them")]
    private readonly bool myOnlyCallCountOption;

    [BoolOption("add_process_info",
                HelpText = "Add information about process (path to the binary and command line) to resulting report file.")]
    private readonly bool myAddProcessInfo;

    [BoolOption("no-check-for-updates", Alias = "no-updates", HelpText = "Disable checking for updates")]
    private readonly bool myNoCheckForUpdates;

    /// <summary>
    /// Empty base type so that the mode field can hold either group.
    /// </summary>
    public abstract class Mode
    {
    }

    [ImplicitGroupDefinition("<mode>", HelpText = "get performance report")]
    public class Report : Mode
    {
      /// <summary>
      /// Required flag that selects this group on the command line.
      /// </summary>
      [BoolOption("reporting", HelpText = "reporting mode", IsRequired = true)]
      public readonly bool IsReportingMode;

      /// <summary>
      /// A wildcard may match several files; all of them are passed on to the report command as one
      /// list.
      /// </summary>
      [FileSetOption(0, "path_to_snapshot", 
        HelpText = "path to the source snapshot file(s) to analyze (to specify more than one snapshot, use the * or ? wildcards).",
        IsRequired = true)]
      public readonly IEnumerable<FileSystemPath> InputSnapshot;

      [FileOption(1, "path_to_pattern", 
        HelpText = "path to the XML pattern file which contains names of the methods added to the report.",
        IsRequired = true, MustExist = true)]
      public readonly FileSystemPath PatternFile;

      /// <summary>
      /// MustNotExist makes the parser reject an existing report path, since this style has no
      /// overwrite switch.
      /// </summary>
      [FileOption(2, "path_to_report", 
        HelpText = "path to the resulting report file.",
        IsRequired = true, MustNotExist = true)]
      public readonly FileSystemPath ResultFile;
    }

    /// <summary>
    /// Compare group: the positional indexes fix the reference snapshot, the second snapshot, the
    /// pattern and the report, in that order.
    /// </summary>
    [ImplicitGroupDefinition("<mode>", HelpText = "compare two snapshots")]
    public class Compare : Mode
    {
      [BoolOption("compare", HelpText = "compare mode", IsRequired = true)]
      public readonly bool IsCompareMode;

      [FileOption(0, "path_to_snapshot1",
        HelpText = "path to the reference snapshot file.",
        IsRequired = true,
        MustExist = true)]
      public readonly FileSystemPath InputSnapshot1;

      [FileOption(1, "path_to_snapshot2",
        HelpText = "path to the second snapshot file.",
        IsRequired = true, MustExist = true)]
      public readonly FileSystemPath InputSnapshot2;

      [FileOption(2, "path_to_pattern", 
        HelpText = "path to the XML pattern file which contains names of the methods added to the report.",
        IsRequired = true, MustExist = true)]
      public readonly FileSystemPath PatternFile;

      [FileOption(3, "path_to_report", 
        HelpText = "path to the resulting report file.",
        IsRequired = true, MustNotExist = true)]
      public readonly FileSystemPath ResultFile;
    }
  }
}
