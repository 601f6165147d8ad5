/*
 * Zone activator that switches on the snapshot-reader and performance-profiler zones for the
 * reporter host.
 */
using JetBrains.Application.Environment;
using JetBrains.dotTrace.Snapshot.Performance.Interface;
using JetBrains.Profiler.Zones;

namespace JetBrains.dotTrace.Reporter.Descriptors
{
  [ZoneActivator]
  public class Activator : IActivate<IDotTraceSnapshotReadersZone>, IActivate<IPerformanceProfilerZone>
  {
  }
}
