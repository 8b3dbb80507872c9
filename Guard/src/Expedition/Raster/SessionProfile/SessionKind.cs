using System.Diagnostics.CodeAnalysis;
namespace Expedition.Raster.SessionProfile {
  /// <summary>
  /// Ordinary1Minute and Ordinary2Hours are separate session kinds.
  /// </summary>
  internal enum SessionKind { Ordinary1Minute, Ordinary2Hours }
  internal enum SessionStatus { WaitingForReady, Running, PausePending, Paused, Stopped }
}
