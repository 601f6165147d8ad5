/*
 * Refuses to overwrite an existing result file unless overwrite is allowed, optionally checks for
 * updates, then passes a report or compare command to the reporter manager and logs the result
 * path.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Environment;
using JetBrains.Common.Util.Updates;
using JetBrains.dotTrace.Reporter.ReporterOptions.Interfaces;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.dotTrace.Reporter.ShellComponents
{
  [UsedImplicitly]
  internal sealed class RunApplication
  {
    [PublicStaticIntMain]
    public static void Main(
      [NotNull] Lifetime lifetime,
      [NotNull] IReporterOptions options,
      [NotNull] ILogger logger,
      [NotNull] ReporterManager reporter)
    {
      // The annotations do not enforce anything at run time, so the arguments are checked by hand.
      if (options == null)
        throw new ArgumentNullException(nameof(options));
      if (logger == null)
        throw new ArgumentNullException(nameof(logger));
      if (reporter == null)
        throw new ArgumentNullException(nameof(reporter));

      logger.CatchAsOuterDataError(() =>
      {
        // Any existence state other than Missing counts as taken, so this check runs before update
        // checks or report building.
        if (options.Command.ResultFile.Exists != FileSystemPath.Existence.Missing && !options.Command.Overwrite)
          throw new Exception("Couldn't save the report: file already exists: " + options.Command.ResultFile.FullPath);

        if (!options.NoCheckForUpdates)
          InstantUpdatesTracker.CheckForUpdates(ProductDetails.DotTraceConsoleReporter, ConsoleUpdatesHandler.Instance);

        // If the command implements both interfaces, the report branch wins; if it implements
        // neither, the "Invalid command line" exception is thrown.
        var reportCommand = options.Command as IReportCommand;
        var compareCommand = options.Command as ICompareCommand;
        var addProcessInfo = options.AddProcessInfo;

        // Each non-throwing branch assigns this path, so the log call has a value.
        FileSystemPath resultFile;
        if (reportCommand != null)
        {
          reporter.BuildReport(reportCommand.InputSnapshots, reportCommand.PatternFile,
            reportCommand.ResultFile, reportCommand.OnlyCallCount, addProcessInfo,
            reportCommand.SaveSignature);
          resultFile = reportCommand.ResultFile;
        }
        else if (compareCommand != null)
        {
          reporter.CompareReports(compareCommand.InputSnapshot1, compareCommand.InputSnapshot2,
            compareCommand.PatternFile, compareCommand.ResultFile, compareCommand.OnlyCallCount, addProcessInfo,
            compareCommand.SaveSignature);
          resultFile = compareCommand.ResultFile;
        }
        else
          throw new Exception("Invalid command line");

        logger.Info("Finished generating the report {0}", resultFile);
      });
    }
  }
}
