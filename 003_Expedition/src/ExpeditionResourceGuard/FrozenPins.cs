namespace ExpeditionResourceGuard {
  /// <summary>
  /// These hashes are compared as uppercase hex without separators.
  /// </summary>
  internal static class FrozenPins {
    internal const string HostSha256 = "F1F13B252AE3493B90394DAEEDCD199D7B41010E533A09DFC3AB310DA42D4E10";
    internal const string ChildSha256 = "33563739FBEA6245F091236EC340BBC219BD20CD19E6EB795543349D0948F4EB";
  }
}
