/*
 * Describes the compare command: two existing snapshot files given by position, a required
 * existing pattern file, and a flag that limits the comparison to call counts. The command-line
 * mapper fills the fields from their attributes after using the parameterless constructor. The
 * full constructor builds instances in code, for the usage examples and for the deprecated option
 * style. Result file, overwrite and signature settings live in the base command.
 */
using System.Collections.Generic;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using JetBrains.Util.CommandLineMapper.Attributes;
using JetBrains.dotTrace.Reporter.ReporterOptions.Interfaces;

namespace JetBrains.dotTrace.Reporter.ReporterOptions
{
  [CommandDefinition("compare", HelpText = "Compare two snapshots")]
  public class CompareCommand : ReporterBaseCommand, ICompareCommand
  {
    /// <summary>
    /// Both snapshots share order 0, so their positional indexes 1 and 2 decide which is the
    /// reference snapshot and which is the second.
    /// </summary>
    [OptionOrder(0)]
    [FileOption(1, "<snapshot1>", HelpText = "Path to the reference snapshot file", IsRequired = true, MustExist = true)]
    FileSystemPath myInputSnapshot1;

    [OptionOrder(0)]
    [FileOption(2, "<snapshot2>", HelpText = "Path to the second snapshot file", IsRequired = true, MustExist = true)]
    FileSystemPath myInputSnapshot2;

    [OptionOrder(2000)]
    [FileOption("pattern", HelpText = "Path to the XML pattern file (the file contains names of the compared functions)", IsRequired = true, MustExist = true)]
    readonly FileSystemPath myPatternFile;

    [OptionOrder(3000)]
    [BoolOption("only-call-count", HelpText = "Compare only function calls count (time spent in function calls is not compared)")]
    readonly bool myOnlyCallCount;

    /// <summary>
    /// Used when the mapper creates the command from parsed arguments; the fields are then set from
    /// their attributes.
    /// </summary>
    public CompareCommand()
    { }

    /// <summary>
    /// Builds the command in code; the pattern file and call-count flag stay here, and the rest is
    /// passed to the base.
    /// </summary>
    public CompareCommand(
      FileSystemPath inputSnapshot1,
      FileSystemPath inputSnapshot2,
      FileSystemPath patternFile,
      FileSystemPath resultFile,
      bool onlyCallCount,
      bool overwrite,
      bool saveSignature) : base(resultFile, overwrite, saveSignature)
    {
      myInputSnapshot1 = inputSnapshot1;
      myInputSnapshot2 = inputSnapshot2;
      myPatternFile = patternFile;
      myOnlyCallCount = onlyCallCount;
    }

    public FileSystemPath InputSnapshot1 => myInputSnapshot1;

    public FileSystemPath InputSnapshot2 => myInputSnapshot2;

    /// <summary>
    /// The result path shown here appears only in the rendered example and differs from the base
    /// default, report.xml.
    /// </summary>
    [UsageExamples]
    public static IEnumerable<UsageExample> GetExamples()
    {
      // Only renders help text.
      yield return new UsageExample(new CompareCommand(
        FileSystemPath.Parse("snapshot1.dtp"),
        FileSystemPath.Parse("snapshot2.dtp"),
        FileSystemPath.Parse("pattern.xml"),
        FileSystemPath.Parse("compare-result.xml"),
        onlyCallCount: false,
        overwrite: false,
        saveSignature: false), "Compare two snapshots:");
    }

    /// <summary>
    /// These overrides let the program read the pattern and call-count settings through the base
    /// type without knowing the concrete command.
    /// </summary>
    public override bool OnlyCallCount => myOnlyCallCount;

    public override FileSystemPath PatternFile => myPatternFile;
  }
}
