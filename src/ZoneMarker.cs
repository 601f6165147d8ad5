/*
 * Declares that code in this namespace requires the IReporterHostEnvironmentZone zone.
 */
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.dotTrace.Reporter.Descriptors;

namespace JetBrains.dotTrace.Reporter
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IReporterHostEnvironmentZone>
  {
  }
}
