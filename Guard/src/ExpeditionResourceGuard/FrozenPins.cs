/*
 * Holds two fixed SHA-256 digests, for a host and a child, as uppercase hex text.
 */
namespace ExpeditionResourceGuard {
  internal static class FrozenPins {
    internal const string HostSha256 = "F9631EC8B59DF48101A4F1EE0A9F2F86A9BB32AFB7B45AB452DA6504EB1C226B";
    internal const string ChildSha256 = "54B237764165313DF5520D45E62598BF28AB10A9868C481713C9A8F4BFA7072A";
  }
}
