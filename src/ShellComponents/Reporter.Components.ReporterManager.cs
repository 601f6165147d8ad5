/*
 * Builds XML performance reports from profiler snapshots and compares two snapshots against each
 * other. To build a report, BuildReport reads regex patterns from an XML file and opens the
 * snapshots one by one. For each function whose full name matches a pattern, it interns the
 * function's call-tree nodes into one MergedCallstackTree that is shared across all the snapshots,
 * and each call stack's Payload adds up time and call counts. SaveInfo then groups those payloads
 * by function and writes totals, plus per-callstack instances where needed. CompareReports pairs
 * the matched functions of two snapshots by signature and writes signed differences (first minus
 * second) of their header-index sums. In both paths, every snapshot must use the same profiling
 * mode (sampling or tracing).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Parts;
using JetBrains.DotTrace.Dal.Interface;
using JetBrains.DotTrace.DalInterface.Performance;
using JetBrains.DotTrace.DalInterface.Performance.CallTree;
using JetBrains.DotTrace.DalInterface.Performance.CallTreeHeader;
using JetBrains.dotTrace.Snapshot.Performance.Interface;
using JetBrains.dotTrace.Snapshot.Performance.Interface.Section.CallTreeHeaderIndex;
using JetBrains.dotTrace.SnapshotsManagement;
using JetBrains.dotTrace.SnapShotApi.Performance;
using JetBrains.dotTrace.SnapShotApi.Signatures;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Profiler;
using JetBrains.Profiler.Snapshot.Interface.Section;
using JetBrains.dotTrace.SnapShotApi;
using JetBrains.Common.Util;

namespace JetBrains.dotTrace.Reporter.ShellComponents
{
  /// <summary>
  /// A report manager that actually build and save reports and compares them
  /// </summary>
  [ShellComponent(Instantiation.DemandAnyThreadSafe)]
  public class ReporterManager
  {
    #region Private Constants

    /// <summary>
    /// Required root element of the pattern file; ReadTemplatesFromXml throws if it is absent, and
    /// each child PatternTagName element supplies one regex.
    /// </summary>
    private const string RootTagName = "Patterns";
    private const string PatternTagName = "Pattern";

    /// <summary>
    /// Root element of both report kinds; SnapshotInfoRootTagName wraps snapshot details only in
    /// BuildReport output.
    /// </summary>
    private const string ResultRootTagName = "Report";
    private const string SnapshotInfoRootTagName = "Info";

    #endregion

    #region Local Classes

    /// <summary>
    /// A structure that contains number of calls, total time, and own time per function
    /// </summary>
    private class FunctionDatum
    {
      #region Fields

      /// <summary>
      /// Raw sums of header-index entries as produced by ExtractData; the times stay in ticks until
      /// NormalizeNumeral divides them by a time resolution.
      /// </summary>
      public readonly long TotalTime;

      public readonly long OwnTime;

      public readonly long Calls;

      #endregion

      public FunctionDatum(long totalTime, long ownTime, long calls)
      {
        this.TotalTime = totalTime;
        this.OwnTime = ownTime;
        this.Calls = calls;
      }

      /// <summary>
      /// Used for the side where a function is missing, so the reported difference is the other
      /// side's value with a sign: for example, old-only data of 30 calls gives "+30", and new-only
      /// data gives "-30".
      /// </summary>
      public static readonly FunctionDatum Zero = new FunctionDatum(0, 0, 0);
    }

    /// <summary>
    /// Aggregate info obtained from a pattern file
    /// </summary>
    private class TemplatePattern
    {
      private readonly Regex myRegexPattern;

      public readonly PrintCallstackMode PrintCallstacksMode;

      public TemplatePattern(XmlElement patternNode)
      {
        try
        {
          // The pattern text is the element's inner text; an invalid regex becomes an
          // ApplicationException, which ReadTemplatesFromXml rethrows unchanged.
          myRegexPattern = new Regex(patternNode.InnerText);
        }
        catch (ArgumentException ex)
        {
          throw new ApplicationException(string.Format("Unable to parse regular expression {0}", ex.Message));
        }
        if (patternNode.HasAttribute("PrintCallstacks"))
        {
          // The value is trimmed and lower-cased before the switch, so " FULL " selects Full; any
          // other value throws, and a missing attribute means no callstacks.
          switch (patternNode.GetAttribute("PrintCallstacks").Trim().ToLower())
          {
            case "full":
              this.PrintCallstacksMode = PrintCallstackMode.Full;
              break;
            case "methodnameonly":
              this.PrintCallstacksMode = PrintCallstackMode.MethodNameOnly;
              break;
            default:
              throw new ApplicationException(string.Format("Invalid value \"{0}\" for attribute PrintCallstacks. Available values: Full, MethodNameOnly",
                patternNode.GetAttribute("PrintCallstacks")));
          }
        }
        else
        {
          this.PrintCallstacksMode = PrintCallstackMode.DoNotPrintCallstacks;
        }
      }

      public bool IsMatch(string reportNodeFullName)
      {
        // Regex.IsMatch matches anywhere in the name unless the pattern itself anchors with ^ or
        // $.
        return myRegexPattern.IsMatch(reportNodeFullName);
      }
    }

    /// <summary>
    /// A structure that represents a callstack node, i.e. a function signature. 
    /// </summary>
    private class ReportNode : IComparable<ReportNode>
    {
      public readonly FunctionId Id;

      public readonly string FullName;
      public readonly string Name;

      private PrintCallstackMode myPrintCallstackMode = PrintCallstackMode.DoNotPrintCallstacks;

      /// <summary>
      /// Init a report node
      /// </summary>
      /// <param name="signature">Function signature</param>
      /// <param name="printParams">Whether print parameter decorations (method parameter types and names,
      ///                           generic parameters) in the full method name</param>
      public ReportNode(FunctionSignature signature, bool printParams)
      {
        // Name is the short form used for MethodNameOnly callstacks, and FullName (with full type
        // names) is used for matching, sorting and the FQN attribute; printParams adds the
        // UseSimpleType option to both forms.
        Id = signature.FunctionId;
        Name = signature.ToString(printParams
          ? FunctionSignature.Options.UseSimpleType
          : default(FunctionSignature.Options));
        FullName = signature.ToString(printParams
          ? FunctionSignature.Options.UseFullTypeName | FunctionSignature.Options.UseSimpleType | FunctionSignature.Options.WordsUpperCased
          : FunctionSignature.Options.UseFullTypeName | FunctionSignature.Options.WordsUpperCased);
      }

      public PrintCallstackMode PrintCallstackMode
      {
        get { return myPrintCallstackMode; }
      }

      public int CompareTo(ReportNode other)
      {
        // Orders nodes by FullName with a case-insensitive invariant comparison; ties on name put
        // the larger Id first, because the method returns 1 when this Id is smaller.
        int comparison = StringComparer.InvariantCultureIgnoreCase.Compare(FullName, other.FullName);
        if (comparison != 0)
          return comparison;
        if (Id == other.Id)
          return 0;
        return Id <= other.Id ? 1 : -1;
      }

      public override bool Equals(object obj)
      {
        ReportNode other = obj as ReportNode;
        if (other == null)
        {
          return false;
        }

        // Equality needs both Id and exact-case FullName, so nodes from different snapshots with
        // the same Id and name count as the same key in the merged tree.
        return other.Id == Id && other.FullName == FullName;
      }

      public override int GetHashCode()
      {
        // Uses the same two fields as Equals, so equal nodes always hash alike.
        return Id.GetHashCode() ^ FullName.GetHashCode();
      }

      /// <summary>
      /// Sets the print mode for the node, possibility overwriting the previous mode
      /// </summary>
      public void UpdatePrintCallstackMode(PrintCallstackMode printCallstackMode)
      {
        myPrintCallstackMode = printCallstackMode;
      }
    }

    /// <summary>
    /// Internal representation of a single callstack sequence. It is bound to a callstack tree via the 
    /// parent link and children dictionary. Should not contain a direct method reference,
    /// so one should traverse the chain to reach the tree root.
    /// Immutable
    /// </summary>
    private class CallStack : IComparable<CallStack>
    {
      /// <summary>
      /// Sentinel root with a null Node and a null Parent; every other stack reaches it through its
      /// Parent chain.
      /// </summary>
      public static readonly CallStack Root = new CallStack();

      public readonly ReportNode Node;

      public readonly CallStack Parent;

      /// <summary>
      /// Both values are computed on first use and then cached, which is valid because Node and
      /// Parent are readonly.
      /// </summary>
      private readonly Lazy<int> myCachedGetHashCode;
      private readonly Lazy<int> myCallstackSize;

      private CallStack()
      {
        myCachedGetHashCode = new Lazy<int>(GetHasCodeCore);
        myCallstackSize = new Lazy<int>(GetCallStackSizeCore);        
      }

      /// <summary>
      /// The parameterless constructor runs first to set up the lazy caches; only Root is built
      /// without a node and a parent.
      /// </summary>
      public CallStack([NotNull] ReportNode node, [NotNull] CallStack parent) : this()
      {
        if (node == null) throw new ArgumentNullException("node");
        if (parent == null) throw new ArgumentNullException("parent");
        this.Node = node;
        this.Parent = parent;
      }

      /// <summary>
      /// Counts the links up to the root: Root gives 0, a child of Root gives 1, and its child
      /// gives 2.
      /// </summary>
      private int GetCallStackSizeCore()
      {
        var result = 0;
        var current = Parent;
        while (current != null)
        {
          current = current.Parent;
          result++;
        }
        return result;
      }

      /// <summary>
      /// Root hashes to 0; any other stack XORs its parent's cached hash with its node's hash, so
      /// the cost grows with depth only once per stack.
      /// </summary>
      private int GetHasCodeCore()
      {
        if (Parent == null)
        {
          return 0;
        }
        return Parent.GetHashCode() ^ Node.GetHashCode();
      }

      public int CompareTo(CallStack other)
      {
        // Shallower stacks sort first; for example, depth 1 minus depth 3 gives -2.
        if (myCallstackSize.Value != other.myCallstackSize.Value)
          return myCallstackSize.Value - other.myCallstackSize.Value;

        var current = this;
        var result = 0;
        // Walks both chains toward the root in step and keeps overwriting result, so the differing
        // pair nearest the root decides the order.
        for (; current != null && other != null; current = current.Parent, other = other.Parent)
        {
          var localResult = CompareNodes(current.Node, other.Node);
          if (localResult != 0)
            result = localResult;
        }

        return result;
      }

      private static int CompareNodes([CanBeNull] ReportNode node1, [CanBeNull] ReportNode node2)
      {
        // Handles Root's null Node: a non-null node sorts after null, and two nulls are equal.
        if (node1 != null && node2 != null)
          return node1.CompareTo(node2);
        if (node1 == null && node2 == null)
          return 0;
        return node1 != null ? 1 : -1;
      }

      public override bool Equals(object obj)
      {
        CallStack other = obj as CallStack;
        if (other == null)
        {
          return false;
        }

        // A stack with a null Parent is Root, so two stacks are equal here only when both are
        // roots.
        if (Parent == null || other.Parent == null)
        {
          return Parent == null && other.Parent == null;
        }

        // Compares node by node up to the root, so the cost grows with stack depth.
        return Node.Equals(other.Node) && Parent.Equals(other.Parent);
      }

      public override int GetHashCode()
      {
        return myCachedGetHashCode.Value;
      }

      /// <summary>
      /// One builder per thread, reused between calls; the string returned is a fresh copy, so
      /// reusing the builder does not affect earlier results.
      /// </summary>
      [ThreadStatic] private static StringBuilder ourStringBuilder;

      public string GetCallstackString(PrintCallstackMode callstackDetalization)
      {
        if (ourStringBuilder == null)
        {
          ourStringBuilder = new StringBuilder();
        }
        else
        {
          ourStringBuilder.Length = 0;
        }
        // Clearing the length before building keeps text from a previous call out of the result.
        BuildCallstack(this, ourStringBuilder, callstackDetalization);

        return ourStringBuilder.ToString();
      }

      private static void BuildCallstack(CallStack callStack, StringBuilder stringBuilder, PrintCallstackMode callstackDetalization)
      {
        // The walk toward the root stops at a node with this id, so that node and everything above
        // it are left out of the string.
        if (callStack.Node.Id == FunctionId.Create(65535u))
        {
          return;
        }
        if (callStack.Parent != null)
        {
          // Recursing before appending writes the outermost caller first, giving text such as
          // "A/B/C" with the current node last.
          BuildCallstack(callStack.Parent, stringBuilder, callstackDetalization);
        }

        if (stringBuilder.Length > 0)
        {
          stringBuilder.Append('/');
        }

        switch (callstackDetalization)
        {
          case PrintCallstackMode.MethodNameOnly:
            stringBuilder.Append(callStack.Node.Name);
            break;
          case PrintCallstackMode.Full:
            stringBuilder.Append(callStack.Node.FullName);
            break;
          // DoNotPrintCallstacks reaches this branch and throws, so callers must pass a printing
          // mode.
          default:
            throw new ArgumentOutOfRangeException("callstackDetalization", callstackDetalization, null);
        }
      }
    }

    /// <summary>
    /// A report node payload with ownTime, totalTime and call count information
    /// </summary>
    private class Payload
    {
      private static readonly IFormatProvider ourInvariantFormatProvider;

      static Payload()
      {
        // A cloned invariant culture is passed to FormatUtils.PrintNumber; a group-size array
        // holding a single 0 turns off digit grouping.
        CultureInfo culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.NumberFormat.CurrencyGroupSizes = culture.NumberFormat.NumberGroupSizes = new int[1];
        ourInvariantFormatProvider = culture;
      }

      private double myTotalTime = 0;
      public string TotalTime
      {
        get { return FormatUtils.PrintNumber(myTotalTime, 2, ourInvariantFormatProvider); }
      }

      private double myOwnTime = 0;
      public string OwnTime
      {
        get { return FormatUtils.PrintNumber(myOwnTime, 2, ourInvariantFormatProvider); }
      }

      private ulong myCallCount = 0;
      public string CallCount
      {
        get { return UlongToString(myCallCount); }
      }

      /// <summary>
      /// Set by the most recent section-node update only; the merged Update reads it to decide
      /// whether this payload's total time counts.
      /// </summary>
      private bool myHasAncestorWithSameId = false;

      public void Update(CallTreeSectionNode sectionNode, ulong timeResolution, bool hasAncestorWithSameId)
      {
        myHasAncestorWithSameId = hasAncestorWithSameId;

        // Time accumulates in milliseconds, while call counts stay as raw sums; one call-stack
        // payload may gather nodes from several snapshots.
        myTotalTime += TicksToMs(sectionNode.TotalTime, timeResolution);
        myOwnTime += TicksToMs(sectionNode.OwnTime, timeResolution);
        myCallCount += sectionNode.CallCount;
      }

      public void Update(Payload sectionNode)
      {
        // Own time and calls always add up, but total time is skipped for instances flagged as
        // having an ancestor with the same id.
        if (!sectionNode.myHasAncestorWithSameId)
        {
          myTotalTime += sectionNode.myTotalTime;
        }
        myOwnTime += sectionNode.myOwnTime;
        myCallCount += sectionNode.myCallCount;
      }

      private static string UlongToString(ulong time)
      {
        return time.ToString(CultureInfo.InvariantCulture);
      }

      private double TicksToMs(ulong ticks, ulong resolution)
      {
        // For example, 2500 ticks at a resolution of 1,000,000 give 2.5 ms.
        return (1000.0*ticks)/(resolution);
      }
    }

    /// <summary>
    /// A payload of a report node. Node can contain several instances with different callstacks and associated payloads.
    /// The class contains merged payload information about these instances.
    /// </summary>
    private class MergedPayload : IComparable<MergedPayload>
    {
      public readonly ReportNode Node;

      public readonly Payload Payload;

      /// <summary>
      /// One entry per distinct call stack in which the node appears; Payload holds the sum of
      /// these entries.
      /// </summary>
      private readonly Dictionary<CallStack, Payload> myInstances;

      public MergedPayload(ReportNode node)
      {
        Node = node;
        Payload = new Payload();
        myInstances = new Dictionary<CallStack, Payload>();
      }

      public void AddInstance(CallStack key, Payload value)
      {
        // Dictionary.Add throws on a repeated stack, which relies on the keys coming from the
        // tree's own payload dictionary, where they are unique.
        myInstances.Add(key, value);
        Payload.Update(value);
      }

      public int CompareTo(MergedPayload other)
      {
        return Node.CompareTo(other.Node);
      }

      public int InstancesCount
      {
        get { return myInstances.Count; }
      }

      public IEnumerable<KeyValuePair<CallStack, Payload>> SortedInstanceList
      {
        get
        {
          // A new sorted copy is built on every access, ordered by CallStack.CompareTo, so
          // shallower stacks come first.
          List<KeyValuePair<CallStack, Payload>> sortedList = myInstances.ToList();
          sortedList.Sort((p1, p2) => p1.Key.CompareTo(p2.Key));
          return sortedList;
        }
      }
    }

    /// <summary>
    /// A structure represents a merged callstack tree that is created incrementally when loading several snapshots.
    /// </summary>
    private class MergedCallstackTree
    {
      /// <summary>
      /// Maps each interned stack to its children, keyed by node; this interning makes an equal
      /// path from any snapshot resolve to the same CallStack object.
      /// </summary>
      private readonly Dictionary<CallStack, Dictionary<ReportNode, CallStack>> myChildrenDictionary;

      /// <summary>
      /// Holds only stacks that received a payload, so stacks created only as ancestors have none.
      /// </summary>
      private readonly Dictionary<CallStack, Payload> myPayloadsDictionary;

      public MergedCallstackTree()
      {
        myChildrenDictionary = new Dictionary<CallStack, Dictionary<ReportNode, CallStack>>
                               {{CallStack.Root, new Dictionary<ReportNode, CallStack>()}};
        myPayloadsDictionary = new Dictionary<CallStack, Payload>();
      }

      public IEnumerable<MergedPayload> SortedPayloads()
      {
        // Groups the payloads by ReportNode equality, meaning Id and FullName, then sorts the
        // groups by name and then Id for a stable report order.
        Dictionary<ReportNode, MergedPayload> mergedPayloads = new Dictionary<ReportNode, MergedPayload>();
        foreach (KeyValuePair<CallStack, Payload> item in myPayloadsDictionary)
        {
          MergedPayload mergedPayload;
          if (!mergedPayloads.TryGetValue(item.Key.Node, out mergedPayload))
          {
            mergedPayload = new MergedPayload(item.Key.Node);
            mergedPayloads.Add(item.Key.Node, mergedPayload);
          }

          mergedPayload.AddInstance(item.Key, item.Value);
        }

        List<MergedPayload> sortedPayloads = mergedPayloads.Values.ToList();
        sortedPayloads.Sort();

        return sortedPayloads;
      }

      public CallStack GetCallStack([NotNull]ReportNode node, CallStack parent)
      {
        // A null parent means a top-level frame placed under Root.
        if (parent == null)
        {
          parent = CallStack.Root;
        }

        CallStack childStack;
        // The parent must already be registered, which holds for Root and for any stack this
        // method returned.
        if (!myChildrenDictionary[parent].TryGetValue(node, out childStack))
        {
          childStack = new CallStack(node, parent);
          // Each new stack gets its own empty child dictionary, so it can act as a parent later.
          myChildrenDictionary.Add(childStack, new Dictionary<ReportNode, CallStack>());
          myChildrenDictionary[parent].Add(node, childStack);
        }

        return childStack;
      }

      public Payload GetCallStackPayload(CallStack callStack)
      {
        Payload localStackPayload;
        // Creates the payload on first request, so later snapshots add to the same object for an
        // equal stack.
        if (myPayloadsDictionary.TryGetValue(callStack, out localStackPayload))
        {
          return localStackPayload;
        }

        localStackPayload = new Payload();
        myPayloadsDictionary.Add(callStack, localStackPayload);
        return localStackPayload;
      }
    }

    /// <summary>
    /// A snapshot loader that is used to queue report nodes in chronological order and to load call tree sequences.
    /// </summary>
    private class SnapshotLoader
    {
      private readonly PerformanceSnapshot myHost;

      private readonly MergedCallstackTree myMergedCallstackTree;

      private readonly bool myPrintParams;

      /// <summary>
      /// Caches by call-tree offset so that shared ancestors are loaded and interned only once per
      /// snapshot.
      /// </summary>
      private readonly Dictionary<CallTreeSectionOffset, Pair<CallStack, CallTreeSectionNode>> myStackCache;

      /// <summary>
      /// ReportNodes for the snapshot's listed function ids; AllNodes exposes only these.
      /// </summary>
      private readonly Dictionary<FunctionId, ReportNode> myFuidCache;

      /// <summary>
      /// Nodes for ids found in the call tree but missing from the listed ids; they can appear
      /// inside stacks but are never matched against patterns.
      /// </summary>
      private readonly Dictionary<FunctionId, ReportNode> myPredefinedFuidCache;

      public SnapshotLoader([NotNull] PerformanceSnapshot host, [NotNull]MergedCallstackTree mergedCallstackTree, bool printParams)
      {
        myHost = host ?? throw new ArgumentNullException("host");
        myMergedCallstackTree = mergedCallstackTree ?? throw new ArgumentNullException("mergedCallstackTree");
        myPrintParams = printParams;

        myStackCache = new Dictionary<CallTreeSectionOffset, Pair<CallStack, CallTreeSectionNode>>();
        // Builds every listed node up front with the chosen name format, so pattern matching in
        // CollectReportData needs no further signature loads.
        myFuidCache = host.GetSignaturesFull(host.GetFunctionIDs()).ToDictionary(s => s.FunctionId, s => new ReportNode(s, myPrintParams));
        myPredefinedFuidCache = new Dictionary<FunctionId, ReportNode>();
      }

      public IEnumerable<ReportNode> AllNodes
      {
        get { return myFuidCache.Values; }
      }

      public ulong TimeResolution { get { return myHost.TimeResolution; } }

      public Pair<CallStack, CallTreeSectionNode> LoadCallStack(CallTreeSectionOffset offset)
      {
        if (!offset.IsValid)
        {
          // An invalid offset marks the top of the tree: it maps to Root together with a default
          // section node.
          return Pair.Of<CallStack, CallTreeSectionNode>(CallStack.Root, default(CallTreeSectionNode));
        }

        Pair<CallStack, CallTreeSectionNode> stack;
        if (myStackCache.TryGetValue(offset, out stack))
        {
          return stack;
        }
        CallTreeSectionNode sectionNode = myHost.LoadFunctionNodeUncached(offset);
        // Loads the parent chain first, recursing once per frame, so the parent's interned stack
        // exists before the child is attached.
        Pair<CallStack, CallTreeSectionNode> parentOffset = LoadCallStack(sectionNode.ParentOffset);
        stack = Pair.Of(myMergedCallstackTree.GetCallStack(LoadReportNode(sectionNode.FuId), parentOffset.First),
                        sectionNode);
        myStackCache.Add(offset, stack);
        return stack;
      }

      private ReportNode LoadReportNode(FunctionId fuId)
      {
        ReportNode reportNode;
        // Tries the listed ids first, then the separate cache, and only then loads the signature
        // from the host and caches it.
        if (myFuidCache.TryGetValue(fuId, out reportNode))
        {
          return reportNode;
        }

        if (myPredefinedFuidCache.TryGetValue(fuId, out reportNode))
        {
          return reportNode;
        }

        reportNode = new ReportNode(myHost.GetSignatureFull(fuId), myPrintParams);
        myPredefinedFuidCache.Add(fuId, reportNode);
        return reportNode;
      }
    }

    /// <summary>
    /// The order of the members matters: CollectReportData picks the highest numeric value among
    /// the matching patterns.
    /// </summary>
    private enum PrintCallstackMode
    {
      DoNotPrintCallstacks,
      MethodNameOnly,
      Full
    }

    #endregion


    /// <summary>
    /// Opens snapshot files; each one is tied to a lifetime supplied by the caller.
    /// </summary>
    private readonly ISnapshotManager mySnapshotManager;

    #region Singleton

    public ReporterManager([NotNull] ISnapshotManager snapshotManager)
    {
      mySnapshotManager = snapshotManager ?? throw new System.ArgumentNullException("snapshotManager");
    }

    #endregion

    #region Report Compare Logic

    private static void MakeCompareReportOnSnapshot(PerformanceSnapshot ss1, PerformanceSnapshot ss2,
      TemplatePattern[] patterns, FileSystemPath resultFile, bool onlyCall, bool addProcessInfo, bool printParams)
    {
      //Get core functions
      Dictionary<FunctionSignature, FunctionId> funcOld = new Dictionary<FunctionSignature, FunctionId>(new CrossHostsSignatureComparer());
      Dictionary<FunctionSignature, FunctionId> funcNew = new Dictionary<FunctionSignature, FunctionId>(new CrossHostsSignatureComparer());
      TemplatePattern[] arrPattern = patterns.ToArray();

      XmlDocument doc = new XmlDocument();
      XmlElement rootResult = doc.CreateElement(ResultRootTagName);
      doc.AppendChild(rootResult);

      if (addProcessInfo)
      {
        // Here the snapshot elements sit directly under the report root, unlike BuildReport, which
        // wraps them in an Info element.
        var firstElement = doc.CreateElement("Snapshot1");
        AddSnapshotInfoToXml(firstElement, GetSnapshotDetail(ss1), rootResult);
        var secondElement = doc.CreateElement("Snapshot2");
        AddSnapshotInfoToXml(secondElement, GetSnapshotDetail(ss2), rootResult);
      }


      // The order of the arguments matters: funcOld must hold the first snapshot so that
      // differences read as first minus second.
      CollectDataFromSnapshot(ss1, arrPattern, funcOld); //First snapshot
      CollectDataFromSnapshot(ss2, arrPattern, funcNew); //Second snapshot

      ProcessData(ss1, funcOld, ss2, funcNew, doc, rootResult, onlyCall, printParams);

      //Save report
      using (Stream stream = resultFile.OpenFileForWriting())
      {
        doc.Save(stream);
        stream.Flush();
      }
    }

    private static void ProcessData(PerformanceSnapshot ss1, Dictionary<FunctionSignature, FunctionId> funcOld,
      PerformanceSnapshot ss2, Dictionary<FunctionSignature, FunctionId> funcNew, XmlDocument doc, XmlNode xmlRoot,
      bool onlyCall, bool printParams)
    {
      foreach (FunctionSignature sig in funcOld.Keys)
      {
        // Pairs found in both snapshots are normalized with the first snapshot's resolution.
        ulong normFactor = ss1.TimeResolution; //Normalization factor 

        FunctionId id2;
        if (funcNew.TryGetValue(sig, out id2))
        {
          //Only process functions that appear in both snapshots
          FunctionDatum data1 = ExtractData(ss1, funcOld[sig]);
          FunctionDatum data2 = ExtractData(ss2, id2);

          FormFunctionDataReport(sig, data1, data2, normFactor, doc, xmlRoot, onlyCall, ss2.IsSamplingMode, printParams);

          // Removing the matched signature leaves funcNew holding only functions missing from the
          // first snapshot, which the second loop reports; the loop enumerates funcOld, so the
          // removal does not disturb it.
          funcNew.Remove(sig);
          continue;
        }
        //Add the record with all data linked with the first snapshot
        var data = ExtractData(ss1, funcOld[sig]);
        FormFunctionDataReport(sig, data, FunctionDatum.Zero, normFactor, doc, xmlRoot, onlyCall, ss2.IsSamplingMode, printParams);
      }

      foreach (FunctionSignature sig in funcNew.Keys)
      {
        //Just save the infomration that is linked with the second snapshot
        var data = ExtractData(ss2, funcNew[sig]);
        // Functions found only in the second snapshot use that snapshot's resolution.
        ulong normFactor = ss2.TimeResolution;

        FormFunctionDataReport(sig, FunctionDatum.Zero, data, normFactor, doc, xmlRoot, onlyCall, ss2.IsSamplingMode, printParams);
      }
    }

    private static void FormFunctionDataReport([NotNull] FunctionSignature sig, [NotNull] FunctionDatum data1, 
      [NotNull] FunctionDatum data2, ulong normFactor, XmlDocument doc, XmlNode xmlRoot, bool onlyCall,
      bool isSampling, bool printParams)
    {
      XmlElement elem = doc.CreateElement("Function");
      // FQN uses the same format choices as ReportNode.FullName for the given printParams.
      elem.SetAttribute("FQN", sig.ToString(printParams ? FunctionSignature.Options.UseFullTypeName | FunctionSignature.Options.UseSimpleType | FunctionSignature.Options.WordsUpperCased : FunctionSignature.Options.UseFullTypeName | FunctionSignature.Options.WordsUpperCased));
      if (!onlyCall)
      {
        // Times are left out when onlyCall is set; the call or sample count is always written.
        elem.SetAttribute("TotalTime", NormalizeNumeral(data1.TotalTime - data2.TotalTime, normFactor));
        elem.SetAttribute("OwnTime", NormalizeNumeral(data1.OwnTime - data2.OwnTime, normFactor));
      }
      // Counts are not normalized; for example, 10 old calls against 14 new ones give "-4".
      elem.SetAttribute(CountFieldName(isSampling), NormalizeNumeral(data1.Calls - data2.Calls));

      xmlRoot.AppendChild(elem);
    }

    private static string CountFieldName(bool isSampling)
    {
      if (isSampling)
      {
        return "Samples";
      }

      return "Calls";
    }


    private static string NormalizeNumeral(long val, ulong normFactor)
    {
      //Normalize to milliseconds
      float val2 = val*1000f/normFactor;
      // Positive values get an explicit plus sign; zero prints as "0" with no sign.
      return ((val2 > 0) ? (@"+") : (string.Empty)) + val2.ToString(CultureInfo.InvariantCulture);
    }

    private static string NormalizeNumeral(long val)
    {
      return ((val > 0) ? (@"+") : (string.Empty)) + ((long)val).ToString(CultureInfo.InvariantCulture);
    }

    [NotNull]
    private static FunctionDatum ExtractData(PerformanceSnapshot ss, FunctionId id)
    {      
      // Sums every header-index entry for the function; with no entries, all three sums are zero.
      IHeaderIndexEntry[] headers = ss.LoadHeaderIndices(id).ToArray();

      return new FunctionDatum(headers.Sum(header => (long)header.TotalTimeSum), headers.Sum(header => (long)header.OwnTimeSum), headers.Sum(header => (long)header.CallCountSum));
    }

    //Collect core functions
    private static void CollectDataFromSnapshot(PerformanceSnapshot ss1, TemplatePattern[] arrPattern,
      Dictionary<FunctionSignature, FunctionId> funcOld)
    {
      foreach (FunctionSignature sig in ss1.GetSignatures(ss1.GetFunctionIDs()))
      {
        // Matching always uses the name without parameters, whatever printParams is set to, so the
        // same patterns select the same functions in both modes.
        string fullName = sig.ToString(FunctionSignature.Options.UseFullTypeName | FunctionSignature.Options.WordsUpperCased);
        if (arrPattern.Any(pattern => pattern.IsMatch(fullName)))
          AddSignature(funcOld, sig);
      }
    }

    private static void AddSignature(Dictionary<FunctionSignature, FunctionId> dictionary, FunctionSignature sig)
    {
      // The indexer overwrites, so a signature that is repeated keeps the last function id.
      dictionary[sig] = sig.FunctionId;
    }

    #endregion


    #region Report Build and Snapshot Processing Logic

    public void BuildReport(IEnumerable<FileSystemPath> snapshotFiles, FileSystemPath templatesFile, FileSystemPath resultFile, bool onlyCall, bool printSnapshotInfo, bool printParams)
    {
      // Patterns are read and checked before any snapshot is opened, so a bad pattern file fails
      // early.
      TemplatePattern[] patterns = ReadTemplatesFromXml(templatesFile);
      MergedCallstackTree mergedCallstackTree = new MergedCallstackTree();
      var snapshotsDetails = new List<SnapshotDetails>();
      
      // Null until the first snapshot is opened; every later snapshot must match its mode, or the
      // method throws.
      bool? isLastSnapshotSampling = null;
      foreach (FileSystemPath snapshotFile in snapshotFiles)
      {
        // Each snapshot gets its own lifetime, which ends when its data has been collected into
        // the shared tree.
        Lifetime.Using(lt =>
          {
            var performanceSnapshot = OpenSnapshot(lt, snapshotFile);
            if (isLastSnapshotSampling == null)
            {
              isLastSnapshotSampling = performanceSnapshot.IsSamplingMode;
            }
            else if (isLastSnapshotSampling.Value != performanceSnapshot.IsSamplingMode) 
            {
              throw new Exception("Unable to generate a report: the snapshots have different profiling types (sampling and tracing)");
            }

            CollectReportData(performanceSnapshot, patterns, mergedCallstackTree, printParams);
            snapshotsDetails.Add(GetSnapshotDetail(performanceSnapshot));
          });
      }

      // The report is written once, after all the snapshots have been merged; with no snapshots it
      // holds only the root element.
      SaveInfo(snapshotsDetails, mergedCallstackTree, resultFile, onlyCall, printSnapshotInfo);
    }

    private static SnapshotDetails GetSnapshotDetail(PerformanceSnapshot snapshot)
    {
      return new SnapshotDetails(snapshot.IndexFile, snapshot.Environment.CommandLine, snapshot.Environment.Executable, snapshot.IsSamplingMode);
    }

    public void CompareReports(FileSystemPath sshotFileName1, FileSystemPath sshotFileName2, FileSystemPath templatesFile, FileSystemPath resultFile, bool onlyCall, bool addProcessInfo, bool printParams)
    {
      TemplatePattern[] patterns = ReadTemplatesFromXml(templatesFile);

      // Both snapshots share one lifetime, so they stay open together for the whole comparison.
      Lifetime.Using(lt =>
        {
          var snapshotOne = OpenSnapshot(lt, sshotFileName1);
          var snapshotTwo = OpenSnapshot(lt, sshotFileName2);

          if (snapshotOne.IsSamplingMode != snapshotTwo.IsSamplingMode)
          {
            throw new Exception("Unable to compare snapshots: different profiling types (sampling vs tracing)");
          }

          MakeCompareReportOnSnapshot(snapshotOne, snapshotTwo, patterns, resultFile, onlyCall, addProcessInfo, printParams);
        } );
    }

    [NotNull]
    private PerformanceSnapshot OpenSnapshot(Lifetime lifetime, FileSystemPath fileName)
    {
      // A snapshot that does not open as a PerformanceSnapshot causes an ApplicationException.
      var performanceSnapshot = mySnapshotManager.OpenAside(lifetime, fileName) as PerformanceSnapshot;
      if (performanceSnapshot == null)
      {
        throw new ApplicationException("Invalid snapshot");
      }

      return performanceSnapshot;
    }

    
    [NotNull]
    private static TemplatePattern[] ReadTemplatesFromXml(FileSystemPath patternsFileName)
    {
      if (!patternsFileName.ExistsFile)
      {
        throw new ApplicationException("Cannot find the pattern file");
      }
      try
      {
        byte[] bytes = patternsFileName.ReadAllBytes();
        XmlDocument document = new XmlDocument();
        // With no resolver, the XML loader does not fetch external resources the pattern file
        // refers to.
        document.XmlResolver = null;
        using(MemoryStream stream = new MemoryStream(bytes))
          document.Load(stream);

        XmlElement root = document.SelectSingleElement(RootTagName);
        if (root == null)
          throw new ApplicationException("Invalid pattern file header");

        // A file with a Patterns root but no Pattern elements yields an empty array, so no
        // function matches.
        return root.SelectElements(PatternTagName).Select(patternNode => new TemplatePattern(patternNode)).ToArray();
      }
      catch (ApplicationException)
      {
        throw;
      }
      catch (Exception e)
      {
        throw new ApplicationException("Invalid pattern file format.", e);
      }
    }

    private static void CollectReportData([NotNull] PerformanceSnapshot host, [NotNull] TemplatePattern[] patterns, [NotNull] MergedCallstackTree mergedCallstackTree, bool printParams)
    {
      if (host == null)
      {
        throw new ArgumentNullException("host");
      }

      if (patterns == null)
      {
        throw new ArgumentNullException("patterns");
      }

      if (mergedCallstackTree == null)
      {
        throw new ArgumentNullException("mergedCallstackTree");
      }

      // A new loader per snapshot: its caches are keyed by this snapshot's offsets and ids, while
      // the merged tree is shared.
      SnapshotLoader snapshotLoader = new SnapshotLoader(host, mergedCallstackTree, printParams);

      foreach (ReportNode reportNode in snapshotLoader.AllNodes)
      {
        PrintCallstackMode? maxMatch = patterns
          .Where(pattern => pattern.IsMatch(reportNode.FullName))
          .Select(t => t.PrintCallstacksMode)
          .Aggregate((PrintCallstackMode?)null, (acc, value) => acc == null  || (int)acc.Value <= (int)value? value : acc);

        // A match whose mode is DoNotPrintCallstacks still yields a non-null value, so the
        // function is collected without callstacks.
        if (maxMatch != null)
        {
          reportNode.UpdatePrintCallstackMode(maxMatch.Value);
          foreach (IHeaderIndexEntry headerIndexEntry in host.LoadHeaderIndices(reportNode.Id))
          {
            // Reset for each header-index entry, so the flag below is worked out within one
            // entry's node list.
            var topmostOffset = CallTreeSectionOffset.Invalid;
            foreach (HeaderNodeRef headerNode in host.LoadHeader(headerIndexEntry, reportNode.Id).Nodes)
            {
              Pair<CallStack, CallTreeSectionNode> tuple = snapshotLoader.LoadCallStack(headerNode.CallTreeOffset);

              var hasAncestorWithSameId = true;
              // The first node, or any node at an offset below the recorded one, counts as having
              // no ancestor with the same id; the recorded value then becomes that node's
              // LeftOffset, and other nodes are flagged so their total time is left out of the
              // merged total.
              if (topmostOffset == CallTreeSectionOffset.Invalid || tuple.Second.Offset < topmostOffset)
              {
                topmostOffset = tuple.Second.LeftOffset;
                hasAncestorWithSameId = false; 
              }
              // Adds the node's time, converted to milliseconds with this snapshot's resolution,
              // to the payload of its interned call stack.
              mergedCallstackTree.GetCallStackPayload(tuple.First).Update(tuple.Second, snapshotLoader.TimeResolution, hasAncestorWithSameId);
            }
          }
        }
      }
    }

    private static void SaveInfo(List<SnapshotDetails> snapshotsDetails, MergedCallstackTree mergedCallstackTree, FileSystemPath resultFile, bool onlyCall, bool printSnapshotInfo)
    {
      XmlDocument doc = new XmlDocument();
      XmlElement rootResult = doc.CreateElement(ResultRootTagName);
      doc.AppendChild(rootResult);

      var isSampling = false;
      XmlElement snapshotInfoRoot  = null;
      foreach (var snapshotDetails in snapshotsDetails)
      {
        // The label chosen later between Samples and Calls comes from the last snapshot;
        // BuildReport has already required all modes to match.
        isSampling = snapshotDetails.IsSamplingMode;
        if (printSnapshotInfo)
        {
          if (snapshotInfoRoot == null)
          {
            snapshotInfoRoot = doc.CreateElement(SnapshotInfoRootTagName);
            rootResult.AppendChild(snapshotInfoRoot);
          }
          
          AddSnapshotInfoToXml(doc.CreateElement("Snapshot"), snapshotDetails, snapshotInfoRoot);
        }
      }

      foreach (MergedPayload payload in mergedCallstackTree.SortedPayloads())
      {
        ReportNode node = payload.Node;

        XmlElement elem = doc.CreateElement("Function");
        if (!onlyCall)
        {
          // The function Id is written only in full reports, not in call-only ones.
          elem.SetAttribute("Id", node.Id.ToString());
        }
        elem.SetAttribute("FQN", node.FullName);
        Payload mergedPayload = payload.Payload;
        if (!onlyCall)
        {
          // Payload already formats these values as strings, so this ToString returns the same
          // text.
          elem.SetAttribute("TotalTime", mergedPayload.TotalTime.ToString(CultureInfo.InvariantCulture));
          elem.SetAttribute("OwnTime", mergedPayload.OwnTime.ToString(CultureInfo.InvariantCulture));
        }

        elem.SetAttribute(CountFieldName(isSampling), mergedPayload.CallCount.ToString(CultureInfo.InvariantCulture));
        // The number of distinct call stacks in which the function was seen, across all the
        // snapshots.
        elem.SetAttribute("Instances", payload.InstancesCount.ToString(CultureInfo.InvariantCulture));

        // The mode is read from the ReportNode stored in the grouped stacks, which is the node
        // object the stack was first created with.
        PrintCallstackMode mode = payload.Node.PrintCallstackMode;
        // Instance elements are written when the function occurs in several stacks or a pattern
        // asked for callstacks; a single instance without callstacks adds nothing beyond the
        // totals.
        if (payload.InstancesCount > 1 || mode != PrintCallstackMode.DoNotPrintCallstacks)
        {
          foreach (KeyValuePair<CallStack, Payload> item in payload.SortedInstanceList)
          {
            XmlElement instanceElem = doc.CreateElement("Instance");
            if (mode != PrintCallstackMode.DoNotPrintCallstacks)
            {
              instanceElem.SetAttribute("CallStack", item.Key.GetCallstackString(mode));
            }
            if (!onlyCall)
            {
              instanceElem.SetAttribute("TotalTime", item.Value.TotalTime.ToString(CultureInfo.InvariantCulture));
              instanceElem.SetAttribute("OwnTime", item.Value.OwnTime.ToString(CultureInfo.InvariantCulture));
            }

            instanceElem.SetAttribute(CountFieldName(isSampling), item.Value.CallCount.ToString(CultureInfo.InvariantCulture));

            elem.AppendChild(instanceElem);
          }
        }
        rootResult.AppendChild(elem);

      }

      //Save report
      using (Stream stream = resultFile.OpenFileForWriting())
      {
        doc.Save(stream);
        stream.Flush();
      }
    }

    
    private static void AddSnapshotInfoToXml(XmlElement snapshotElement, SnapshotDetails snapshotDetails, XmlElement infoRoot)
    {
      // Copies the path, executable and command line as attributes, then attaches the element
      // under the given parent.
      snapshotElement.SetAttribute("IndexFile", snapshotDetails.IndexFile.ToString());
      snapshotElement.SetAttribute("Executable", snapshotDetails.Executable);
      snapshotElement.SetAttribute("CommandLine", snapshotDetails.CommandLine);
      infoRoot.AppendChild(snapshotElement);
    }

    #endregion
  }
}
