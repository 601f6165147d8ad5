/*
 * Builds XML profiling reports from performance snapshots, picking the functions whose formatted
 * full name matches any regular expression in a pattern file. BuildReport opens each snapshot in
 * turn and walks every call-tree node of each matching function through SnapshotLoader. These
 * nodes go into one MergedCallstackTree shared by all the snapshots. SaveInfo then groups the
 * per-call-stack Payload totals by function and writes them, with per-instance call stacks where
 * asked. CompareReports instead opens two snapshots together, sums each matching function's header
 * indices and writes signed old-minus-new differences. Times are converted from snapshot ticks to
 * milliseconds using each snapshot's TimeResolution.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.dotTrace.Snapshot.Performance.Interface.Section.CallTreeHeaderIndex;
using JetBrains.dotTrace.SnapShotApi.Performance;
using JetBrains.dotTrace.SnapShotApi.Signatures;
using JetBrains.DotTrace.DalInterface.Performance.CallTree;
using JetBrains.DotTrace.DalInterface.Performance.CallTreeHeader;
using JetBrains.dotTrace.SnapshotsManagement;
using JetBrains.Common.Util.Metadata;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.dotTrace.Reporter.Components
{
  /// <summary>
  /// Holds only the snapshot manager as state. Every report step builds its own data per call, so
  /// nothing carries over between BuildReport or CompareReports calls.
  /// </summary>
  [ShellComponent]
  public class ReporterManager
  {
    #region DelayedInit
    /// <summary>
    /// The pattern file must have a Patterns element holding Pattern elements. Both report kinds
    /// write a Report root, and Info wraps the snapshot details in BuildReport output.
    /// </summary>
    private const string RootTagName = "Patterns";
    private const string PatternTagName = "Pattern";
    private const string ResultRootTagName = "Report";
    private const string SnapshotInfoRootTagName = "Info";

    #region Type "FunctionDatum"
    /// <summary>
    /// Summed totals of one function in one snapshot, kept in raw ticks and call counts, as used by
    /// the compare report.
    /// </summary>
    private class FunctionDatum
    {
      /// <summary>
      /// Stands for a function absent from one snapshot in the compare report, so the difference
      /// becomes the other side's values with a sign.
      /// </summary>
      public static readonly FunctionDatum Zero = new FunctionDatum(0, 0, 0);
      public readonly long TotalTime;
      public readonly long OwnTime;
      public readonly long Calls;

      public FunctionDatum(long totalTime, long ownTime, long calls)
      {
        TotalTime = totalTime;
        OwnTime = ownTime;
        Calls = calls;
      }
    }
    #endregion



    private readonly ISnapshotManager mySnapshotManager;


    /// <summary>
    /// Order matters: CollectReportData keeps the greatest value among the matching patterns, so
    /// Full wins over MethodNameOnly, which wins over DoNotPrintCallstacks.
    /// </summary>
    private enum PrintCallstackMode
    {
      DoNotPrintCallstacks,
      MethodNameOnly,
      Full
    }

    #region Type "TemplatePattern"

    /// <summary>
    /// One Pattern element. Its inner text is the regular expression. Its optional PrintCallstacks
    /// attribute is trimmed, compared case-insensitively and picks the callstack mode. Any value
    /// other than full or methodnameonly throws, and a missing attribute means no callstacks.
    /// </summary>
    private class TemplatePattern
    {
      private readonly Regex myRegexPattern;
      public readonly PrintCallstackMode PrintCallstacksMode;
      public TemplatePattern(XmlElement patternNode)
      {
        // The regex is not anchored, so IsMatch succeeds when the pattern occurs anywhere in the
        // name. An invalid expression throws here, and ReadTemplatesFromXml turns that into a
        // format error.
        myRegexPattern = new Regex(patternNode.InnerText);
        if (patternNode.HasAttribute("PrintCallstacks")) {
          switch (patternNode.GetAttribute("PrintCallstacks").Trim().ToLower()) {
            case "full":
              PrintCallstacksMode = PrintCallstackMode.Full;
              break;
            case "methodnameonly":
              PrintCallstacksMode = PrintCallstackMode.MethodNameOnly;
              break;
            default:
              throw new ApplicationException(
                $"Invalid value \"{patternNode.GetAttribute("PrintCallstacks")}\" for attribute PrintCallstacks. Available values: Full, MethodNameOnly");
          }
        } else {
          PrintCallstacksMode = PrintCallstackMode.DoNotPrintCallstacks;
        }
      }

      public bool IsMatch(string reportNodeFullName)
        => myRegexPattern.IsMatch(reportNodeFullName);
    }
    #endregion

    #region Type "ReportNode"
    /// <summary>
    /// A function as it appears in reports. Equality and hashing use both Id and FullName, so the
    /// dictionaries in MergedCallstackTree treat two instances with the same id and name as one
    /// key.
    /// </summary>
    private class ReportNode : IComparable<ReportNode>
    {
      public readonly FunctionId Id;
      public readonly string FullName;
      public readonly string Name;

      private PrintCallstackMode myPrintCallstackMode;

      public ReportNode(FunctionSignature signature)
      {
        Id = signature.FunctionId;
        // Name is the bare method name used by MethodNameOnly callstacks. FullName is the
        // formatted full name that patterns are matched against and that the FQN attribute shows.
        Name = signature.ToString(FunctionSignature.Options.OnlyMethodName);
        FullName = signature.ToString(FunctionSignature.Options.FullName | FunctionSignature.Options.FormattedName);
      }

      public PrintCallstackMode PrintCallstackMode => myPrintCallstackMode;

      /// <summary>
      /// Orders by FullName ignoring case, then by Id as unsigned, descending. For equal names with
      /// ids 3 and 5, the node with 5 sorts first, because comparing 3 to 5 returns 1.
      /// </summary>
      public int CompareTo(ReportNode other)
      {
        var stringCompare = StringComparer.InvariantCultureIgnoreCase.Compare(FullName, other.FullName);
        if (stringCompare!=0)
          return stringCompare;

        if (Id==other.Id)
          return 0;
        else if ((uint)Id<(uint)other.Id)
          return 1;
        else
          return -1;
      }

      public override bool Equals(object obj)
      {
        var node = obj as ReportNode;
        if (node==null)
          return false;
        return node.Id==Id && node.FullName==FullName;
      }

      public override int GetHashCode()
        => Id.GetHashCode() ^ FullName.GetHashCode();

      /// <summary>
      /// Set by CollectReportData before any call stack for this node is loaded. SaveInfo reads it
      /// back to decide whether and how to print callstacks.
      /// </summary>
      public void UpdatePrintCallstackMode(PrintCallstackMode printCallstackMode)
      {
        myPrintCallstackMode = printCallstackMode;
      }
    }
    #endregion

    #region Type "CallStack"
    /// <summary>
    /// An immutable linked path from a node up through its callers, ending at Root, whose Node and
    /// Parent are null. MergedCallstackTree interns the instances, and equality compares the whole
    /// chain, so equal paths from different snapshots act as the same key.
    /// </summary>
    private class CallStack : IComparable<CallStack>
    {
      public readonly ReportNode Node;
      public readonly CallStack Parent;
      /// <summary>
      /// Cached lazily because Node and Parent never change after construction; otherwise the hash
      /// would walk the whole chain on every lookup.
      /// </summary>
      private readonly Lazy<int> myCachedGetHashCode;
      private readonly Lazy<int> myCallstackSize;

      /// <summary>
      /// One builder per thread, reused across calls. Its contents are copied out by ToString
      /// before returning.
      /// </summary>
      [ThreadStatic]
      private static StringBuilder ourStringBuilder;

      public static readonly CallStack Root = new CallStack();

      private CallStack()
      {
        myCachedGetHashCode = new Lazy<int>(GetHasCodeCore);
        myCallstackSize = new Lazy<int>(GetCallStackSizeCore);
      }

      public CallStack([NotNull] ReportNode node, [NotNull] CallStack parent)
        : this()
      {
        if (node == null)
          throw new ArgumentNullException(nameof(node));
        if (parent == null)
          throw new ArgumentNullException(nameof(parent));
        Node = node;
        Parent = parent;
      }

      /// <summary>
      /// Counts ancestors: Root has depth 0, a child of Root has 1, and that child's child has 2.
      /// CompareTo orders by this depth.
      /// </summary>
      private int GetCallStackSizeCore()
      {
        int size = 0;
        CallStack current = Parent;
        while (current!=null) {
          current = current.Parent;
          size++;
        }
        return size;
      }

      /// <summary>
      /// Root hashes to 0. Each level XORs its node hash into its parent's hash, which comes from
      /// the parent's own cached value.
      /// </summary>
      private int GetHasCodeCore()
      {
        if (Parent == null)
          return 0;
        return Parent.GetHashCode() ^ Node.GetHashCode();
      }

      /// <summary>
      /// Sorts shallower stacks first. Stacks of equal depth compare as equal whatever their
      /// content.
      /// </summary>
      public int CompareTo(CallStack other)
      {
        return myCallstackSize.Value - other.myCallstackSize.Value;
      }

      /// <summary>
      /// Two stacks with no parent are equal, and a stack with a parent never equals one without.
      /// Otherwise the nodes must match and the parents are compared recursively up the chain.
      /// </summary>
      public override bool Equals(object obj)
      {
        var cs = obj as CallStack;
        if (cs == null)
          return false;
        if (Parent == null || cs.Parent == null)
          return Parent == null && cs.Parent == null;
        return Node.Equals(cs.Node) && Parent.Equals(cs.Parent);
      }

      public override int GetHashCode()
        => myCachedGetHashCode.Value;

      public string GetCallstackString(PrintCallstackMode callstackDetalization)
      {
        if (ourStringBuilder == null)
          ourStringBuilder = new StringBuilder();
        else
          ourStringBuilder.Length = 0;
        BuildCallstack(this, ourStringBuilder, callstackDetalization);
        return ourStringBuilder.ToString();
      }

      /// <summary>
      /// Recurses into the parent before appending, so names come out caller first, separated by
      /// '/'. A node whose Id equals the FunctionId built from 65535 stops the walk, and neither it
      /// nor its callers are printed. DoNotPrintCallstacks throws here; SaveInfo calls this only
      /// with the other two modes.
      /// </summary>
      private static void BuildCallstack(CallStack callStack, StringBuilder stringBuilder, PrintCallstackMode callstackDetalization)
      {
        var advancedFunctionId = FunctionId.Create(65535u);
        if (callStack.Node.Id == advancedFunctionId)
          return;
        if (callStack.Parent != null)
          BuildCallstack(callStack.Parent, stringBuilder, callstackDetalization);
        if (stringBuilder.Length > 0) {
          stringBuilder.Append('/');
        }
        switch (callstackDetalization) {
          case PrintCallstackMode.MethodNameOnly:
            stringBuilder.Append(callStack.Node.Name);
            break;
          case PrintCallstackMode.Full:
            stringBuilder.Append(callStack.Node.FullName);
            break;
          default:
            throw new ArgumentOutOfRangeException(nameof(callstackDetalization), callstackDetalization, null);
        }
      }
    }
    #endregion

    #region Type "Payload"
    /// <summary>
    /// Mutable accumulator for one call stack or one merged function. Times are kept as float
    /// milliseconds and cut to whole numbers only when formatted.
    /// </summary>
    private class Payload
    {
      private float myTotalTime;
      private float myOwnTime;
      private uint myCallCount;

      /// <summary>
      /// The cast to ulong drops the fraction, so 2.9 is reported as "2".
      /// </summary>
      public string TotalTime => UlongToString((ulong) myTotalTime);
      public string OwnTime => UlongToString((ulong) myOwnTime);
      public string CallCount => UlongToString(myCallCount);

      /// <summary>
      /// Adds one call-tree node converted from ticks. It is called once per header node reference,
      /// so a stack reached several times, or in several snapshots, accumulates.
      /// </summary>
      public void Update(CallTreeSectionNode sectionNode, ulong timeResolution)
      {
        myTotalTime += TicksToMs(sectionNode.TotalTime, timeResolution);
        myOwnTime += TicksToMs(sectionNode.OwnTime, timeResolution);
        myCallCount += sectionNode.CallCount;
      }

      public void Update(Payload sectionNode)
      {
        myTotalTime += sectionNode.myTotalTime;
        myOwnTime += sectionNode.myOwnTime;
        myCallCount += sectionNode.myCallCount;
      }

      private static string UlongToString(ulong time)
      {
        return time.ToString(CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// Example: 2500 ticks with a resolution of 1000000 give 1000*2500/1000000 = 2.5.
      /// </summary>
      private float TicksToMs(ulong ticks, ulong resolution)
        {
          return 1000f*ticks/resolution;
        }
    }
    #endregion

    #region Type "MergedPayload"
    /// <summary>
    /// All call stacks that end in one function. AddInstance stores each stack's payload and folds
    /// it into the combined Payload. Comparison delegates to ReportNode ordering, so SaveInfo lists
    /// functions by name.
    /// </summary>
    private class MergedPayload : IComparable<MergedPayload>
    {
      public readonly ReportNode Node;
      public readonly Payload Payload;

      private readonly Dictionary<CallStack, Payload> myInstances;
      public MergedPayload(ReportNode node)
      {
        Node = node;
        Payload = new Payload();
        myInstances = new Dictionary<CallStack, Payload>();
      }

      public void AddInstance(CallStack key, Payload value)
      {
        // Add throws on a repeated stack; SortedPayloads takes its keys from a dictionary, so each
        // stack arrives once.
        myInstances.Add(key, value);
        Payload.Update(value);
      }

      public int CompareTo(MergedPayload other)
      {
        return Node.CompareTo(other.Node);
      }

      public int InstancesCount => myInstances.Count;

      /// <summary>
      /// Returns a sorted copy ordered by stack depth, shallowest first. The order among stacks of
      /// equal depth is whatever List.Sort leaves.
      /// </summary>
      public IEnumerable<KeyValuePair<CallStack, Payload>> SortedInstanceList
      {
        get { 
          var list = myInstances.ToList();
          list.Sort((p1,p2)=>p1.Key.CompareTo(p2.Key));
          return list;
        }
      }
    }
    #endregion

    #region Type "MergedCallstackTree"
    /// <summary>
    /// Shared across all snapshots in BuildReport. myChildrenDictionary interns each CallStack per
    /// parent and node. myPayloadsDictionary holds one accumulating Payload per stack that a
    /// matched function's data reached.
    /// </summary>
    private class MergedCallstackTree
    {
      private readonly Dictionary<CallStack, Dictionary<ReportNode, CallStack>> myChildrenDictionary;
      private readonly Dictionary<CallStack, Payload> myPayloadsDictionary;

      public MergedCallstackTree()
      {
        myChildrenDictionary = new Dictionary<CallStack, Dictionary<ReportNode, CallStack>>
        {
          {CallStack.Root, new Dictionary<ReportNode, CallStack>()}
        };
        myPayloadsDictionary = new Dictionary<CallStack, Payload>();
      }
      /// <summary>
      /// Groups stack payloads by their final node. A function reached along three different paths
      /// yields one MergedPayload with three instances, and the list is sorted by ReportNode order.
      /// </summary>
      public IEnumerable<MergedPayload> SortedPayloads()
      {
        var mergedPayloads = new Dictionary<ReportNode, MergedPayload>();
        MergedPayload mergedPayload;
        
        foreach (var kvp in myPayloadsDictionary) {
          if (!mergedPayloads.TryGetValue(kvp.Key.Node, out mergedPayload))
          {
            
            mergedPayload = new MergedPayload(kvp.Key.Node);
            mergedPayloads.Add(kvp.Key.Node, mergedPayload);
          }
          mergedPayload.AddInstance(kvp.Key, kvp.Value);
        }
        var result = mergedPayloads.Values.ToList();
        result.Sort();
        return result;
      }

      /// <summary>
      /// A null parent means a top-level call under Root. The parent must already be a key in
      /// myChildrenDictionary, which holds for Root and for every stack this method returned. Each
      /// new stack gets its own empty child map before it is linked under its parent.
      /// </summary>
      public CallStack GetCallStack(ReportNode node, CallStack parent)
      {
        if (parent == null)
          parent = CallStack.Root;
        
        CallStack cs;
        if (!myChildrenDictionary[parent].TryGetValue(node, out cs))
        {
          cs = new CallStack(node, parent);
          myChildrenDictionary.Add(cs, new Dictionary<ReportNode, CallStack>());
          myChildrenDictionary[parent].Add(node, cs);
        }
        return cs;
      }

      /// <summary>
      /// Creates an empty payload on first request. Caller stacks built only as parents never get
      /// one, so they do not show up in the report as functions.
      /// </summary>
      public Payload GetCallStackPayload(CallStack callStack)
      {
        Payload result;
        if (myPayloadsDictionary.TryGetValue(callStack, out result))
          return result;
        result = new Payload();
        myPayloadsDictionary.Add(callStack, result);
        return result;
      }
    }


    #endregion

    #region Type "SnapshotLoader"
    /// <summary>
    /// Per-snapshot bridge from call-tree offsets to interned CallStacks in the shared tree. Its
    /// caches hold only for the one snapshot it was built for.
    /// </summary>
    private class SnapshotLoader
    {
      private readonly PerformanceSnapshot myHost;
      private readonly MergedCallstackTree myMergedCallstackTree;

      private readonly Dictionary<CallTreeSectionOffset, Pair<CallStack, CallTreeSectionNode>> myStackCache;
      private readonly Dictionary<FunctionId, ReportNode> myFuidCache;
      private readonly Dictionary<FunctionId, ReportNode> myPredefinedFuidCache;

      public SnapshotLoader([NotNull] PerformanceSnapshot host, [NotNull] MergedCallstackTree mergedCallstackTree)
      {
        if (host == null)
          throw new ArgumentNullException(nameof(host));
        if (mergedCallstackTree == null)
          throw new ArgumentNullException(nameof(mergedCallstackTree));

        myHost = host;
        myMergedCallstackTree = mergedCallstackTree;

        myStackCache = new Dictionary<CallTreeSectionOffset, Pair<CallStack, CallTreeSectionNode>>();

        // Every function id the snapshot lists gets a ReportNode up front; these are the
        // candidates CollectReportData matches against the patterns.
        myFuidCache = host.GetSignatures(host.GetFunctionIDs()).ToDictionary(s => s.FunctionId, s => new ReportNode(s));
        // Holds nodes for ids met while walking callers that are not among the listed function
        // ids, so each is built only once.
        myPredefinedFuidCache = new Dictionary<FunctionId, ReportNode>();
      }
      public IEnumerable<ReportNode> AllNodes => myFuidCache.Values;
      public ulong TimeResolution => myHost.TimeResolution;

      /// <summary>
      /// Resolves an offset by first resolving its parent offset recursively, then appending this
      /// function. An invalid offset marks the top and maps to Root with an empty node. Caching by
      /// offset means each tree node is read once, even when several matched functions share
      /// callers.
      /// </summary>
      public Pair<CallStack, CallTreeSectionNode> LoadCallStack(CallTreeSectionOffset offset)
      {
        if (!offset.IsValid)
          return Pair.Of(CallStack.Root, new CallTreeSectionNode());
        Pair<CallStack, CallTreeSectionNode> cachedValue;
        if (myStackCache.TryGetValue(offset, out cachedValue))
          return cachedValue;

        var fun = myHost.LoadFunctionNodeUncached(offset);
        var val = LoadCallStack(fun.ParentOffset);

        var cs = myMergedCallstackTree.GetCallStack(LoadReportNode(fun.FuId), val.First);

        cachedValue = Pair.Of(cs, fun);
        myStackCache.Add(offset, cachedValue);
        return cachedValue;
      }

      private ReportNode LoadReportNode(FunctionId fuId)
      {
        ReportNode result;
        if (myFuidCache.TryGetValue(fuId, out result))
          return result;
        if (myPredefinedFuidCache.TryGetValue(fuId, out result))
          return result;
        result = new ReportNode(myHost.GetSignature(fuId));
        myPredefinedFuidCache.Add(fuId, result);
        return result;
      }
    }
    #endregion
    #endregion
 
    public ReporterManager([NotNull] ISnapshotManager snapshotManager)
    {
      if (snapshotManager == null)
        throw new ArgumentNullException(nameof(snapshotManager));
      mySnapshotManager = snapshotManager;
    }
    
    /// <summary>
    /// Gathers matching signatures from each snapshot into dictionaries keyed through
    /// CrossHostsSignatureComparer. It writes optional Snapshot1 and Snapshot2 details directly
    /// under Report, appends one Function element per signature and saves to resultFile.
    /// </summary>
    private static void MakeCompareReportOnSnapshot(
     PerformanceSnapshot ss1, PerformanceSnapshot ss2, TemplatePattern[] patterns,
     FileSystemPath resultFile, bool onlyCall, bool addProcessInfo)
    {
      var funcOld = new Dictionary<FunctionSignature, FunctionId> (new CrossHostsSignatureComparer ());
      var funcNew = new Dictionary<FunctionSignature, FunctionId> (new CrossHostsSignatureComparer ());

      var arrPattern = patterns.ToArray ();

      var xmlResult = new XmlDocument ();
      var xmlRoot = xmlResult.CreateElement (ResultRootTagName);
      xmlResult.AppendChild (xmlRoot);
      
      if (addProcessInfo) {
        AddSnapshotInfoToXml (xmlResult.CreateElement ("Snapshot1"), GetSnapshotDetail(ss1), xmlRoot);
        AddSnapshotInfoToXml (xmlResult.CreateElement ("Snapshot2"), GetSnapshotDetail(ss2), xmlRoot);
      }
      CollectDataFromSnapshot (ss1, arrPattern, funcOld);
      CollectDataFromSnapshot (ss2, arrPattern, funcNew);

      ProcessData (ss1, funcOld, ss2, funcNew, xmlResult, xmlRoot, onlyCall);
      using (var s = resultFile.OpenFileForWriting ())
      {
        xmlResult.Save(s);
        s.Flush();
      }
    }
    
    /// <summary>
    /// Walks old signatures first. Those also found in the new snapshot are diffed and removed from
    /// funcNew, so the second loop sees only new-only functions. Times in matched and old-only rows
    /// are scaled by the first snapshot's TimeResolution, and new-only rows by the second's.
    /// </summary>
    private static void ProcessData (PerformanceSnapshot ss1, Dictionary<FunctionSignature, FunctionId> funcOld,
      PerformanceSnapshot ss2, Dictionary<FunctionSignature, FunctionId> funcNew,
      XmlDocument doc, XmlNode xmlRoot, bool onlyCall)
    {
      foreach (var sig in funcOld.Keys.ToList ())
      {
        var normFactor = ss1.TimeResolution;
        FunctionId fid;
        if (funcNew.TryGetValue (sig, out fid)) 
        {
          var oldData = ExtractData (ss1, funcOld [sig]);
          var newData = ExtractData (ss2, fid);
          FormFunctionDataReport (sig, oldData, newData, normFactor, doc, xmlRoot, onlyCall);
          funcNew.Remove (sig);
        } else
        {
          var oldData = ExtractData (ss1, funcOld[sig]);
          FormFunctionDataReport (sig, oldData, FunctionDatum.Zero, normFactor, doc, xmlRoot, onlyCall);
        }
      }
      foreach (var sig in funcNew.Keys)
      {
        var newData = ExtractData (ss2, funcNew[sig]);
        var normFactor = ss2.TimeResolution;
        FormFunctionDataReport (sig, FunctionDatum.Zero, newData, normFactor, doc, xmlRoot, onlyCall);
      }
    }

    /// <summary>
    /// Values are old minus new: 10 old calls and 4 new give Calls "+6", while a function present
    /// only in the new snapshot gets negative values. With onlyCall, only FQN and Calls are
    /// written.
    /// </summary>
    private static void FormFunctionDataReport (FunctionSignature sig, [NotNull]FunctionDatum data1, [NotNull]FunctionDatum data2,
      ulong normFactor, XmlDocument doc, XmlNode xmlRoot, bool onlyCall)
    {
      var xmlFunc = doc.CreateElement("Function");
      xmlFunc.SetAttribute("FQN", sig.ToString(FunctionSignature.Options.FullName | FunctionSignature.Options.FormattedName));
      if (!onlyCall)
      {
        xmlFunc.SetAttribute("TotalTime", NormalizeNumeral(data1.TotalTime - data2.TotalTime, normFactor));
        xmlFunc.SetAttribute("OwnTime", NormalizeNumeral(data1.OwnTime - data2.OwnTime, normFactor));
      }
        
      xmlFunc.SetAttribute("Calls", NormalizeNumeral(data1.Calls - data2.Calls));
      xmlRoot.AppendChild(xmlFunc);
    }

    /// <summary>
    /// Converts a tick difference to milliseconds and adds a plus sign when it is positive.
    /// Negatives keep the minus from ToString, and zero gets no sign. Example: 3000 ticks at
    /// resolution 1000000 gives "+3".
    /// </summary>
    private static string NormalizeNumeral (long val, ulong normFactor)
    {
      var normalized = (float)val*1000 / normFactor;
      var s = (normalized > 0 ? "+" : "") + normalized.ToString(CultureInfo.InvariantCulture);
      return s;
    }

    private static string NormalizeNumeral (long val)
    {
      return (val > 0 ? "+" : "") + val.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sums over every header index entry of the function, casting each sum to long before adding.
    /// </summary>
    private static FunctionDatum ExtractData (PerformanceSnapshot ss, FunctionId id)
    {
      var headers = ss.LoadHeaderIndices (id).ToArray ();
      var data = new FunctionDatum (
        headers.Sum (header => (long)header.TotalTimeSum),
        headers.Sum (header => (long)header.OwnTimeSum),
        headers.Sum (header => (long)header.CallCountSum)
        );
      return data;
    }

    /// <summary>
    /// Adds each function whose formatted full name matches at least one pattern. The patterns'
    /// callstack modes play no part in the compare report.
    /// </summary>
    private static void CollectDataFromSnapshot (PerformanceSnapshot ss1, TemplatePattern[] arrPattern, 
      Dictionary<FunctionSignature, FunctionId> funcOld)
    {
      var signature = ss1.GetSignatures (ss1.GetFunctionIDs ());
      foreach (var sig in signature)
      {
        var fullName = sig.ToString (FunctionSignature.Options.FullName | FunctionSignature.Options.FormattedName);

        if (arrPattern.Any (pattern => pattern.IsMatch (fullName)))
        {
          AddSignature (funcOld, sig);
        }
      }
    }

    /// <summary>
    /// The indexer overwrites, so if two signatures count as equal under the dictionary's comparer,
    /// the later function id replaces the earlier one.
    /// </summary>
    private static void AddSignature (Dictionary<FunctionSignature, FunctionId> dictionary, FunctionSignature sig)
    {
      dictionary[sig] = sig.FunctionId;
    }
    
    /// <summary>
    /// Each snapshot is opened inside its own lifetime and read completely before the next one
    /// opens. The shared MergedCallstackTree merges equal call stacks across all files, and one
    /// report is written at the end.
    /// </summary>
    public void BuildReport(FileSystemPath[] snapshotFiles, FileSystemPath templatesFile, FileSystemPath resultFile,
      bool onlyCall, bool printSnapshotInfo)
    {
      var patterns = ReadTemplatesFromXml (templatesFile);      
      var mergedCallstackTree = new MergedCallstackTree();
      var snapshotsDetails = new List<SnapshotDetails>();
      foreach (var snapshotFile in snapshotFiles)
        Lifetimes.Using(lt =>
        {
          var ss = OpenSnapshot(lt, snapshotFile);
          CollectReportData(ss, patterns, mergedCallstackTree);
          snapshotsDetails.Add(GetSnapshotDetail(ss));
        });
      SaveInfo (snapshotsDetails, mergedCallstackTree, resultFile, onlyCall, printSnapshotInfo);
    }

    private static SnapshotDetails GetSnapshotDetail(PerformanceSnapshot snapshot)
      => new SnapshotDetails(snapshot.IndexFile, snapshot.Environment.CommandLine, snapshot.Environment.Executable);

    /// <summary>
    /// Both snapshots stay open in one lifetime, since the comparison reads from both at once.
    /// </summary>
    public void CompareReports (FileSystemPath sshotFileName1, FileSystemPath sshotFileName2, FileSystemPath templatesFile,
      FileSystemPath resultFile, bool onlyCall, bool addProcessInfo)
    {
      var patterns = ReadTemplatesFromXml (templatesFile);
      Lifetimes.Using(lt =>
      {

        var ss1 = OpenSnapshot(lt, sshotFileName1);
        var ss2 = OpenSnapshot(lt, sshotFileName2);
        MakeCompareReportOnSnapshot(ss1, ss2, patterns, resultFile, onlyCall, addProcessInfo);
      });
    }

    [NotNull]
    private PerformanceSnapshot OpenSnapshot(Lifetime lifetime, FileSystemPath fileName)
    {
      // A result that is not a PerformanceSnapshot is rejected with an ApplicationException.
      var ss = mySnapshotManager.OpenAside(lifetime, fileName) as PerformanceSnapshot;
      if (ss == null)
        throw new ApplicationException("Invalid snapshot");
      return ss;
    }

    [NotNull]
    private static TemplatePattern[] ReadTemplatesFromXml([NotNull] FileSystemPath patternsFileName)
    {
      if (!patternsFileName.ExistsFile)
        throw new ApplicationException("Cannot find the pattern file");
      try
      {
        var bytes = patternsFileName.ReadAllBytes();
        var doc = new XmlDocument();
        // With no resolver, references to outside resources in the document are not followed while
        // loading.
        doc.XmlResolver = null;
        using (var ms = new MemoryStream(bytes))
          doc.Load(ms);
        var xmlPatterns = XmlUtil.SelectSingleElement(doc, RootTagName);
        if (xmlPatterns == null)
          throw new ApplicationException("Invalid pattern file header");
        return XmlUtil.SelectElements(xmlPatterns, PatternTagName).Select(patternNode => new TemplatePattern(patternNode)).ToArray();
      }
      catch (ApplicationException)
      {
        // Keeps the specific messages raised above, including TemplatePattern's invalid-attribute
        // error.
        throw;
      }
      catch
      {
        // Any other failure, such as malformed XML or an invalid regular expression, is reported
        // as one generic format error.
        throw new ApplicationException("Invalid pattern file format");
      }
    }

    /// <summary>
    /// For each function matching at least one pattern, records the chosen callstack mode. Every
    /// call-tree node of that function is then added into the payload of its interned call stack.
    /// </summary>
    private static void CollectReportData([NotNull]PerformanceSnapshot host, [NotNull]  TemplatePattern[] patterns, [NotNull]MergedCallstackTree mergedCallstackTree)
    {
      if (host == null)
        throw new ArgumentNullException(nameof(host));
      if (patterns == null)
        throw new ArgumentNullException(nameof(patterns));
      if (mergedCallstackTree == null)
        throw new ArgumentNullException(nameof(mergedCallstackTree));

      var xmlResult = new XmlDocument();
      var xmlRoot = xmlResult.CreateElement(ResultRootTagName);
      xmlResult.AppendChild(xmlRoot);
      var loader = new SnapshotLoader(host, mergedCallstackTree);
      foreach (var node in loader.AllNodes) {
        // Folds the matching patterns into the greatest PrintCallstackMode, starting from null.
        // Patterns giving MethodNameOnly and Full yield Full, while no match leaves null and the
        // function is skipped.
        var tp = patterns.Where(pattern => pattern.IsMatch(node.FullName)).Select(t => t.PrintCallstacksMode).Aggregate((PrintCallstackMode?)null,
          (acc, value) => acc.HasValue ? (acc > value ? acc : value) : value);
        if (tp.HasValue) {
          node.UpdatePrintCallstackMode(tp.Value);
          // Each header index entry lists tree nodes of this function. Every node resolves to a
          // full path from Root, and its times are added to that path's payload.
          foreach (var headerIndicesEntry in host.LoadHeaderIndices(node.Id)) {
            foreach (var headerNodeRef in host.LoadHeader(headerIndicesEntry, node.Id).Nodes) {
              var val = loader.LoadCallStack(headerNodeRef.CallTreeOffset);
              var payload = mergedCallstackTree.GetCallStackPayload(val.First);
              payload.Update(val.Second, loader.TimeResolution);
            }
          }
        }
      }
    }

    /// <summary>
    /// Writes an optional Info block, then one Function element per merged function in name order.
    /// Instance children are listed when the function was reached along several stacks or a
    /// callstack mode was requested.
    /// </summary>
    private static void SaveInfo(List<SnapshotDetails> snapshotsDetails, MergedCallstackTree mergedCallstackTree, FileSystemPath resultFile, 
      bool onlyCall, bool printSnapshotInfo)
    {
      var xmlResult = new XmlDocument();
      var xmlRoot = xmlResult.CreateElement(ResultRootTagName);
      xmlResult.AppendChild(xmlRoot);
      if (!snapshotsDetails.IsNullOrEmpty() && printSnapshotInfo)
      {
        var infoRoot = xmlResult.CreateElement(SnapshotInfoRootTagName);
        xmlRoot.AppendChild(infoRoot);

        foreach (var snapshotDetail in snapshotsDetails)
        {
          AddSnapshotInfoToXml(xmlResult.CreateElement("Snapshot"), snapshotDetail, infoRoot);
        }
      }

      foreach (var mergedPayload in mergedCallstackTree.SortedPayloads()) {
        var node = mergedPayload.Node;
        var functionNode = xmlResult.CreateElement("Function");
        // With onlyCall, Id and times are left out at both levels, leaving names, call counts and
        // instance counts.
        if (!onlyCall)
          functionNode.SetAttribute("Id", node.Id.ToString());
        functionNode.SetAttribute("FQN", node.FullName);
        var payload = mergedPayload.Payload;
        if (!onlyCall)
        {
          functionNode.SetAttribute("TotalTime", payload.TotalTime);
          functionNode.SetAttribute("OwnTime", payload.OwnTime);
        }
        functionNode.SetAttribute("Calls", payload.CallCount);
        functionNode.SetAttribute("Instances", mergedPayload.InstancesCount.ToString(CultureInfo.InvariantCulture));

        var printCallstackMode = mergedPayload.Node.PrintCallstackMode;
        // A single-instance function with no mode gets no children, since its totals already equal
        // that one instance.
        if (mergedPayload.InstancesCount>1 || printCallstackMode != PrintCallstackMode.DoNotPrintCallstacks)
        {
          foreach (var kvp in mergedPayload.SortedInstanceList) {
            var instanceNode = xmlResult.CreateElement("Instance");
            if (printCallstackMode != PrintCallstackMode.DoNotPrintCallstacks)
              instanceNode.SetAttribute("CallStack", kvp.Key.GetCallstackString(printCallstackMode));
            if (!onlyCall) {
              instanceNode.SetAttribute("TotalTime", kvp.Value.TotalTime);
              instanceNode.SetAttribute("OwnTime", kvp.Value.OwnTime);
            }
            instanceNode.SetAttribute("Calls", kvp.Value.CallCount);
            functionNode.AppendChild(instanceNode);
          }
        }
        xmlRoot.AppendChild(functionNode);
      }

      using (var s = resultFile.OpenFileForWriting())
      {
        xmlResult.Save(s);
        s.Flush();
      }
    }

    /// <summary>
    /// Appends the element to the given parent, which is the Info element in build reports and
    /// Report itself in compare reports.
    /// </summary>
    private static void AddSnapshotInfoToXml(XmlElement snapshotElement, SnapshotDetails snapshotDetails, XmlElement infoRoot)
    {
      snapshotElement.SetAttribute("IndexFile", snapshotDetails.IndexFile.ToString());
      snapshotElement.SetAttribute("Executable", snapshotDetails.Executable);
      snapshotElement.SetAttribute("CommandLine", snapshotDetails.CommandLine);

      infoRoot.AppendChild(snapshotElement);
    }
  }
}
