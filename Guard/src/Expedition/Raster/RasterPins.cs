/*
 * Holds two fixed SHA-256 digests, for a runtime and a manifest, as uppercase hex text.
 */
namespace Expedition.Raster {
  internal static class RasterPins {
    internal const string RuntimeSha = "758AC99771D4977054C0CB6D14209F0FEC8B103ADDD9C6DC8576DA4F18F969D0";
    internal const string ManifestSha = "6EC483B6EA9F032A065473AAFE5A6BEE67F67B04BFBACB0B28DA024C95514E9A";
  }
}
