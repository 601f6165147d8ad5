// Stand-in for the vendor's update service, which cannot be reached: it contacts nothing and logs that no
// update service is available.
using JetBrains.Application.Environment;
using JetBrains.Application.Updates;
using JetBrains.Diagnostics;
using JetBrains.Util.Logging;

namespace JetBrains.Application.Environment
{
  public sealed class ProductDetails
  {
    public static readonly ProductDetails DotTraceConsoleReporter = new ProductDetails("Reporter");

    private readonly string myName;

    private ProductDetails(string name)
    {
      myName = name;
    }

    public override string ToString()
    {
      return myName;
    }
  }
}

namespace JetBrains.Application.Updates
{
  public static class UpdatesManager
  {
    public static void CheckForConsoleUpdates(ProductDetails product)
    {
      Logger.LogMessage(LoggingLevel.VERBOSE, "No update service is available: {0} was not checked for updates", product);
    }
  }
}

namespace JetBrains.Common.Util.Updates
{
  public sealed class ConsoleUpdatesHandler
  {
    public static readonly ConsoleUpdatesHandler Instance = new ConsoleUpdatesHandler();
  }

  public static class InstantUpdatesTracker
  {
    public static void CheckForUpdates(ProductDetails product, ConsoleUpdatesHandler handler)
    {
      UpdatesManager.CheckForConsoleUpdates(product);
    }
  }
}
