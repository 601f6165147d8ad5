/*
 * Runs the built Reporter through ReporterSandbox, using new-style commands (report, compare,
 * help) and old-style slash modes, and checks the exit code, the output and which files were left
 * in the folder. NewSandbox seeds one pattern file and any number of identical snapshots. Each
 * AssertSucceeds or AssertFails call starts one run, so later runs in a test see the files written
 * by earlier ones.
 */
using Xunit;

namespace JetBrains.dotTrace.Reporter.Tests
{
  /// <summary>
  /// The command line as a user types it: both styles, help, and the parsing rules, each checked on
  /// the exit code, the output and the files written.
  /// </summary>
  public class CommandLineTests
  {
    /// <summary>
    /// One traced call of Main lasting 5000 ticks, which is 5 ms at 1000000 ticks a second.
    /// </summary>
    private const string Snapshot =
      "<Snapshot Sampling=\"false\" TimeResolution=\"1000000\" Executable=\"/bin/app\" CommandLine=\"/bin/app\">" +
      "<Function Id=\"1\" Signature=\"App.Program.Main()\" />" +
      "<Call Function=\"1\" TotalTime=\"5000\" OwnTime=\"5000\" Calls=\"1\" /></Snapshot>";

    private const string Patterns = "<Patterns><Pattern PrintCallstacks=\"Full\">Main</Pattern></Patterns>";

    /// <summary>
    /// Each name becomes its own file with equal content, so globs and duplicate handling have
    /// distinct files to see.
    /// </summary>
    private static ReporterSandbox NewSandbox(params string[] snapshots)
    {
      var sandbox = new ReporterSandbox();
      sandbox.Write("p.xml", Patterns);
      foreach (var snapshot in snapshots)
        sandbox.Write(snapshot, Snapshot);
      return sandbox;
    }

    private static void AssertSucceeds(ReporterSandbox sandbox, string report, params string[] args)
    {
      sandbox.Run(args);
      // The captured standard error becomes the failure message, so a refused command line shows
      // why.
      Assert.True(sandbox.ExitCode == 0, sandbox.Error);
      Assert.True(sandbox.Exists(report), "no " + report);
    }

    /// <summary>
    /// A non-zero exit code, the message on standard error, and no report.xml.
    /// </summary>
    private static void AssertFails(ReporterSandbox sandbox, string message, params string[] args)
    {
      sandbox.Run(args);
      Assert.NotEqual(0, sandbox.ExitCode);
      Assert.Contains(message, sandbox.Error);
      // report.xml is the default output name, so this shows that a refused line without --save-to
      // wrote nothing.
      Assert.False(sandbox.Exists("report.xml"));
    }

    [Fact]
    public void NewStyleTakesCommandAndItsOptions()
    {
      using var sandbox = NewSandbox("a.dtp");
      // --only-call-count drops the time attributes, which is why TotalTime must be absent, and
      // --log-file must leave run.log behind.
      AssertSucceeds(sandbox, "out.xml", "report", "a.dtp", "--pattern=p.xml", "--save-to=out.xml", "--only-call-count",
        "--add-process-info", "--no-updates", "--log-file=run.log");
      var report = sandbox.Read("out.xml");
      Assert.Contains("IndexFile=\"a.dtp\"", report);
      Assert.DoesNotContain("TotalTime", report);
      Assert.True(sandbox.Exists("run.log"));
    }

    [Fact]
    public void OldStyleTakesReportingAndCompareModes()
    {
      using var sandbox = NewSandbox("s1.dtp", "s2.dtp");
      // The old style is positional (snapshot glob, pattern file, output), followed by slash
      // flags, and both matched snapshots land in one report.
      AssertSucceeds(sandbox, "out.xml", "/reporting", "*.dtp", "p.xml", "out.xml", "/only_call_count", "/add_process_info");
      var report = sandbox.Read("out.xml");
      Assert.Contains("IndexFile=\"s1.dtp\"", report);
      Assert.Contains("IndexFile=\"s2.dtp\"", report);
      Assert.DoesNotContain("TotalTime", report);

      // out.xml from the run above is still there, but compare writes diff.xml, so no
      // existing-file refusal comes up.
      AssertSucceeds(sandbox, "diff.xml", "/compare", "s1.dtp", "s2.dtp", "p.xml", "diff.xml");
    }

    [Fact]
    public void HelpPrintsBothStylesAndRunsNothing()
    {
      using var sandbox = NewSandbox("a.dtp");
      sandbox.Run("help");
      Assert.Equal(0, sandbox.ExitCode);
      var help = sandbox.Output;
      Assert.Contains("<new-options-style>: New command line style", help);
      Assert.Contains("<old-options-style>: Old (backward compatible)", help);
      Assert.Contains("compare: Compare two snapshots", help);
      Assert.Contains("Disable checking for updates", help);
      Assert.Matches(@"internal:\s+--log-file=\S+\s+File name for saving logs", help);
      Assert.Contains("Reporter report *.dtp --pattern=pattern.xml --save-to=result.xml", help);
      Assert.Contains("Reporter compare snapshot1.dtp snapshot2.dtp --pattern=pattern.xml --save-to=compare-result.xml", help);
      Assert.False(sandbox.Exists("report.xml"));

      // Both spellings print the same text; Run returns the sandbox, so its Output can be read
      // inline.
      Assert.Equal(help, sandbox.Run("--help").Output);

      sandbox.Run("help", "report");
      Assert.Equal(0, sandbox.ExitCode);
      Assert.Contains("Reporter report *.dtp --pattern=pattern.xml --save-to=result.xml", sandbox.Output);
      // help report narrows the text to that command and leaves out the compare section.
      Assert.DoesNotContain("compare:", sandbox.Output);
    }

    [Fact]
    public void WildcardTailTakesEachMatchedFileOnce()
    {
      using var sandbox = NewSandbox("a.dtp", "b.dtp", "c.txt");
      // a.dtp is named alone and again through *.dtp; the glob runs in the sandbox folder and
      // matches a.dtp and b.dtp but not c.txt or p.xml.
      AssertSucceeds(sandbox, "report.xml", "report", "a.dtp", "*.dtp", "--pattern=p.xml", "--add-process-info");
      var report = sandbox.Read("report.xml");
      Assert.Single(System.Text.RegularExpressions.Regex.Matches(report, "IndexFile=\"a.dtp\""));
      Assert.Single(System.Text.RegularExpressions.Regex.Matches(report, "IndexFile=\"b.dtp\""));
      Assert.DoesNotContain("c.txt", report);
    }

    [Fact]
    public void RequiredOptionsMustBeGivenAndSaveToDefaultsToReportXml()
    {
      using var sandbox = NewSandbox("a.dtp");
      AssertFails(sandbox, "Missing required option: --pattern", "report", "a.dtp");
      AssertFails(sandbox, "Missing required argument: <snapshot>", "report", "--pattern=p.xml");
      AssertFails(sandbox, "No file matches: *.dtpx", "report", "a.dtp", "*.dtpx", "--pattern=p.xml");
      // The old style names what it misses, as the line uses an old-style mode.
      AssertFails(sandbox, "Missing required argument: path_to_report", "/reporting", "a.dtp", "p.xml");

      // With no --save-to the report goes to report.xml, which each failure above showed absent.
      AssertSucceeds(sandbox, "report.xml", "report", "a.dtp", "--pattern=p.xml");
    }

    [Fact]
    public void FilesMustExistOrMustNotExist()
    {
      using var sandbox = NewSandbox("a.dtp");
      AssertFails(sandbox, "File not found: nope.xml", "report", "a.dtp", "--pattern=nope.xml");
      AssertFails(sandbox, "File not found: b.dtp", "compare", "a.dtp", "b.dtp", "--pattern=p.xml");

      sandbox.Write("out.xml", "old");
      // The old style refuses an existing output while reading the line, naming it as given, and
      // leaves its contents alone.
      AssertFails(sandbox, "File already exists: out.xml", "/reporting", "a.dtp", "p.xml", "out.xml");
      Assert.Equal("old", sandbox.Read("out.xml"));
    }

    [Fact]
    public void UnknownOptionOrNoCommandIsAnError()
    {
      using var sandbox = NewSandbox("a.dtp");
      // With no arguments the command is missing; a snapshot name in the command slot is read as
      // an unknown command.
      AssertFails(sandbox, "Missing command: report or compare");
      AssertFails(sandbox, "Unknown command: a.dtp", "a.dtp", "--pattern=p.xml");
      AssertFails(sandbox, "Unknown option: --foo", "report", "a.dtp", "--pattern=p.xml", "--foo");
    }
  }
}
