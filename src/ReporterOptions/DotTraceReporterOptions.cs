/*
 * Maps the current command-line style, in which a named command (report or compare) carries its
 * own arguments, and global switches add process info or turn off update checks. The mapper fills
 * the readonly fields from their attributes after using the parameterless constructor. The other
 * constructor builds instances only for the usage examples. Properties expose the chosen command
 * and switches through the shared options interface, and the log file comes from the internal
 * sub-options.
 */
using System.Collections.Generic;
using JetBrains.dotTrace.Reporter.ReporterOptions.Interfaces;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using JetBrains.Util.CommandLineMapper.Attributes;


namespace JetBrains.dotTrace.Reporter.ReporterOptions
{
  [AppName("Reporter")]
  [SupportsHelpKeys]
  [SupportsHelpCommand]
  [ImplicitGroupDefinition("<new-options-style>",
    HelpText = "New command line style unified with other JetBrains dotTools")]
  public class DotTraceReporterOptions : IReporterOptions
  {
    public DotTraceReporterOptions()
    { }

    /// <summary>
    /// Builds options in code; the update-check switch and internal options are left at their
    /// defaults.
    /// </summary>
    public DotTraceReporterOptions(IReporterBaseCommand command, bool addProcessInfo)
    {
      myCommand = command;
      myAddProcessInfo = addProcessInfo;
    }

    public IReporterBaseCommand Command => myCommand;

    public bool AddProcessInfo => myAddProcessInfo;

    public bool NoCheckForUpdates => myNoUpdates;

    public FileSystemPath LogFile => myInternalOptions.LogFile;

    [SubOptions]
    private readonly InternalOptions myInternalOptions;

    /// <summary>
    /// The command group lets the mapper create either a ReportCommand or a CompareCommand and
    /// store it here; its order value is higher than the switches' 3000.
    /// </summary>
    [OptionOrder(4000)]
    [CommandGroup(typeof(ReportCommand), typeof(CompareCommand))]
    readonly IReporterBaseCommand myCommand;

    [OptionOrder(3000)]
    [BoolOption("add-process-info", HelpText = "Add info about the profiled process (path to the binary and command line) to resulting report file")]
    readonly bool myAddProcessInfo;

    [OptionOrder(3000)]
    [BoolOption("no-check-for-updates", Alias = "no-updates", HelpText = "Disable checking for updates")] 
    readonly bool myNoUpdates;

    /// <summary>
    /// Each example pairs a built options object with the caption shown in the help output.
    /// </summary>
    [UsageExamples]
    public static IEnumerable<UsageExample> GetExamples()
    {
      // WildcardedPath is passed to the ReportCommand constructor that takes a single list, which
      // wraps it as one group.
      yield return new UsageExample(
        new DotTraceReporterOptions(
          new ReportCommand(
            new WildcardedPath("*.dtp"), FileSystemPath.Parse("pattern.xml"), FileSystemPath.Parse("result.xml"),
            onlyCallCount: false, overwrite: false, saveSignature: false),
          addProcessInfo: false),
        "Generate report:");

      // Only renders help text.
      yield return new UsageExample(new DotTraceReporterOptions(
        new CompareCommand(
          FileSystemPath.Parse("snapshot1.dtp"), FileSystemPath.Parse("snapshot2.dtp"), FileSystemPath.Parse("pattern.xml"),
          FileSystemPath.Parse("compare-result.xml"), onlyCallCount: false, overwrite: false, saveSignature: false),
        addProcessInfo: false),
        "Compare two snapshots:");
    }
  }
}
