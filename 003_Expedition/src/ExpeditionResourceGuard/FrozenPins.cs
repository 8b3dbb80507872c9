namespace ExpeditionResourceGuard {
  /// <summary>
  /// These hashes are compared as uppercase hex without separators.
  /// </summary>
  internal static class FrozenPins {
    internal const string HostSha256 = "09E661BCE8A5C13221FEEFEA0F9432B0131A4FF027FCCA3AD9FF99FFDDC6DA4D";
    internal const string ChildSha256 = "C3E532558B67D448F35CCB0566FA3B541E1042A83CD782D95B4FB06879906318";
  }
}
