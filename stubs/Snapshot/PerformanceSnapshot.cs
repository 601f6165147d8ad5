// Stand-in for the vendor's snapshot reader (the performance snapshot): only the members that the Reporter calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using JetBrains.DotTrace.Dal.Interface;
using JetBrains.DotTrace.DalInterface.Performance;
using JetBrains.DotTrace.DalInterface.Performance.CallTree;
using JetBrains.DotTrace.DalInterface.Performance.CallTreeHeader;
using JetBrains.dotTrace.Snapshot.Performance.Interface.Section.CallTreeHeaderIndex;
using JetBrains.dotTrace.SnapShotApi;
using JetBrains.dotTrace.SnapShotApi.Signatures;
using JetBrains.Profiler;
using JetBrains.Profiler.Snapshot.Interface.Section;
using JetBrains.Util;

namespace JetBrains.DotTrace.Dal.Interface
{
  /// <summary>
  /// What the snapshot manager opens. The only kind here is the performance snapshot.
  /// </summary>
  public interface ISnapshot
  {
    FileSystemPath IndexFile { get; }
  }
}

namespace JetBrains.dotTrace.SnapShotApi
{
  /// <summary>
  /// The profiled process, as the snapshot recorded it.
  /// </summary>
  public sealed class ProcessEnvironment
  {
    public readonly string Executable;
    public readonly string CommandLine;

    internal ProcessEnvironment(string executable, string commandLine)
    {
      Executable = executable;
      CommandLine = commandLine;
    }
  }
}

namespace JetBrains.dotTrace.SnapShotApi.Performance
{
  /// <summary>
  /// A snapshot read from the plain XML format: a Snapshot element (Sampling, TimeResolution in
  /// ticks a second, Executable, CommandLine) holding Function elements (Id, Signature) and nested
  /// Call elements (Function, TotalTime and OwnTime in ticks, Calls). The Snapshot element itself is
  /// the top node of the call tree, the predefined function 65535, with zero times and calls.
  /// </summary>
  public sealed class PerformanceSnapshot : ISnapshot
  {
    private static readonly FunctionId ourTopFunctionId = FunctionId.Create(65535u);

    /// <summary>
    /// One function's calls by descending offset, and its sums.
    /// </summary>
    private sealed class HeaderIndexEntry : IHeaderIndexEntry
    {
      public readonly List<HeaderNodeRef> Nodes = new List<HeaderNodeRef>();

      public ulong TotalTimeSum { get; private set; }
      public ulong OwnTimeSum { get; private set; }
      public ulong CallCountSum { get; private set; }

      public void Add(CallTreeSectionNode node, bool isOutermost)
      {
        Nodes.Add(new HeaderNodeRef(node.Offset));
        if (isOutermost)
        {
          TotalTimeSum += node.TotalTime;
        }
        OwnTimeSum += node.OwnTime;
        CallCountSum += node.CallCount;
      }
    }

    private readonly FileSystemPath myIndexFile;
    private readonly bool myIsSamplingMode;
    private readonly ulong myTimeResolution;
    private readonly ProcessEnvironment myEnvironment;
    private readonly List<FunctionId> myFunctionIds = new List<FunctionId>();
    private readonly Dictionary<FunctionId, FunctionSignature> mySignatures = new Dictionary<FunctionId, FunctionSignature>();

    /// <summary>
    /// The call tree nodes, indexed by offset; the top node is the last.
    /// </summary>
    private readonly List<CallTreeSectionNode> myNodes = new List<CallTreeSectionNode>();

    private readonly Dictionary<FunctionId, HeaderIndexEntry> myHeaders = new Dictionary<FunctionId, HeaderIndexEntry>();

    /// <summary>
    /// Throws FormatException or OverflowException when the element is not such a snapshot.
    /// </summary>
    internal PerformanceSnapshot(FileSystemPath indexFile, XmlElement root)
    {
      myIndexFile = indexFile;
      myIsSamplingMode = string.Equals(root.GetAttribute("Sampling"), "true", StringComparison.OrdinalIgnoreCase);
      myTimeResolution = ReadNumber(root, "TimeResolution");
      myEnvironment = new ProcessEnvironment(root.GetAttribute("Executable"), root.GetAttribute("CommandLine"));

      mySignatures.Add(ourTopFunctionId, new FunctionSignature(ourTopFunctionId, "[Snapshot]"));
      foreach (XmlElement function in root.SelectElements("Function"))
      {
        var id = FunctionId.Create(checked((uint)ReadNumber(function, "Id")));
        if (mySignatures.ContainsKey(id))
        {
          throw new FormatException(string.Format("Function {0} is listed twice or is predefined", id));
        }
        myFunctionIds.Add(id);
        mySignatures.Add(id, new FunctionSignature(id, function.GetAttribute("Signature")));
      }

      ReadSubtree(root, ourTopFunctionId, 0, 0, 0, CallTreeSectionOffset.Invalid);

      // Walking down from the highest offset lists each function's enclosing calls before the
      // calls nested in them. The top node is no call, so it gets no entry.
      for (int offset = myNodes.Count - 2; offset >= 0; offset--)
      {
        CallTreeSectionNode node = myNodes[offset];
        HeaderIndexEntry entry;
        if (!myHeaders.TryGetValue(node.FuId, out entry))
        {
          entry = new HeaderIndexEntry();
          myHeaders.Add(node.FuId, entry);
        }
        entry.Add(node, !HasCallerOfSameFunction(node));
      }
    }

    public FileSystemPath IndexFile
    {
      get { return myIndexFile; }
    }

    public bool IsSamplingMode
    {
      get { return myIsSamplingMode; }
    }

    /// <summary>
    /// Ticks a second.
    /// </summary>
    public ulong TimeResolution
    {
      get { return myTimeResolution; }
    }

    public ProcessEnvironment Environment
    {
      get { return myEnvironment; }
    }

    /// <summary>
    /// The listed functions, without the predefined top node.
    /// </summary>
    public IEnumerable<FunctionId> GetFunctionIDs()
    {
      return myFunctionIds;
    }

    public IEnumerable<FunctionSignature> GetSignatures(IEnumerable<FunctionId> ids)
    {
      return ids.Select(GetSignatureFull);
    }

    public IEnumerable<FunctionSignature> GetSignaturesFull(IEnumerable<FunctionId> ids)
    {
      return ids.Select(GetSignatureFull);
    }

    /// <summary>
    /// Also resolves the predefined top node.
    /// </summary>
    public FunctionSignature GetSignatureFull(FunctionId id)
    {
      return mySignatures[id];
    }

    public CallTreeSectionNode LoadFunctionNodeUncached(CallTreeSectionOffset offset)
    {
      return myNodes[offset.Value];
    }

    /// <summary>
    /// One entry for a function that is called, none for one that is not.
    /// </summary>
    public IEnumerable<IHeaderIndexEntry> LoadHeaderIndices(FunctionId id)
    {
      HeaderIndexEntry entry;
      return myHeaders.TryGetValue(id, out entry) ? new IHeaderIndexEntry[] {entry} : new IHeaderIndexEntry[0];
    }

    public FunctionHeader LoadHeader(IHeaderIndexEntry entry, FunctionId id)
    {
      return new FunctionHeader(((HeaderIndexEntry)entry).Nodes);
    }

    /// <summary>
    /// Numbers the element's subtree in post-order from the next free offset: the nested calls
    /// first, then the element itself.
    /// </summary>
    private void ReadSubtree(XmlElement element, FunctionId fuId, ulong totalTime, ulong ownTime, ulong callCount,
      CallTreeSectionOffset parentOffset)
    {
      var leftOffset = new CallTreeSectionOffset(myNodes.Count);
      var offset = new CallTreeSectionOffset(myNodes.Count + CountCalls(element));
      foreach (XmlElement call in element.SelectElements("Call"))
      {
        var calleeId = FunctionId.Create(checked((uint)ReadNumber(call, "Function")));
        if (calleeId == ourTopFunctionId || !mySignatures.ContainsKey(calleeId))
        {
          throw new FormatException(string.Format("Function {0} is called but not listed", calleeId));
        }
        ReadSubtree(call, calleeId, ReadNumber(call, "TotalTime"), ReadNumber(call, "OwnTime"), ReadNumber(call, "Calls"),
          offset);
      }
      myNodes.Add(new CallTreeSectionNode(fuId, totalTime, ownTime, callCount, offset, leftOffset, parentOffset));
    }

    private static int CountCalls(XmlElement element)
    {
      return element.SelectElements("Call").Sum(call => 1 + CountCalls(call));
    }

    private bool HasCallerOfSameFunction(CallTreeSectionNode node)
    {
      for (var parent = node.ParentOffset; parent.IsValid; parent = myNodes[parent.Value].ParentOffset)
      {
        if (myNodes[parent.Value].FuId == node.FuId)
        {
          return true;
        }
      }
      return false;
    }

    private static ulong ReadNumber(XmlElement element, string attributeName)
    {
      return ulong.Parse(element.GetAttribute(attributeName), NumberStyles.None, CultureInfo.InvariantCulture);
    }
  }
}
