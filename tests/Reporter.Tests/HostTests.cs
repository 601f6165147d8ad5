/*
 * Runs report through ReporterSandbox to check what the host adds around the report: a log file
 * written on request, and a refusal to replace an existing output file unless --overwrite is
 * given.
 */
using Xunit;

namespace JetBrains.dotTrace.Reporter.Tests
{
  /// <summary>
  /// The host's jobs: logging to a file, and refusing to replace an existing report unless asked.
  /// </summary>
  public class HostTests
  {
    private const string Snapshot =
      "<Snapshot Sampling=\"false\" TimeResolution=\"1000000\" Executable=\"/usr/bin/app\" CommandLine=\"/usr/bin/app\">" +
      "<Function Id=\"1\" Signature=\"App.Program.Main()\" /><Call Function=\"1\" TotalTime=\"10\" OwnTime=\"10\" Calls=\"1\" />" +
      "</Snapshot>";

    private const string Pattern = "<Patterns><Pattern>Main</Pattern></Patterns>";

    [Fact]
    public void LogFileHoldsGreetingEnvironmentAndFinish()
    {
      using (var sandbox = new ReporterSandbox())
      {
        sandbox.Write("a.dtp", Snapshot);
        sandbox.Write("p.xml", Pattern);

        // The log must carry the program's name, an Environment line and the finish line that
        // names the default report.xml.
        sandbox.Run("report", "a.dtp", "--pattern=p.xml", "--log-file=run.log");

        Assert.Equal(0, sandbox.ExitCode);
        var log = sandbox.Read("run.log");
        Assert.Contains("ReporterProgram", log);
        Assert.Contains("Environment: ", log);
        Assert.Contains("Finished generating the report report.xml", log);
      }
    }

    [Fact]
    public void ExistingReportIsKeptUnlessOverwriteIsGiven()
    {
      using (var sandbox = new ReporterSandbox())
      {
        sandbox.Write("a.dtp", Snapshot);
        sandbox.Write("p.xml", Pattern);
        sandbox.Write("out.xml", "old");

        sandbox.Run("report", "a.dtp", "--pattern=p.xml", "--save-to=out.xml");

        Assert.NotEqual(0, sandbox.ExitCode);
        // This refusal names the full path inside the sandbox folder, unlike the old-style
        // command-line refusal, and the old contents stay.
        Assert.Contains("Couldn't save the report: file already exists: " + System.IO.Path.Combine(sandbox.Folder, "out.xml"), sandbox.Error);
        Assert.Equal("old", sandbox.Read("out.xml"));

        // The same run with --overwrite succeeds and replaces the file with a real report.
        sandbox.Run("report", "a.dtp", "--pattern=p.xml", "--save-to=out.xml", "--overwrite");

        Assert.Equal(0, sandbox.ExitCode);
        Assert.Contains("App.Program.Main", sandbox.Read("out.xml"));
      }
    }
  }
}
