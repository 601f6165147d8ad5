/*
 * Builds small snapshots from one shared function table and nested Call elements, runs report or
 * compare on them in a ReporterSandbox, and checks exact fragments of the XML output. Snapshot,
 * Call and Patterns build the inputs as strings, so each test states its call tree next to the
 * expected figures. Snapshot times are ticks at 1000000 a second, and reports show them in
 * milliseconds: 7000 ticks print as 7.00 in a report and as a whole signed difference in a
 * compare.
 */
using Xunit;

namespace JetBrains.dotTrace.Reporter.Tests
{
  /// <summary>
  /// The report and compare commands, run as a user does on snapshots in the plain XML format.
  /// </summary>
  public class ReportTests
  {
    /// <summary>
    /// The functions have parameters so that --save-signature has types to print; calls refer to
    /// them by Id.
    /// </summary>
    private const string ourFunctions =
      "<Function Id=\"1\" Signature=\"App.Program.Main(System.String[])\" />" +
      "<Function Id=\"2\" Signature=\"App.Worker.Run(System.Int32, System.String)\" />" +
      "<Function Id=\"3\" Signature=\"App.Helper.Go()\" />";

    /// <summary>
    /// Main (10 ms, 3 own) calling Worker.Run (7 ms in 2 calls), at 1000000 ticks a second.
    /// </summary>
    private static readonly string ourExample = Snapshot(Call(1, 10000, 3000, 1, Call(2, 7000, 7000, 2)));

    /// <summary>
    /// Every snapshot shares the function table, tick rate, executable and command line; only the
    /// call tree and Sampling differ.
    /// </summary>
    private static string Snapshot(string calls, bool sampling = false)
    {
      return string.Format(
        "<Snapshot Sampling=\"{0}\" TimeResolution=\"1000000\" Executable=\"/usr/bin/app\" CommandLine=\"/usr/bin/app --fast\">{1}{2}</Snapshot>",
        sampling ? "true" : "false", ourFunctions, calls);
    }

    /// <summary>
    /// Callees become child Call elements, so the nesting gives each call its path from the root.
    /// </summary>
    private static string Call(int function, int totalTime, int ownTime, int calls, params string[] callees)
    {
      return string.Format("<Call Function=\"{0}\" TotalTime=\"{1}\" OwnTime=\"{2}\" Calls=\"{3}\">{4}</Call>",
        function, totalTime, ownTime, calls, string.Concat(callees));
    }

    private static string Patterns(string printCallstacks, string regex = "Worker")
    {
      // A null mode writes no PrintCallstacks attribute at all, so tests can check the behaviour
      // without a mode.
      string attribute = printCallstacks == null ? "" : " PrintCallstacks=\"" + printCallstacks + "\"";
      return "<Patterns><Pattern" + attribute + ">" + regex + "</Pattern></Patterns>";
    }

    /// <summary>
    /// Checks only the run just made, so callers run first.
    /// </summary>
    private static void AssertFails(ReporterSandbox sandbox, string message)
    {
      Assert.NotEqual(0, sandbox.ExitCode);
      Assert.Contains(message, sandbox.Error);
    }

    [Fact]
    public void ReportWritesMatchingFunctionsWithTheirCallStacks()
    {
      using (var sandbox = new ReporterSandbox())
      {
        sandbox.Write("a.dtp", ourExample);
        sandbox.Write("p.xml", Patterns("Full"));

        sandbox.Run("report", "a.dtp", "--pattern=p.xml");

        Assert.Equal(0, sandbox.ExitCode);
        string report = sandbox.Read("report.xml");
        // 7000 ticks and 2 calls become 7.00 ms and Calls="2"; Main doesn't match Worker, so it
        // gets no Function element.
        Assert.Contains("<Function Id=\"2\" FQN=\"App.Worker.Run\" TotalTime=\"7.00\" OwnTime=\"7.00\" Calls=\"2\" Instances=\"1\">", report);
        Assert.Contains("<Instance CallStack=\"App.Program.Main/App.Worker.Run\" TotalTime=\"7.00\" OwnTime=\"7.00\" Calls=\"2\" />", report);
        Assert.DoesNotContain("FQN=\"App.Program.Main", report);
      }
    }

    [Fact]
    public void CompareWritesFirstSnapshotMinusSecond()
    {
      using (var sandbox = new ReporterSandbox())
      {
        sandbox.Write("a.dtp", ourExample);
        sandbox.Write("b.dtp", Snapshot(Call(1, 12000, 3000, 1, Call(2, 9000, 9000, 3))));
        sandbox.Write("p.xml", Patterns("Full"));

        sandbox.Run("compare", "a.dtp", "b.dtp", "--pattern=p.xml");

        Assert.Equal(0, sandbox.ExitCode);
        // a minus b: 7 - 9 ms gives -2 and 2 - 3 calls gives -1, printed with a sign and without
        // decimals.
        Assert.Contains("<Function FQN=\"App.Worker.Run\" TotalTime=\"-2\" OwnTime=\"-2\" Calls=\"-1\" />", sandbox.Read("report.xml"));
      }
    }

    [Fact]
    public void ReportMergesSeveralSnapshotsByCallPath()
    {
      using (var sandbox = new ReporterSandbox())
      {
        sandbox.Write("a.dtp", ourExample);
        sandbox.Write("b.dtp", Snapshot(Call(1, 20000, 1000, 1, Call(2, 9000, 9000, 3), Call(3, 10000, 9000, 1, Call(2, 1000, 1000, 1)))));
        sandbox.Write("p.xml", Patterns("Full"));

        sandbox.Run("report", "a.dtp", "b.dtp", "--pattern=p.xml");

        Assert.Equal(0, sandbox.ExitCode);
        string report = sandbox.Read("report.xml");
        // Instances merge by call path across snapshots: Main/Worker.Run is 7 + 9 = 16 ms over 2 +
        // 3 = 5 calls, and Main/Helper/Worker.Run adds 1 ms over 1 call, for 17 ms, 6 calls and 2
        // instances.
        Assert.Contains("<Function Id=\"2\" FQN=\"App.Worker.Run\" TotalTime=\"17.00\" OwnTime=\"17.00\" Calls=\"6\" Instances=\"2\">", report);
        Assert.Contains("<Instance CallStack=\"App.Program.Main/App.Worker.Run\" TotalTime=\"16.00\" OwnTime=\"16.00\" Calls=\"5\" />", report);
        Assert.Contains("<Instance CallStack=\"App.Program.Main/App.Helper.Go/App.Worker.Run\" TotalTime=\"1.00\" OwnTime=\"1.00\" Calls=\"1\" />", report);
      }
    }

    [Fact]
    public void RecursiveCallAddsItsTotalTimeOnce()
    {
      using (var sandbox = new ReporterSandbox())
      {
        // Run (7 ms) calls Go, which calls Run again (4 ms); apart from that, Go calls Run (2 ms).
        sandbox.Write("rec.dtp", Snapshot(Call(1, 20000, 1000, 1,
          Call(2, 7000, 2000, 1, Call(3, 5000, 1000, 1, Call(2, 4000, 4000, 3))),
          Call(3, 12000, 10000, 1, Call(2, 2000, 2000, 1)))));
        sandbox.Write("a.dtp", ourExample);
        sandbox.Write("p.xml", Patterns(null));

        sandbox.Run("report", "rec.dtp", "--pattern=p.xml");
        Assert.Equal(0, sandbox.ExitCode);
        string report = sandbox.Read("report.xml");
        // The total is 7 ms for the outer Run, whose nested 4 ms is already inside it, plus 2 ms
        // through Go, giving 9. Own times add fully: 2 + 4 + 2 = 8. Calls add too: 1 + 3 + 1 = 5.
        // The three distinct paths give 3 instances.
        Assert.Contains("FQN=\"App.Worker.Run\" TotalTime=\"9.00\" OwnTime=\"8.00\" Calls=\"5\" Instances=\"3\">", report);

        sandbox.Run("compare", "rec.dtp", "a.dtp", "--pattern=p.xml", "--save-to=compare.xml");
        Assert.Equal(0, sandbox.ExitCode);
        // rec minus a: 9 - 7 = +2 total, 8 - 7 = +1 own, and 5 - 2 = +3 calls.
        Assert.Contains("<Function FQN=\"App.Worker.Run\" TotalTime=\"+2\" OwnTime=\"+1\" Calls=\"+3\" />", sandbox.Read("compare.xml"));
      }
    }

    [Fact]
    public void CallStacksArePrintedAsThePatternAsks()
    {
      using (var sandbox = new ReporterSandbox())
      {
        sandbox.Write("a.dtp", Snapshot(Call(1, 20000, 1000, 1, Call(2, 7000, 7000, 2), Call(3, 12000, 10000, 1, Call(2, 2000, 2000, 1)))));
        sandbox.Write("short.xml", Patterns("MethodNameOnly"));
        sandbox.Write("none.xml", Patterns(null, "Worker|Helper"));
        sandbox.Write("bad.xml", Patterns("Short"));

        sandbox.Run("report", "a.dtp", "--pattern=short.xml", "--save-to=short-report.xml");
        Assert.Equal(0, sandbox.ExitCode);
        string report = sandbox.Read("short-report.xml");
        // MethodNameOnly drops the namespace from each frame but keeps the type and method names.
        Assert.Contains("<Instance CallStack=\"Program.Main/Worker.Run\" TotalTime=\"7.00\"", report);
        Assert.Contains("<Instance CallStack=\"Program.Main/Helper.Go/Worker.Run\" TotalTime=\"2.00\"", report);

        // Without a mode, a function reached by several paths still lists them, without call stacks.
        sandbox.Run("report", "a.dtp", "--pattern=none.xml", "--save-to=none-report.xml");
        Assert.Equal(0, sandbox.ExitCode);
        report = sandbox.Read("none-report.xml");
        // Worker.Run has two paths, so it lists two instances without call stacks; Helper.Go has
        // one path, so its element has no instance children.
        Assert.Contains("<Instance TotalTime=\"7.00\" OwnTime=\"7.00\" Calls=\"2\" />", report);
        Assert.Contains("<Function Id=\"3\" FQN=\"App.Helper.Go\" TotalTime=\"12.00\" OwnTime=\"10.00\" Calls=\"1\" Instances=\"1\" />", report);
        Assert.DoesNotContain("CallStack=", report);

        sandbox.Run("report", "a.dtp", "--pattern=bad.xml", "--save-to=bad-report.xml");
        // An unknown PrintCallstacks value is an error that names the value.
        AssertFails(sandbox, "Invalid value \"Short\" for attribute PrintCallstacks");
      }
    }

    [Fact]
    public void OptionsShapeTheReport()
    {
      using (var sandbox = new ReporterSandbox())
      {
        sandbox.Write("a.dtp", ourExample);
        sandbox.Write("p.xml", Patterns("Full"));

        sandbox.Run("report", "a.dtp", "--pattern=p.xml", "--only-call-count", "--save-to=count.xml");
        Assert.Equal(0, sandbox.ExitCode);
        string report = sandbox.Read("count.xml");
        // With --only-call-count the Function element loses its Id and all time attributes and
        // keeps Calls and Instances.
        Assert.Contains("<Function FQN=\"App.Worker.Run\" Calls=\"2\" Instances=\"1\">", report);
        Assert.DoesNotContain("Time=", report);

        sandbox.Run("report", "a.dtp", "--pattern=p.xml", "--save-signature", "--save-to=signature.xml");
        Assert.Equal(0, sandbox.ExitCode);
        report = sandbox.Read("signature.xml");
        // --save-signature keeps parameter types by their short names, both in FQN and in each
        // call stack frame.
        Assert.Contains("FQN=\"App.Worker.Run(Int32, String)\"", report);
        Assert.Contains("CallStack=\"App.Program.Main(String[])/App.Worker.Run(Int32, String)\"", report);

        sandbox.Run("report", "a.dtp", "--pattern=p.xml", "--add-process-info", "--save-to=info.xml");
        Assert.Equal(0, sandbox.ExitCode);
        // --add-process-info puts the snapshot's executable and command line next to its file
        // name.
        Assert.Contains("a.dtp\" Executable=\"/usr/bin/app\" CommandLine=\"/usr/bin/app --fast\" />", sandbox.Read("info.xml"));
      }
    }

    [Fact]
    public void SamplingCountsSamplesAndIsNotMixedWithTracing()
    {
      using (var sandbox = new ReporterSandbox())
      {
        sandbox.Write("s.dtp", Snapshot(Call(1, 10000, 3000, 1, Call(2, 7000, 7000, 2)), true));
        sandbox.Write("t.dtp", ourExample);
        sandbox.Write("p.xml", Patterns("Full"));

        sandbox.Run("report", "s.dtp", "--pattern=p.xml");
        Assert.Equal(0, sandbox.ExitCode);
        string report = sandbox.Read("report.xml");
        // A sampling snapshot reports the Calls value as Samples, with times in the same
        // milliseconds.
        Assert.Contains("<Function Id=\"2\" FQN=\"App.Worker.Run\" TotalTime=\"7.00\" OwnTime=\"7.00\" Samples=\"2\" Instances=\"1\">", report);
        Assert.DoesNotContain("Calls=", report);

        sandbox.Run("report", "s.dtp", "t.dtp", "--pattern=p.xml", "--save-to=mixed.xml");
        // Sampling and tracing snapshots can't be merged into one report.
        AssertFails(sandbox, "the snapshots have different profiling types");

        sandbox.Run("compare", "s.dtp", "t.dtp", "--pattern=p.xml", "--save-to=mixed.xml");
        AssertFails(sandbox, "Unable to compare snapshots: different profiling types");
        // Neither refused run wrote the shared output name.
        Assert.False(sandbox.Exists("mixed.xml"));
      }
    }

    [Fact]
    public void InvalidInputFilesAreRefused()
    {
      using (var sandbox = new ReporterSandbox())
      {
        sandbox.Write("a.dtp", ourExample);
        sandbox.Write("text.dtp", "not a snapshot");
        sandbox.Write("other.dtp", "<Report />");
        sandbox.Write("p.xml", Patterns("Full"));
        sandbox.Write("bad.xml", "<Pattern>Worker</Pattern>");

        sandbox.Run("report", "text.dtp", "--pattern=p.xml");
        // Text that isn't XML is refused as an invalid snapshot.
        AssertFails(sandbox, "Invalid snapshot");

        sandbox.Run("compare", "a.dtp", "other.dtp", "--pattern=p.xml");
        // Well-formed XML whose root isn't Snapshot is refused too; a.dtp is valid, so the second
        // input is the one refused.
        AssertFails(sandbox, "Invalid snapshot");

        sandbox.Run("report", "a.dtp", "--pattern=bad.xml");
        AssertFails(sandbox, "Invalid pattern file header");
        // A pattern file whose root is Pattern rather than Patterns is refused, and no report is
        // written.
        Assert.False(sandbox.Exists("report.xml"));
      }
    }
  }
}
