namespace LandaBex
{
  /// <summary>
  /// Settings that configure a transcriber plugin (ZENDAVOTranscriberSettings). Nothing in the parts reads
  /// them through this interface yet, so it declares no member.
  /// </summary>
  public interface ITranscriberSettingsProvider
  {
  }
}
