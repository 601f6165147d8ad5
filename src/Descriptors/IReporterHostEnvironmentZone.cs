namespace JetBrains.dotTrace.Reporter.Descriptors
{
  /// <summary>
  /// The zone that the Reporter's host runs in; the ZoneMarkers make the Reporter's parts require it.
  /// </summary>
  public interface IReporterHostEnvironmentZone
  {
  }
}
