/*
 * Console entry point: it prints a greeting, parses the command line into reporter options, and
 * then starts a component host on the console engine. The parsed options and a mutable exit-code
 * holder are registered with the host through custom mixins. The process exit code comes from that
 * holder when it is nonzero, and otherwise from the host's start verdict. Any exception prints its
 * message and returns the failure code.
 */
using System;
using JetBrains.Application.BuildScript.Application;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.HostParameters;
using JetBrains.Application.Hosting;
using JetBrains.Application.Parts;
using JetBrains.Common.Util.Shell;
using JetBrains.dotTrace.Reporter.ReporterOptions;
using JetBrains.dotTrace.Reporter.ReporterOptions.Interfaces;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.Console;
using JetBrains.Util.CommandLineMapper;
using JetBrains.Util.CommandLineMapper.Impl;

namespace JetBrains.dotTrace.Reporter.Descriptors
{
  static class Program
  {
    [STAThread]
    public static int Main()
    {
      // Marks the current thread as single-threaded apartment, which matches the STAThread
      // attribute on Main.
      JetThreadApartment.STAThread();

      try
      {
        OutputUtil.WriteLineOutput(CLI.GreetingOf("dotTrace Reporter"));

        // The type arguments are the current option class, the deprecated option class, and the
        // interface both implement; parser messages go to standard output.
        var options = ParserHelpers.ParseOptionsWithFallback<DotTraceReporterOptions, DeprecatedDotTraceReporterOptions,
                        IReporterOptions>(Environment.CommandLine, s => OutputUtil.WriteLineOutput(s), null);
        // No options object means there is nothing to run, so the process exits with 0 without
        // starting the host.
        if (options.Result == null)
          return 0;

        // Shared holder placed in the host so that code running there can report an exit code back
        // to Main.
        var exitCode = new JetBrains.Common.Util.Shell.ConsoleHelpers.ConsoleApplicationExitCode();

        ProductCanBeStartedVerdict verdict = JetHostItems.CreateAndRun(JetHost.New
          .OnConsoleEngine()
          .OnPackagesInFlatFolderOfAssembly(System.Reflection.Assembly.GetExecutingAssembly(), null)
          .Hosted(HostInfo.CreateForCurrentWave("Reporter"))
          .InEnvironmentZone<IReporterHostEnvironmentZone>()
          .CustomAdd(new CustomComponentHostMixin(() => options.Result))
          .CustomAdd(new CustomComponentHostMixin(() => exitCode))
          );

        // A nonzero stored code takes priority over the verdict; a stored 0 or no value falls
        // through to the verdict check.
        if (exitCode.ExitCode.HasValue && exitCode.ExitCode.Value != 0)
          return exitCode.ExitCode.Value;
        // For example, an empty holder and a verdict with errors give CLI.ExitCode.Failure, while
        // an empty holder and no errors give 0.
        return verdict.IsWithErrors() ? CLI.ExitCode.Failure : 0;
      }
      catch (Exception ex)
      {
        OutputUtil.WriteLineError(ex.Message);
        return CLI.ExitCode.Failure;
      }
    }
  }
}
