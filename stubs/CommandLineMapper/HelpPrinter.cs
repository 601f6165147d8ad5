// Stand-in for the vendor's command-line mapper: help text and usage examples rendered as command lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.Util.CommandLineMapper.Impl
{
  /// <summary>
  /// Prints each style: its text, its options (sub-options under their advanced group's name), its
  /// commands or implicit groups with their options, and its usage examples.
  /// </summary>
  internal sealed class HelpPrinter
  {
    private readonly Action<string> myOutput;
    private readonly string myCommand;
    private string myApp;

    /// <param name="command">Only this command is shown, with its own examples; null shows everything.</param>
    private HelpPrinter(Action<string> output, string command)
    {
      myOutput = output;
      myCommand = command;
    }

    public static void Print(IEnumerable<Type> styles, string command, Action<string> output)
    {
      var printer = new HelpPrinter(output, command);
      var shown = styles.Where(style => command == null || CommandOf(style, command) != null).ToList();
      for (var i = 0; i < shown.Count; i++)
      {
        if (i > 0)
          output(string.Empty);
        printer.PrintStyle(shown[i]);
      }
    }

    /// <summary>
    /// The command type of the style with this name, or null.
    /// </summary>
    public static Type CommandOf(Type style, string name)
    {
      return OptionsParser.AllTypes(style)
        .FirstOrDefault(type => type.GetCustomAttribute<CommandDefinitionAttribute>()?.Name == name);
    }

    private void PrintStyle(Type style)
    {
      myApp = style.GetCustomAttribute<AppNameAttribute>()?.Name;
      var definition = style.GetCustomAttribute<ImplicitGroupDefinitionAttribute>();
      Line(0, definition == null ? myApp : definition.Name + ": " + definition.HelpText);
      PrintOptions(1, "Options:", style);
      foreach (var field in OptionsParser.AllFields(style).OrderBy(OptionsParser.OrderOf))
      {
        if (field.IsDefined(typeof(SubOptionsAttribute)))
          PrintOptions(1, (field.FieldType.GetCustomAttribute<AdvancedOptionsAttribute>()?.Group ?? "Options") + ":", field.FieldType);
        var commandGroup = field.GetCustomAttribute<CommandGroupAttribute>();
        if (commandGroup != null)
        {
          Line(1, "Commands:");
          foreach (var command in commandGroup.Commands)
          {
            var definitionOfCommand = command.GetCustomAttribute<CommandDefinitionAttribute>();
            if (myCommand != null && definitionOfCommand.Name != myCommand)
              continue;
            Line(2, definitionOfCommand.Name + ": " + definitionOfCommand.HelpText);
            PrintUsage(3, definitionOfCommand.Name + " ", command);
          }
        }
        var implicitGroup = field.GetCustomAttribute<ImplicitGroupAttribute>();
        if (implicitGroup != null)
        {
          Line(1, implicitGroup.Name + ": " + implicitGroup.HelpText);
          foreach (var group in implicitGroup.Types)
          {
            Line(2, group.GetCustomAttribute<ImplicitGroupDefinitionAttribute>()?.HelpText + ":");
            PrintUsage(3, string.Empty, group);
          }
        }
      }
      PrintExamples(myCommand == null ? style : CommandOf(style, myCommand), myCommand == null ? myApp : myApp + " " + myCommand);
    }

    /// <summary>
    /// A synopsis of the required options, then every option of the type.
    /// </summary>
    private void PrintUsage(int indent, string prefix, Type type)
    {
      var required = OptionsParser.OptionFields(type).Select(field => field.GetCustomAttribute<OptionAttribute>())
        .Where(option => option.IsRequired).Select(Syntax);
      Line(indent, "Usage: " + myApp + " " + prefix + string.Join(" ", required) + " [options]");
      PrintOptions(indent, null, type);
    }

    private void PrintOptions(int indent, string header, Type type)
    {
      var options = OptionsParser.OptionFields(type).Select(field => field.GetCustomAttribute<OptionAttribute>()).ToList();
      if (options.Count == 0)
        return;
      if (header != null)
        Line(indent++, header);
      var width = options.Max(option => Syntax(option).Length) + 2;
      foreach (var option in options)
        Line(indent, Syntax(option).PadRight(width) + option.HelpText);
    }

    private void PrintExamples(Type type, string prefix)
    {
      var method = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
        .FirstOrDefault(candidate => candidate.IsDefined(typeof(UsageExamplesAttribute)));
      if (method == null)
        return;
      Line(1, "Examples:");
      foreach (var example in (IEnumerable<UsageExample>) method.Invoke(null, null))
      {
        Line(2, example.Title);
        Line(3, string.Join(" ", new[] { prefix }.Concat(Render(example.Options))));
      }
    }

    /// <summary>
    /// The arguments that parse into the options object: only options whose value is not the default.
    /// </summary>
    private static IEnumerable<string> Render(object options)
    {
      foreach (var field in OptionsParser.AllFields(options.GetType()).OrderBy(OptionsParser.OrderOf))
      {
        var value = field.GetValue(options);
        if (value == null)
          continue;
        var command = field.IsDefined(typeof(CommandGroupAttribute)) ? value.GetType().GetCustomAttribute<CommandDefinitionAttribute>() : null;
        if (command != null)
          yield return command.Name;
        var option = field.GetCustomAttribute<OptionAttribute>();
        if (option == null)
        {
          if (command != null || field.IsDefined(typeof(SubOptionsAttribute)) || field.IsDefined(typeof(ImplicitGroupAttribute)))
            foreach (var arg in Render(value))
              yield return arg;
        }
        else if (option is BoolOptionAttribute)
        {
          if ((bool) value)
            yield return OptionsParser.OptionText(option);
        }
        else if (option.Position != null)
          yield return RenderValue(value);
        else if (value.ToString() != ((FileOptionAttribute) option).DefaultValue)
          yield return OptionsParser.OptionText(option) + "=" + value;
      }
    }

    private static string RenderValue(object value)
    {
      return value is IEnumerable values and not WildcardedPath
        ? string.Join(" ", values.Cast<object>().Select(RenderValue))
        : value.ToString();
    }

    private static string Syntax(OptionAttribute option)
    {
      if (option.Position != null)
        return option.Name + (option is FileSetOptionAttribute { IsNonKeyedTail: true } ? "..." : string.Empty);
      if (option is BoolOptionAttribute flag)
        return OptionsParser.OptionText(option) + (flag.Alias == null ? string.Empty : ", --" + flag.Alias);
      return OptionsParser.OptionText(option) + "=<path>";
    }

    private void Line(int indent, string text)
    {
      myOutput(new string(' ', indent * 2) + text);
    }
  }
}
