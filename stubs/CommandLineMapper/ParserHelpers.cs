// Stand-in for the vendor's command-line mapper: the entry point that tries a new style, then an old one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.Util.CommandLineMapper.Impl
{
  public sealed class ParsedOptions<TResult>
  {
    public ParsedOptions(TResult result)
    {
      Result = result;
    }

    /// <summary>
    /// The options; null after help or after an error given to the error output.
    /// </summary>
    public TResult Result { get; }
  }

  public static class ParserHelpers
  {
    /// <summary>
    /// Parses the command line (the program's path first, as Environment.CommandLine gives it) into
    /// TNew, else into TOld. Help requests print both styles through output. A line that neither style
    /// takes goes to errorOutput, or when that is null, throws with the error of the style it was written
    /// in: the old one when it names one of the old style's mode switches, else the new one.
    /// </summary>
    public static ParsedOptions<TResult> ParseOptionsWithFallback<TNew, TOld, TResult>(string commandLine,
      Action<string> output, Action<string> errorOutput)
      where TNew : TResult
      where TOld : TResult
    {
      var styles = new[] { typeof(TNew), typeof(TOld) };
      var args = SplitCommandLine(commandLine).Skip(1).ToList();
      if (IsHelp(styles, args))
      {
        var command = args.FirstOrDefault(arg => OptionsParser.KeyOf(arg) == null && arg != "help");
        HelpPrinter.Print(styles, styles.Any(style => HelpPrinter.CommandOf(style, command) != null) ? command : null, output);
        return new ParsedOptions<TResult>(default);
      }

      CommandLineException newError;
      try
      {
        return new ParsedOptions<TResult>((TNew) OptionsParser.Parse(typeof(TNew), args));
      }
      catch (CommandLineException e)
      {
        newError = e;
      }
      try
      {
        return new ParsedOptions<TResult>((TOld) OptionsParser.Parse(typeof(TOld), args));
      }
      catch (CommandLineException oldError)
      {
        var error = args.Select(OptionsParser.KeyOf).Intersect(ModeSwitches(typeof(TOld))).Any() ? oldError : newError;
        if (errorOutput == null)
          throw error;
        errorOutput(error.Message);
        return new ParsedOptions<TResult>(default);
      }
    }

    private static bool IsHelp(Type[] styles, List<string> args)
    {
      return styles.Any(style => style.IsDefined(typeof(SupportsHelpCommandAttribute))) && args.FirstOrDefault() == "help" ||
             styles.Any(style => style.IsDefined(typeof(SupportsHelpKeysAttribute))) &&
             args.Any(arg => OptionsParser.KeyOf(arg) is "help" or "h" or "?");
    }

    /// <summary>
    /// The names of the switches of the style's implicit groups.
    /// </summary>
    private static IEnumerable<string> ModeSwitches(Type style)
    {
      return OptionsParser.AllFields(style).Select(field => field.GetCustomAttribute<ImplicitGroupAttribute>())
        .Where(group => group != null).SelectMany(OptionsParser.SwitchesOf).SelectMany(OptionsParser.NamesOf);
    }

    /// <summary>
    /// Splits the line as the runtime pastes the arguments: whitespace separates, double quotes group,
    /// 2n backslashes before a quote give n and the quote groups, 2n+1 give n and a literal quote; other
    /// backslashes are literal. The first token (the program's path) ends at its closing quote or at
    /// whitespace, backslashes literal.
    /// </summary>
    public static IEnumerable<string> SplitCommandLine(string commandLine)
    {
      var i = 0;
      while (i < commandLine.Length && char.IsWhiteSpace(commandLine[i]))
        i++;
      var first = new StringBuilder();
      var quotedFirst = i < commandLine.Length && commandLine[i] == '"';
      for (i += quotedFirst ? 1 : 0; i < commandLine.Length; i++)
      {
        var c = commandLine[i];
        if (quotedFirst ? c == '"' : char.IsWhiteSpace(c))
        {
          i++;
          break;
        }
        first.Append(c);
      }
      yield return first.ToString();

      var arg = new StringBuilder();
      bool inArg = false, quoted = false;
      while (i < commandLine.Length)
      {
        var c = commandLine[i];
        if (char.IsWhiteSpace(c) && !quoted)
        {
          if (inArg)
            yield return arg.ToString();
          arg.Clear();
          inArg = false;
          i++;
          continue;
        }
        inArg = true;
        if (c == '\\')
        {
          var count = 0;
          for (; i < commandLine.Length && commandLine[i] == '\\'; i++)
            count++;
          if (i < commandLine.Length && commandLine[i] == '"')
          {
            arg.Append('\\', count / 2);
            if (count % 2 == 1)
            {
              arg.Append('"');
              i++;
            }
          }
          else
            arg.Append('\\', count);
          continue;
        }
        if (c == '"')
          quoted = !quoted;
        else
          arg.Append(c);
        i++;
      }
      if (inArg)
        yield return arg.ToString();
    }
  }
}
