using System.Diagnostics.CodeAnalysis;
namespace Expedition.Raster.SessionProfile {
  /// <summary>
  /// Trial60 and Ordinary2Hours are separate session kinds.
  /// </summary>
  internal enum SessionKind { Trial60, Ordinary2Hours }
  internal enum SessionStatus { WaitingForReady, Running, PausePending, Paused, Stopped }
}
