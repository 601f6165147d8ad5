/*
 * Runs the chosen reporter command inside the host, which supplies the lifetime, the parsed
 * options, a logger and the reporter manager. It adds a verbose file log when a log file is given,
 * and it refuses to replace an existing result file unless overwrite is set. It checks for console
 * updates unless they are turned off, then dispatches either to building a report or to comparing
 * two snapshots. All of this runs inside the logger's outer data-error wrapper.
 */
#nullable disable
using System;
using JetBrains.Annotations;
using JetBrains.Application.Environment;
using JetBrains.Application.Updates;
using JetBrains.dotTrace.Reporter.ReporterOptions.Interfaces;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper;
using JetBrains.Util.Logging;
using LoggingLevel = JetBrains.Diagnostics.LoggingLevel;

namespace JetBrains.dotTrace.Reporter.ShellComponents
{
  [UsedImplicitly]
  public sealed class ReporterProgram
  {
    /// <summary>
    /// The host calls this with its parameters resolved from components; the lifetime bounds any
    /// logger added below.
    /// </summary>
    [PublicStaticIntMain]
    public static void Main(
      [NotNull] Lifetime lifetime,
      [NotNull] IReporterOptions options, 
      [NotNull] ILogger logger, 
      [NotNull] ReporterManager reporter)
    {
      // Explicit null checks back the NotNull annotations; the lifetime is not checked.
      if (options == null)
        throw new ArgumentNullException("options");
      if (logger == null)
        throw new ArgumentNullException("logger");
      if (reporter == null)
        throw new ArgumentNullException("reporter");

      logger.CatchAsOuterDataError(() =>
      {
        // An empty or missing log path skips file logging entirely.
        if (!options.LogFile.IsNullOrEmpty())
        {
          // The file listener is registered at verbose level for the duration of the lifetime.
          LogManager.Instance.AddOmnipresentLogger(lifetime, new FileLogEventListener(options.LogFile, false, null),
            LoggingLevel.VERBOSE, 0d);
          Logger.LogMessage(LoggingLevel.VERBOSE, CLI.GreetingOf("ReporterProgram"));
          Logger.LogMessage(LoggingLevel.VERBOSE, "Environment: {0}, {1}, {2}", PlatformUtil.RuntimePlatform,
            PlatformUtil.RuntimeClrImplementation, ProcessorUtil.ProcessArchitecture);
        }

        // Any state other than Missing counts as taken; the check runs before the update check and
        // before any snapshot is read.
        if (options.Command.ResultFile.Exists != FileSystemPath.Existence.Missing && !options.Command.Overwrite)
          throw new Exception("Couldn't save the report: file already exists: " + options.Command.ResultFile.FullPath);
        if (!options.NoCheckForUpdates)
          UpdatesManager.CheckForConsoleUpdates(ProductDetails.DotTraceConsoleReporter);
        // Matches on interfaces, so both option styles reach the same calls; the process-info flag
        // comes from the global options and everything else from the command.
        switch (options.Command)
        {
          case IReportCommand report:
            reporter.BuildReport(report.InputSnapshots, report.PatternFile, report.ResultFile, report.OnlyCallCount,
              options.AddProcessInfo, report.SaveSignature);
            break;
          case ICompareCommand compare:
            reporter.CompareReports(compare.InputSnapshot1, compare.InputSnapshot2, compare.PatternFile, 
              compare.ResultFile, compare.OnlyCallCount, options.AddProcessInfo, compare.SaveSignature);
            break;
          default:
            throw new Exception("Invalid command line");
        }
        // Logged only when the dispatch finished without throwing.
        logger.Info("Finished generating the report {0}", options.Command.ResultFile);
      });
    }
  }
}
