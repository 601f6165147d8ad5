// Stand-in for the vendor's command-line mapper: a path with the * and ? wildcards and the files it matches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JetBrains.Util.CommandLineMapper
{
  /// <summary>
  /// The files that the pattern matches in its folder (relative to the current folder), sorted by name;
  /// looked up on first use. Only the file name may hold wildcards.
  /// </summary>
  public sealed class WildcardedPath : IReadOnlyList<FileSystemPath>
  {
    private readonly string myPattern;
    private List<FileSystemPath> myFiles;

    public WildcardedPath(string pattern)
    {
      myPattern = pattern;
    }

    private List<FileSystemPath> Files
    {
      get
      {
        if (myFiles == null)
        {
          var folder = Path.GetDirectoryName(myPattern) ?? string.Empty;
          var searchFolder = folder.Length == 0 ? "." : folder;
          var options = new EnumerationOptions { MatchType = MatchType.Simple };
          myFiles = !Directory.Exists(searchFolder)
            ? new List<FileSystemPath>()
            : Directory.EnumerateFiles(searchFolder, Path.GetFileName(myPattern), options)
                .Select(file => Path.Combine(folder, Path.GetFileName(file)))
                .OrderBy(file => file, StringComparer.Ordinal)
                .Select(FileSystemPath.Parse)
                .ToList();
        }
        return myFiles;
      }
    }

    public int Count => Files.Count;

    public FileSystemPath this[int index] => Files[index];

    public IEnumerator<FileSystemPath> GetEnumerator()
    {
      return Files.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public override string ToString()
    {
      return myPattern;
    }
  }
}
