/*
 * Describes the report command: one or more snapshot paths, possibly wildcarded, a required
 * existing pattern file, and a call-count-only flag. Snapshots are stored as groups of paths, and
 * InputSnapshots flattens the groups into one sequence without repeats. Result file, overwrite and
 * signature settings come from the base command.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.dotTrace.Reporter.ReporterOptions.Interfaces;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.dotTrace.Reporter.ReporterOptions
{
  [CommandDefinition("report", HelpText = "Get performance report on a particular snapshot(s)")]
  public class ReportCommand : ReporterBaseCommand, IReportCommand
  {
    /// <summary>
    /// The trailing bare arguments fill this field; it is a list of lists so that each wildcarded
    /// entry can yield several files.
    /// </summary>
    [OptionOrder(0)]
    [FileSetOption(1, "<snapshot>", HelpText = "Path to the source snapshot file(s). The * and ? wildcards are allowed",
      IsRequired = true, IsNonKeyedTail = true)]
    private IEnumerable<IReadOnlyList<FileSystemPath>> myInputSnapshots;
    
    [OptionOrder(2000)]
    [FileOption("pattern", HelpText = "Path to the XML pattern file (the file contains names of the functions that must be added to the report)", IsRequired = true, MustExist = true)]
    private readonly FileSystemPath myPatternFile;

    [OptionOrder(3000)]  
    [BoolOption("only-call-count", HelpText = "Add only function calls count to the report (time spent in function calls is not added)")]
    readonly bool myOnlyCallCount;

    public ReportCommand()
    { }

    /// <summary>
    /// Stores the snapshot groups as given; flattening and removing duplicates happen only when
    /// InputSnapshots is read.
    /// </summary>
    public ReportCommand(IEnumerable<IReadOnlyList<FileSystemPath>> inputSnapshots, FileSystemPath patternFile, FileSystemPath resultFile, bool onlyCallCount, bool overwrite, bool saveSignature)
      : base(resultFile, overwrite, saveSignature)
    {
      myInputSnapshots = inputSnapshots;
      myPatternFile = patternFile;
      myOnlyCallCount = onlyCallCount;
    }

    /// <summary>
    /// Wraps a single list into a one-group sequence; the deprecated style and the examples use
    /// this.
    /// </summary>
    public ReportCommand(IReadOnlyList<FileSystemPath> inputSnapshots, FileSystemPath patternFile, FileSystemPath resultFile, bool onlyCallCount, bool overwrite, bool saveSignature)
      : this (new[]{inputSnapshots}, patternFile, resultFile, onlyCallCount, overwrite, saveSignature)
    { }

    /// <summary>
    /// For example, groups [a, b] and [b, c] flatten to a, b, b, c, and Distinct yields a, b, c;
    /// the query is lazy and is re-evaluated on each enumeration.
    /// </summary>
    public IEnumerable<FileSystemPath> InputSnapshots => myInputSnapshots.SelectMany().Distinct();

    [UsageExamples]
    public static IEnumerable<UsageExample> GetExamples()
    {
      // The wildcard is shown as written in the help text.
      yield return new UsageExample(new ReportCommand(
        new WildcardedPath("*.dtp"), FileSystemPath.Parse("pattern.xml"), FileSystemPath.Parse("result.xml"),
        onlyCallCount: false, overwrite: false, saveSignature: false), "Generate report:");
    }
    
    public override bool OnlyCallCount => myOnlyCallCount;
    
    public override FileSystemPath PatternFile => myPatternFile;
  }
}
