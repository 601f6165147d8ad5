/*
 * Holds the advanced log-file option in the internal group; both option styles include it as
 * sub-options and read LogFile from it.
 */
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.dotTrace.Reporter.ReporterOptions
{
  [AdvancedOptions(OptionsGroup)]
  public class InternalOptions
  {
    private const string OptionsGroup = "internal";

    [FileOption("log-file", HelpText = "File name for saving logs")] 
    public readonly FileSystemPath LogFile;
  }
}
