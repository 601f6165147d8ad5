// Stand-in for the vendor's snapshot reader (function ids and signatures): only the members that the Reporter calls.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using JetBrains.Profiler;

namespace JetBrains.Profiler
{
  /// <summary>
  /// The id of a function in a snapshot; its text is the number.
  /// </summary>
  public struct FunctionId : IEquatable<FunctionId>
  {
    private readonly uint myValue;

    private FunctionId(uint value)
    {
      myValue = value;
    }

    public static FunctionId Create(uint value)
    {
      return new FunctionId(value);
    }

    public bool Equals(FunctionId other)
    {
      return myValue == other.myValue;
    }

    public override bool Equals(object obj)
    {
      return obj is FunctionId other && Equals(other);
    }

    public override int GetHashCode()
    {
      return (int)myValue;
    }

    public override string ToString()
    {
      return myValue.ToString();
    }

    public static bool operator ==(FunctionId left, FunctionId right)
    {
      return left.myValue == right.myValue;
    }

    public static bool operator !=(FunctionId left, FunctionId right)
    {
      return left.myValue != right.myValue;
    }

    public static bool operator <(FunctionId left, FunctionId right)
    {
      return left.myValue < right.myValue;
    }

    public static bool operator >(FunctionId left, FunctionId right)
    {
      return left.myValue > right.myValue;
    }

    public static bool operator <=(FunctionId left, FunctionId right)
    {
      return left.myValue <= right.myValue;
    }

    public static bool operator >=(FunctionId left, FunctionId right)
    {
      return left.myValue >= right.myValue;
    }
  }
}

namespace JetBrains.dotTrace.SnapShotApi.Signatures
{
  /// <summary>
  /// A function's signature as the snapshot writes it, for example
  /// "App.Worker.Run(System.Int32, System.String)": namespace, type and method name, then the
  /// parameter types in parentheses (which may be left out).
  /// </summary>
  public sealed class FunctionSignature
  {
    [Flags]
    public enum Options
    {
      /// <summary>
      /// "App.Worker.Run" instead of "Worker.Run".
      /// </summary>
      UseFullTypeName = 1,

      /// <summary>
      /// Adds the parameter types without their namespaces: "(Int32, String)".
      /// </summary>
      UseSimpleType = 2,

      /// <summary>
      /// Names are always printed as written, so this changes nothing.
      /// </summary>
      WordsUpperCased = 4
    }

    private static readonly Regex ourNamespacePrefix = new Regex(@"(\w+\.)+(?=\w)");

    private readonly FunctionId myFunctionId;
    private readonly string myText;
    private readonly string myTypeName;
    private readonly string myMethodName;
    private readonly string myParameters;

    internal FunctionSignature(FunctionId functionId, string text)
    {
      myFunctionId = functionId;
      myText = text;

      int parametersStart = text.IndexOf('(');
      string name = parametersStart < 0 ? text : text.Substring(0, parametersStart);
      myParameters = parametersStart < 0 ? string.Empty : text.Substring(parametersStart);
      int methodStart = name.LastIndexOf('.');
      myTypeName = methodStart < 0 ? string.Empty : name.Substring(0, methodStart);
      myMethodName = name.Substring(methodStart + 1);
    }

    public FunctionId FunctionId
    {
      get { return myFunctionId; }
    }

    /// <summary>
    /// The signature exactly as the snapshot writes it.
    /// </summary>
    internal string Text
    {
      get { return myText; }
    }

    public string ToString(Options options)
    {
      string typeName = (options & Options.UseFullTypeName) != 0
        ? myTypeName
        : myTypeName.Substring(myTypeName.LastIndexOf('.') + 1);
      string result = typeName.Length == 0 ? myMethodName : typeName + "." + myMethodName;
      if ((options & Options.UseSimpleType) != 0)
      {
        result += ourNamespacePrefix.Replace(myParameters, string.Empty);
      }
      return result;
    }
  }

  /// <summary>
  /// Matches the same function in different snapshots: equal when the signature texts are equal.
  /// </summary>
  public sealed class CrossHostsSignatureComparer : IEqualityComparer<FunctionSignature>
  {
    public bool Equals(FunctionSignature x, FunctionSignature y)
    {
      return string.Equals(x?.Text, y?.Text, StringComparison.Ordinal);
    }

    public int GetHashCode(FunctionSignature obj)
    {
      return StringComparer.Ordinal.GetHashCode(obj.Text);
    }
  }
}
