namespace Expedition.Raster {
  /// <summary>
  /// Pinned hashes are uppercase hex SHA-256, 64 characters each.
  /// </summary>
  internal static class RasterPins {
    internal const string RuntimeSha = "6AA0CF4AFD3B2B396E0779D7475CD04481827A82A7B407539D47CCEB187E1870";
    internal const string ManifestSha = "7CDE567FC2BBFF5574DB99BF6F97D7902611263E2A8614BC4C6789E2AC8C3399";
  }
}
