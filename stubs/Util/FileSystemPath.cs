// Stand-in for the vendor's file system path type: only the members that the Reporter calls.
using System;
using System.IO;

namespace JetBrains.Util
{
  /// <summary>
  /// A path as the user wrote it; two paths are equal when their full paths are.
  /// </summary>
  public sealed class FileSystemPath : IEquatable<FileSystemPath>
  {
    public enum Existence
    {
      Missing,
      File,
      Directory
    }

    private readonly string myPath;

    private FileSystemPath(string path)
    {
      myPath = path ?? string.Empty;
    }

    public static FileSystemPath Parse(string path)
    {
      return new FileSystemPath(path);
    }

    public bool IsEmpty => myPath.Length == 0;

    public string FullPath => IsEmpty ? string.Empty : Path.GetFullPath(myPath);

    public Existence Exists
    {
      get
      {
        if (File.Exists(FullPath))
          return Existence.File;
        return Directory.Exists(FullPath) ? Existence.Directory : Existence.Missing;
      }
    }

    public bool ExistsFile => Exists == Existence.File;

    public byte[] ReadAllBytes()
    {
      return File.ReadAllBytes(FullPath);
    }

    /// <summary>
    /// Creates the file, or empties it when it exists.
    /// </summary>
    public Stream OpenFileForWriting()
    {
      return File.Create(FullPath);
    }

    public bool Equals(FileSystemPath other)
    {
      return other != null && string.Equals(FullPath, other.FullPath, StringComparison.Ordinal);
    }

    public override bool Equals(object obj)
    {
      return Equals(obj as FileSystemPath);
    }

    public override int GetHashCode()
    {
      return StringComparer.Ordinal.GetHashCode(FullPath);
    }

    public override string ToString()
    {
      return myPath;
    }
  }

  public static class FileSystemPathEx
  {
    public static bool IsNullOrEmpty(this FileSystemPath path)
    {
      return path == null || path.IsEmpty;
    }
  }
}
