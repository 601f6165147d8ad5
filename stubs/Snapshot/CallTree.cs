// Stand-in for the vendor's snapshot reader (call tree nodes, offsets and headers): only the members that the Reporter calls.
using System;
using System.Collections.Generic;
using JetBrains.DotTrace.DalInterface.Performance.CallTreeHeader;
using JetBrains.Profiler;
using JetBrains.Profiler.Snapshot.Interface.Section;

namespace JetBrains.Profiler.Snapshot.Interface.Section
{
  /// <summary>
  /// The place of a node in the call tree: its number when the nodes are counted in post-order,
  /// callees before their caller, so a node's subtree is the range from its LeftOffset to itself.
  /// </summary>
  public struct CallTreeSectionOffset : IEquatable<CallTreeSectionOffset>
  {
    public static readonly CallTreeSectionOffset Invalid = new CallTreeSectionOffset(-1);

    private readonly int myValue;

    internal CallTreeSectionOffset(int value)
    {
      myValue = value;
    }

    public bool IsValid
    {
      get { return myValue >= 0; }
    }

    internal int Value
    {
      get { return myValue; }
    }

    public bool Equals(CallTreeSectionOffset other)
    {
      return myValue == other.myValue;
    }

    public override bool Equals(object obj)
    {
      return obj is CallTreeSectionOffset other && Equals(other);
    }

    public override int GetHashCode()
    {
      return myValue;
    }

    public static bool operator ==(CallTreeSectionOffset left, CallTreeSectionOffset right)
    {
      return left.myValue == right.myValue;
    }

    public static bool operator !=(CallTreeSectionOffset left, CallTreeSectionOffset right)
    {
      return left.myValue != right.myValue;
    }

    public static bool operator <(CallTreeSectionOffset left, CallTreeSectionOffset right)
    {
      return left.myValue < right.myValue;
    }

    public static bool operator >(CallTreeSectionOffset left, CallTreeSectionOffset right)
    {
      return left.myValue > right.myValue;
    }
  }
}

namespace JetBrains.DotTrace.DalInterface.Performance.CallTree
{
  /// <summary>
  /// One node of the call tree: a function called from one call path, with its times in ticks.
  /// </summary>
  public struct CallTreeSectionNode
  {
    public readonly FunctionId FuId;
    public readonly ulong TotalTime;
    public readonly ulong OwnTime;
    public readonly ulong CallCount;
    public readonly CallTreeSectionOffset Offset;
    public readonly CallTreeSectionOffset LeftOffset;
    public readonly CallTreeSectionOffset ParentOffset;

    internal CallTreeSectionNode(FunctionId fuId, ulong totalTime, ulong ownTime, ulong callCount,
      CallTreeSectionOffset offset, CallTreeSectionOffset leftOffset, CallTreeSectionOffset parentOffset)
    {
      FuId = fuId;
      TotalTime = totalTime;
      OwnTime = ownTime;
      CallCount = callCount;
      Offset = offset;
      LeftOffset = leftOffset;
      ParentOffset = parentOffset;
    }
  }
}

namespace JetBrains.DotTrace.DalInterface.Performance.CallTreeHeader
{
  /// <summary>
  /// Points at one call tree node of a function.
  /// </summary>
  public struct HeaderNodeRef
  {
    public readonly CallTreeSectionOffset CallTreeOffset;

    internal HeaderNodeRef(CallTreeSectionOffset callTreeOffset)
    {
      CallTreeOffset = callTreeOffset;
    }
  }
}

namespace JetBrains.DotTrace.DalInterface.Performance
{
  /// <summary>
  /// The call tree nodes of one function, by descending offset: an enclosing call comes before the
  /// calls nested in it.
  /// </summary>
  public sealed class FunctionHeader
  {
    private readonly IReadOnlyList<HeaderNodeRef> myNodes;

    internal FunctionHeader(IReadOnlyList<HeaderNodeRef> nodes)
    {
      myNodes = nodes;
    }

    public IEnumerable<HeaderNodeRef> Nodes
    {
      get { return myNodes; }
    }
  }
}

namespace JetBrains.dotTrace.Snapshot.Performance.Interface.Section.CallTreeHeaderIndex
{
  /// <summary>
  /// The sums of one function over the call tree, in ticks: the total time of its outermost calls
  /// (a recursive call is already inside its caller's total), the own time and call count of all of
  /// its calls.
  /// </summary>
  public interface IHeaderIndexEntry
  {
    ulong TotalTimeSum { get; }
    ulong OwnTimeSum { get; }
    ulong CallCountSum { get; }
  }
}
