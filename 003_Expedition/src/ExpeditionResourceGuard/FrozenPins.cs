namespace ExpeditionResourceGuard {
  /// <summary>
  /// These hashes are compared as uppercase hex without separators.
  /// </summary>
  internal static class FrozenPins {
    internal const string HostSha256 = "521DA29A1B8B668B1B533E70ED773CC476AD1DE93BA5FB31D97008BC42C4A60C";
    internal const string ChildSha256 = "F3BECEEF2D3DDC9889451FA252AAECC6E0F93301B652FE417EBC4ECAE1AA4E37";
  }
}
