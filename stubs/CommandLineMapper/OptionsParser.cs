// Stand-in for the vendor's command-line mapper: fills an options object from the arguments by its attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Util.CommandLineMapper.Attributes;

namespace JetBrains.Util.CommandLineMapper.Impl
{
  /// <summary>
  /// A command line that a style does not take; the message says what is wrong.
  /// </summary>
  public sealed class CommandLineException : Exception
  {
    public CommandLineException(string message) : base(message)
    {
    }
  }

  /// <summary>
  /// Parses the arguments into one options style. Keyed options are written --name, -name or /name, with
  /// a value as --name=value; any other argument is bare and is taken by commands and positional options.
  /// </summary>
  internal sealed class OptionsParser
  {
    private sealed class Keyed
    {
      public string Text;
      public string Name;
      public string Value;
    }

    private readonly List<string> myBare = new List<string>();
    private readonly List<Keyed> myKeyed = new List<Keyed>();

    private OptionsParser(Type style, IEnumerable<string> args)
    {
      var known = new HashSet<string>(AllTypes(style).SelectMany(OptionFields)
        .SelectMany(field => NamesOf(field.GetCustomAttribute<OptionAttribute>())));
      foreach (var arg in args)
      {
        var keyed = AsKeyed(arg);
        if (keyed != null && known.Contains(keyed.Name))
          myKeyed.Add(keyed);
        else if (keyed != null && !arg.StartsWith("/"))
          throw new CommandLineException("Unknown option: " + keyed.Text);
        else
          myBare.Add(arg);
      }
    }

    public static object Parse(Type style, IEnumerable<string> args)
    {
      var parser = new OptionsParser(style, args);
      var result = parser.Build(style);
      if (parser.myBare.Count > 0)
        throw new CommandLineException("Unexpected argument: " + parser.myBare[0]);
      if (parser.myKeyed.Count > 0)
        throw new CommandLineException("Unexpected option: " + parser.myKeyed[0].Text);
      return result;
    }

    /// <summary>
    /// The option name of "--name", "-name", "/name" or "--name=value", or null for a bare argument.
    /// </summary>
    public static string KeyOf(string arg)
    {
      return AsKeyed(arg)?.Name;
    }

    private static Keyed AsKeyed(string arg)
    {
      var prefix = arg.StartsWith("--") ? 2 : arg.StartsWith("-") || arg.StartsWith("/") ? 1 : 0;
      if (prefix == 0 || arg.Length == prefix)
        return null;
      var equals = arg.IndexOf('=');
      var text = equals < 0 ? arg : arg.Substring(0, equals);
      return new Keyed { Text = text, Name = text.Substring(prefix), Value = equals < 0 ? null : arg.Substring(equals + 1) };
    }

    private object Build(Type type)
    {
      var result = Activator.CreateInstance(type, true);
      foreach (var field in AllFields(type))
      {
        if (field.IsDefined(typeof(SubOptionsAttribute)))
          field.SetValue(result, Build(field.FieldType));
        var commandGroup = field.GetCustomAttribute<CommandGroupAttribute>();
        if (commandGroup != null)
          field.SetValue(result, Build(ChooseCommand(commandGroup)));
        var implicitGroup = field.GetCustomAttribute<ImplicitGroupAttribute>();
        if (implicitGroup != null)
        {
          var group = ChooseGroup(implicitGroup);
          field.SetValue(result, group == null ? null : Build(group));
        }
        var option = field.GetCustomAttribute<OptionAttribute>();
        if (option != null && option.Position == null)
          field.SetValue(result, KeyedValue(option));
      }
      foreach (var field in OptionFields(type).Where(field => field.GetCustomAttribute<OptionAttribute>().Position != null)
                 .OrderBy(field => field.GetCustomAttribute<OptionAttribute>().Position))
        field.SetValue(result, PositionalValue(field.GetCustomAttribute<OptionAttribute>()));
      return result;
    }

    private Type ChooseCommand(CommandGroupAttribute group)
    {
      var names = group.Commands.Select(command => command.GetCustomAttribute<CommandDefinitionAttribute>().Name).ToList();
      if (myBare.Count == 0)
        throw new CommandLineException("Missing command: " + string.Join(" or ", names));
      var index = names.IndexOf(myBare[0]);
      if (index < 0)
        throw new CommandLineException("Unknown command: " + myBare[0] + " (expected " + string.Join(" or ", names) + ")");
      myBare.RemoveAt(0);
      return group.Commands[index];
    }

    /// <summary>
    /// The first type whose required options are all given; failing that, the first whose required keyed
    /// options (such as its mode switch) are given, so that parsing it names what is missing.
    /// </summary>
    private Type ChooseGroup(ImplicitGroupAttribute group)
    {
      var chosen = group.Types.FirstOrDefault(type => HasRequired(type, true)) ?? group.Types.FirstOrDefault(type => HasRequired(type, false));
      if (chosen == null && group.IsRequired)
      {
        throw new CommandLineException("Missing " + group.Name + ": " + string.Join(" or ", SwitchesOf(group).Select(OptionText)));
      }
      return chosen;
    }

    /// <summary>
    /// The required keyed options of the group's types, such as the old style's reporting and compare
    /// modes.
    /// </summary>
    public static IEnumerable<OptionAttribute> SwitchesOf(ImplicitGroupAttribute group)
    {
      return group.Types.SelectMany(OptionFields).Select(field => field.GetCustomAttribute<OptionAttribute>())
        .Where(option => option.IsRequired && option.Position == null);
    }

    private bool HasRequired(Type type, bool withPositional)
    {
      var required = OptionFields(type).Select(field => field.GetCustomAttribute<OptionAttribute>()).Where(option => option.IsRequired).ToList();
      return required.Where(option => option.Position == null).All(option => Find(option) != null) &&
             (!withPositional || required.Count(option => option.Position != null) <= myBare.Count);
    }

    private Keyed Find(OptionAttribute option)
    {
      var names = NamesOf(option).ToList();
      return myKeyed.FirstOrDefault(keyed => names.Contains(keyed.Name));
    }

    private object KeyedValue(OptionAttribute option)
    {
      var keyed = Find(option);
      if (keyed != null)
        myKeyed.Remove(keyed);
      else if (option.IsRequired)
        throw new CommandLineException("Missing required option: " + OptionText(option));
      if (option is BoolOptionAttribute)
        return keyed != null;
      if (keyed != null && keyed.Value == null)
        throw new CommandLineException("Missing value: " + OptionText(option) + "=<path>");
      return CheckedPath(option, keyed?.Value ?? ((FileOptionAttribute) option).DefaultValue);
    }

    private object PositionalValue(OptionAttribute option)
    {
      if (myBare.Count == 0)
      {
        if (option.IsRequired)
          throw new CommandLineException("Missing required argument: " + option.Name);
        return null;
      }
      var fileSet = option as FileSetOptionAttribute;
      var count = fileSet != null && fileSet.IsNonKeyedTail ? myBare.Count : 1;
      var args = myBare.Take(count).ToList();
      myBare.RemoveRange(0, count);
      if (fileSet == null)
        return CheckedPath(option, args[0]);
      var sets = args.Select(arg => new WildcardedPath(arg)).ToArray();
      var empty = sets.FirstOrDefault(set => set.Count == 0);
      if (option.IsRequired && empty != null)
        throw new CommandLineException("No file matches: " + empty);
      return fileSet.IsNonKeyedTail ? sets : sets[0];
    }

    private static FileSystemPath CheckedPath(OptionAttribute option, string text)
    {
      if (text == null)
        return null;
      var path = FileSystemPath.Parse(text);
      var file = (FileOptionAttribute) option;
      if (file.MustExist && !path.ExistsFile)
        throw new CommandLineException("File not found: " + text);
      if (file.MustNotExist && path.Exists != FileSystemPath.Existence.Missing)
        throw new CommandLineException("File already exists: " + text);
      return path;
    }

    /// <summary>
    /// How an option is written: --name for a keyed one, its name for a positional one.
    /// </summary>
    public static string OptionText(OptionAttribute option)
    {
      return option.Position == null ? "--" + option.Name : option.Name;
    }

    public static IEnumerable<string> NamesOf(OptionAttribute option)
    {
      yield return option.Name;
      if (option is BoolOptionAttribute { Alias: not null } flag)
        yield return flag.Alias;
    }

    /// <summary>
    /// The instance fields of the type and of its base classes, private and readonly ones included.
    /// </summary>
    public static IEnumerable<FieldInfo> AllFields(Type type)
    {
      for (var current = type; current != null; current = current.BaseType)
        foreach (var field in current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
          yield return field;
    }

    /// <summary>
    /// The fields with an option attribute, in [OptionOrder] (0 when not given), else as declared.
    /// </summary>
    public static IEnumerable<FieldInfo> OptionFields(Type type)
    {
      return AllFields(type).Where(field => field.IsDefined(typeof(OptionAttribute))).OrderBy(OrderOf);
    }

    public static int OrderOf(FieldInfo field)
    {
      return field.GetCustomAttribute<OptionOrderAttribute>()?.Order ?? 0;
    }

    /// <summary>
    /// The type and every type reachable from it through sub-options, commands and groups.
    /// </summary>
    public static IEnumerable<Type> AllTypes(Type type)
    {
      return new[] { type }.Concat(NestedTypes(type).SelectMany(AllTypes));
    }

    public static IEnumerable<Type> NestedTypes(Type type)
    {
      foreach (var field in AllFields(type))
      {
        if (field.IsDefined(typeof(SubOptionsAttribute)))
          yield return field.FieldType;
        foreach (var command in field.GetCustomAttribute<CommandGroupAttribute>()?.Commands ?? Type.EmptyTypes)
          yield return command;
        foreach (var group in field.GetCustomAttribute<ImplicitGroupAttribute>()?.Types ?? Type.EmptyTypes)
          yield return group;
      }
    }
  }
}
