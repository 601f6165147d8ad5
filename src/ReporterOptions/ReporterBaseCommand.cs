/*
 * Holds the options common to both commands: the result file, whether an existing result may be
 * overwritten, and whether full method signatures are saved. Subclasses supply the pattern file
 * and the call-count flag, so the program can read every setting through the base type.
 */
using JetBrains.dotTrace.Reporter.ReporterOptions.Interfaces;
using JetBrains.Util;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.dotTrace.Reporter.ReporterOptions
{
  public abstract class ReporterBaseCommand : IReporterBaseCommand
  {
    /// <summary>
    /// If save-to is not given, the mapper uses report.xml, so a second run in the same folder
    /// fails unless overwrite is set.
    /// </summary>
    [OptionOrder(3000)]
    [FileOption("save-to", DefaultValue = "report.xml", HelpText = "Path to the resulting report file. If not specified, the report is saved to 'report.xml' in the current directory")]
    readonly FileSystemPath myResultFile;

    [OptionOrder(3000)]
    [BoolOption("overwrite", HelpText = "Overwrite the report file if it exists")]
    readonly bool myOverwrite;

    [OptionOrder(3000)]
    [BoolOption("save-signature", HelpText = "Save full method signatures to the report. Helps distinguishing overloaded methods.")]
    readonly bool mySaveSignature;

    protected ReporterBaseCommand(FileSystemPath resultFile, bool overwrite, bool saveSignature)
    {
      myResultFile = resultFile;
      myOverwrite = overwrite;
      mySaveSignature = saveSignature;
    }

    /// <summary>
    /// Used by mapper-created subclasses; the fields are then set from their attributes.
    /// </summary>
    protected ReporterBaseCommand()
    {
    }

    public FileSystemPath ResultFile => myResultFile;

    public bool Overwrite => myOverwrite;

    public bool SaveSignature => mySaveSignature;

    public abstract bool OnlyCallCount { get; }
    
    public abstract FileSystemPath PatternFile { get; }
  }
}
