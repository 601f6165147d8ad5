/*
 * Places these shell components in a zone that requires both the reporter host environment zone
 * and the snapshot readers zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.dotTrace.Reporter.Descriptors;
using JetBrains.dotTrace.Snapshot.Performance.Interface;

namespace JetBrains.dotTrace.Reporter.ShellComponents
{
  [ZoneMarker]
  public class ZoneMarker: IRequire<IReporterHostEnvironmentZone>, IRequire<IDotTraceSnapshotReadersZone>
  {
  }
}
