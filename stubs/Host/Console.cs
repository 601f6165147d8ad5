// Stand-in for the vendor's console and platform helpers: only the members that the Reporter calls.
using System.Runtime.InteropServices;
using System.Threading;

namespace JetBrains.Util.Console
{
  public static class OutputUtil
  {
    public static void WriteLineOutput(string text)
    {
      System.Console.Out.WriteLine(text);
    }

    public static void WriteLineError(string text)
    {
      System.Console.Error.WriteLine(text);
    }
  }
}

namespace JetBrains.Util.Concurrency
{
  public static class JetThreadApartment
  {
    /// <summary>
    /// Asks for a single-threaded apartment where the platform has apartments.
    /// </summary>
    public static void STAThread()
    {
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        Thread.CurrentThread.TrySetApartmentState(ApartmentState.STA);
    }
  }
}

namespace JetBrains.Common.Util.Shell
{
  public static class ConsoleHelpers
  {
    /// <summary>
    /// An exit code that a hosted component may set; null while none is set.
    /// </summary>
    public sealed class ConsoleApplicationExitCode
    {
      public int? ExitCode { get; set; }
    }
  }
}

namespace JetBrains.Util
{
  public static class PlatformUtil
  {
    public static string RuntimePlatform => RuntimeInformation.OSDescription;

    public static string RuntimeClrImplementation => RuntimeInformation.FrameworkDescription;
  }

  public static class ProcessorUtil
  {
    public static Architecture ProcessArchitecture => RuntimeInformation.ProcessArchitecture;
  }
}
