// Stand-in for the vendor's command-line mapper: the console greeting and exit codes.
using System.Reflection;

namespace JetBrains.Util.CommandLineMapper
{
  public static class CLI
  {
    public static class ExitCode
    {
      public const int Failure = 1;
    }

    /// <summary>
    /// The name and the version of the program, e.g. "dotTrace Reporter 1.0.0.0".
    /// </summary>
    public static string GreetingOf(string name)
    {
      var assembly = Assembly.GetEntryAssembly() ?? typeof(CLI).Assembly;
      return name + " " + assembly.GetName().Version;
    }
  }
}
