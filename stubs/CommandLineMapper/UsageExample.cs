// Stand-in for the vendor's command-line mapper: a usage example, shown in help as a command line.
namespace JetBrains.Util.CommandLineMapper
{
  public sealed class UsageExample
  {
    /// <param name="options">An options object, rendered back into the command line that makes it.</param>
    /// <param name="title">The line shown above the command line.</param>
    public UsageExample(object options, string title)
    {
      Options = options;
      Title = title;
    }

    public object Options { get; }

    public string Title { get; }
  }
}
