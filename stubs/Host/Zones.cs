// Stand-in for the vendor's component host: the zone attributes and the zones that the Reporter names.
using System;

namespace JetBrains.Application.BuildScript.Application.Zones
{
  /// <summary>
  /// Marks the class whose IRequire interfaces say which zones the parts of its namespace need.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ZoneMarkerAttribute : Attribute
  {
  }

  public interface IRequire<TZone>
  {
  }
}

namespace JetBrains.Application.Environment
{
  /// <summary>
  /// Marks the class whose IActivate interfaces say which zones the host switches on.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ZoneActivatorAttribute : Attribute
  {
  }

  public interface IActivate<TZone>
  {
  }
}

namespace JetBrains.dotTrace.Snapshot.Performance.Interface
{
  public interface IDotTraceSnapshotReadersZone
  {
  }
}

namespace JetBrains.Profiler.Zones
{
  public interface IPerformanceProfilerZone
  {
  }
}
