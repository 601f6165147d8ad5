using System;
using System.Diagnostics;
using System.IO;

namespace JetBrains.dotTrace.Reporter.Tests
{
  /// <summary>
  /// A fresh folder for one test: writes its input files there and starts the built program in it,
  /// the way a user does.
  /// </summary>
  public sealed class ReporterSandbox : IDisposable
  {
    public readonly string Folder = Directory.CreateTempSubdirectory("reporter-tests-").FullName;

    public int ExitCode { get; private set; }
    public string Output { get; private set; }
    public string Error { get; private set; }

    public string Write(string name, string text)
    {
      File.WriteAllText(Path.Combine(Folder, name), text);
      return name;
    }

    public string Read(string name)
    {
      return File.ReadAllText(Path.Combine(Folder, name));
    }

    public bool Exists(string name)
    {
      return File.Exists(Path.Combine(Folder, name));
    }

    /// <summary>
    /// Runs Reporter with the arguments and keeps its exit code and both outputs.
    /// </summary>
    public ReporterSandbox Run(params string[] args)
    {
      var startInfo = new ProcessStartInfo("dotnet")
      {
        WorkingDirectory = Folder,
        RedirectStandardOutput = true,
        RedirectStandardError = true
      };
      startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Reporter.dll"));
      foreach (var arg in args)
        startInfo.ArgumentList.Add(arg);

      using (var process = Process.Start(startInfo))
      {
        var error = process.StandardError.ReadToEndAsync();
        Output = process.StandardOutput.ReadToEnd();
        Error = error.Result;
        process.WaitForExit();
        ExitCode = process.ExitCode;
      }
      return this;
    }

    public void Dispose()
    {
      Directory.Delete(Folder, true);
    }
  }
}
