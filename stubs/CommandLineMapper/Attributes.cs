// Stand-in for the vendor's command-line mapper: the attributes that describe options on fields and classes.
using System;

namespace JetBrains.Util.CommandLineMapper.Attributes
{
  /// <summary>
  /// An option on a field: keyed (written --name) when it has no position, else a bare argument.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public abstract class OptionAttribute : Attribute
  {
    protected OptionAttribute(int? position, string name)
    {
      Position = position;
      Name = name;
    }

    public int? Position { get; }

    public string Name { get; }

    public string HelpText { get; set; }

    public bool IsRequired { get; set; }
  }

  public sealed class BoolOptionAttribute : OptionAttribute
  {
    public BoolOptionAttribute(string name) : base(null, name)
    {
    }

    public string Alias { get; set; }
  }

  public sealed class FileOptionAttribute : OptionAttribute
  {
    public FileOptionAttribute(string name) : base(null, name)
    {
    }

    public FileOptionAttribute(int position, string name) : base(position, name)
    {
    }

    public bool MustExist { get; set; }

    public bool MustNotExist { get; set; }

    public string DefaultValue { get; set; }
  }

  /// <summary>
  /// Files matched by a wildcarded path; with IsNonKeyedTail, every bare argument left, one set each.
  /// </summary>
  public sealed class FileSetOptionAttribute : OptionAttribute
  {
    public FileSetOptionAttribute(int position, string name) : base(position, name)
    {
    }

    public bool IsNonKeyedTail { get; set; }
  }

  /// <summary>
  /// Orders options in help and in rendered examples; lower first.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public sealed class OptionOrderAttribute : Attribute
  {
    public OptionOrderAttribute(int order)
    {
      Order = order;
    }

    public int Order { get; }
  }

  /// <summary>
  /// The field's object is always created and filled from the same command line.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public sealed class SubOptionsAttribute : Attribute
  {
  }

  /// <summary>
  /// The first bare argument names one of the [CommandDefinition] types, which fills the field.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public sealed class CommandGroupAttribute : Attribute
  {
    public CommandGroupAttribute(params Type[] commands)
    {
      Commands = commands;
    }

    public Type[] Commands { get; }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class CommandDefinitionAttribute : Attribute
  {
    public CommandDefinitionAttribute(string name)
    {
      Name = name;
    }

    public string Name { get; }

    public string HelpText { get; set; }
  }

  /// <summary>
  /// The field takes the first of the types (the default one first) whose required options are all given.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public sealed class ImplicitGroupAttribute : Attribute
  {
    public ImplicitGroupAttribute(string name, Type defaultType, Type[] otherTypes)
    {
      Name = name;
      Types = new Type[otherTypes.Length + 1];
      Types[0] = defaultType;
      otherTypes.CopyTo(Types, 1);
    }

    public string Name { get; }

    public Type[] Types { get; }

    public string HelpText { get; set; }

    public bool IsRequired { get; set; }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ImplicitGroupDefinitionAttribute : Attribute
  {
    public ImplicitGroupDefinitionAttribute(string name)
    {
      Name = name;
    }

    public string Name { get; }

    public string HelpText { get; set; }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class AppNameAttribute : Attribute
  {
    public AppNameAttribute(string name)
    {
      Name = name;
    }

    public string Name { get; }
  }

  /// <summary>
  /// --help, -h and /? print help.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class SupportsHelpKeysAttribute : Attribute
  {
  }

  /// <summary>
  /// "help" and "help &lt;command&gt;" print help.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class SupportsHelpCommandAttribute : Attribute
  {
  }

  /// <summary>
  /// Options of this class are listed in help under the group's name.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class AdvancedOptionsAttribute : Attribute
  {
    public AdvancedOptionsAttribute(string group)
    {
      Group = group;
    }

    public string Group { get; }
  }

  /// <summary>
  /// Marks a static method returning IEnumerable&lt;UsageExample&gt;, shown in help as command lines.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class UsageExamplesAttribute : Attribute
  {
  }
}
