namespace ExpeditionResourceGuard {
  /// <summary>
  /// These hashes are compared as uppercase hex without separators.
  /// </summary>
  internal static class FrozenPins {
    internal const string HostSha256 = "3B828A861024D5E92C4C498CB5B635A92829174F54B4FB73C316265322A7A271";
    internal const string ChildSha256 = "33563739FBEA6245F091236EC340BBC219BD20CD19E6EB795543349D0948F4EB";
  }
}
