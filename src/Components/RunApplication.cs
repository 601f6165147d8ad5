/*
 * Parses the command line into ReporterOptions and passes the chosen mode's paths and flags to
 * ReporterManager. It either builds one report from the matched snapshots or compares two
 * snapshots, then logs the output path. All of this runs inside logger.CatchAsOuterDataError. A
 * help request is answered by logging the help text and is not rethrown. A parse error logs the
 * help text and then rethrows.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Environment;
using JetBrains.Application;
using JetBrains.Common.Util.Shell.CommanLineParser;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.dotTrace.Reporter.Components
{
  [UsedImplicitly]
  internal sealed class RunApplication
  {
    [PublicStaticIntMain]
    public static void Main([NotNull] Lifetime lifetime, [NotNull] ICommandLine commandLine, [NotNull] ILogger logger,
      [NotNull] ReporterManager reporter)
    {
      if (commandLine == null) throw new ArgumentNullException("commandLine");
      if (logger == null) throw new ArgumentNullException("logger");
      if (reporter == null) throw new ArgumentNullException("reporter");

      logger.CatchAsOuterDataError(
        () =>
        {
          try
          {
            var mode = CommandLineParser.Parse<ReporterOptions>(commandLine, false);
            var reportMode = mode.ReportMode;
            var compareMode = mode.CompareMode;
            var onlyCallCountOption = mode.OnlyCallCountOption;
            var addProcessInfo = mode.AddProcessInfo;
            FileSystemPath resultFile;


            // Report mode is checked first. If neither group was filled, the run fails with a
            // generic exception.
            if (reportMode != null)
            {
              reporter.BuildReport(reportMode.InputSnapshot, reportMode.PatternFile, reportMode.ResultFile, onlyCallCountOption, addProcessInfo);
              resultFile = reportMode.ResultFile;
            }
            else if (compareMode != null)
            {
              reporter.CompareReports(compareMode.InputSnapshot1, compareMode.InputSnapshot2, compareMode.PatternFile, compareMode.ResultFile, onlyCallCountOption, addProcessInfo);
              resultFile = compareMode.ResultFile;
            }
            else
              throw new Exception("Invalid command line");

            logger.Info("Finished generating the report {0}", resultFile);

          }
          catch (CommandLineHelpShownException)
          {
            // When help is requested, printing it is the whole result, so the exception is
            // swallowed.
            logger.LogMessage(LoggingLevel.INFO, CommandLineParser.GetHelp<ReporterOptions>());
          }
          catch (CommandLineParserException)
          {
            logger.LogMessage(LoggingLevel.INFO, CommandLineParser.GetHelp<ReporterOptions>());
            // The exception is rethrown after printing help so the failure still reaches the outer
            // handler.
            throw;
          }
        });
    }
  }
}
