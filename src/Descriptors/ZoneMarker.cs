/*
 * Declares that components in this namespace require the reporter host environment zone.
 */
using JetBrains.Annotations;
using JetBrains.Application.BuildScript.Application.Zones;
using JetBrains.Util;

namespace JetBrains.dotTrace.Reporter.Descriptors
{
  [ZoneMarker]
  public class ZoneMarker : IRequire<IReporterHostEnvironmentZone>
  {
  }
}
