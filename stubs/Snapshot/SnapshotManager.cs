// Stand-in for the vendor's snapshot reader (the snapshot manager): only the members that the Reporter calls.
using System;
using System.IO;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DotTrace.Dal.Interface;
using JetBrains.dotTrace.SnapShotApi.Performance;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace JetBrains.dotTrace.SnapshotsManagement
{
  public interface ISnapshotManager
  {
    /// <summary>
    /// The snapshot in the file, or null when the file is not a snapshot.
    /// </summary>
    [CanBeNull]
    ISnapshot OpenAside([NotNull] Lifetime lifetime, [NotNull] FileSystemPath path);
  }

  /// <summary>
  /// Opens snapshots written in the plain XML format (see PerformanceSnapshot).
  /// </summary>
  [ShellComponent]
  public sealed class SnapshotManager : ISnapshotManager
  {
    /// <summary>
    /// The file is read whole at once, so nothing stays open until the lifetime ends.
    /// </summary>
    public ISnapshot OpenAside(Lifetime lifetime, FileSystemPath path)
    {
      try
      {
        var document = new XmlDocument();
        document.XmlResolver = null;
        using (var stream = new MemoryStream(path.ReadAllBytes()))
          document.Load(stream);

        XmlElement root = document.DocumentElement;
        if (root == null || root.Name != "Snapshot")
        {
          return null;
        }
        return new PerformanceSnapshot(path, root);
      }
      catch (Exception e) when (e is XmlException || e is IOException || e is FormatException || e is OverflowException)
      {
        return null;
      }
    }
  }
}
