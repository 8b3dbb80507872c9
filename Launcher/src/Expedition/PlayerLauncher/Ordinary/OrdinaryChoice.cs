/*
 * Validates the saved game-folder setting and drives one helper session from the UI.
 * OrdinaryChoice turns a JSON settings document or a chosen folder into one normalized absolute
 * path, or fails with an OrdinaryFailure code. OrdinaryController restores or picks the folder and
 * starts an owned operation with a fresh run id. It turns user actions into policy effects, which
 * are either queued as lines or escalated to an emergency stop. Incoming lines are read only in
 * Tick, which must be called repeatedly; Tick also releases the operation once its worker is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Expedition.PlayerLauncher.Binding;

namespace Expedition.PlayerLauncher.Ordinary {
    internal sealed class OrdinaryFailure : Exception { internal readonly string Code; internal OrdinaryFailure(string code) : base(code) { Code = code; } }
    internal static class OrdinaryChoice {
        /// <summary>
        /// Accepts at most 4096 UTF-8 bytes holding exactly the two string keys schema and
        /// gameDirectory. Layout failures from Normalize keep their own code. Every other failure,
        /// including encoding or parse errors, becomes source-settings-invalid.
        /// </summary>
        internal static string ParseSaved(string json) { try { if (json == null || new System.Text.UTF8Encoding(false, true).GetByteCount(json) > 4096) { throw new OrdinaryFailure("source-settings-invalid"); } Dictionary<string, object> v = StrictJson.Object(json); object schema, path; if (v.Count != 2 || !v.TryGetValue("schema", out schema) || !(schema is string) || (string)schema != "eid.source-settings.v1" || !v.TryGetValue("gameDirectory", out path) || !(path is string)) { throw new OrdinaryFailure("source-settings-invalid"); } return Normalize((string)path); } catch (OrdinaryFailure) { throw; } catch { throw new OrdinaryFailure("source-settings-invalid"); } }
        /// <summary>
        /// The path is normalized before it is written, so a saved file holds the same form that
        /// ParseSaved returns.
        /// </summary>
        internal static string Serialize(string chosen) { string text = "{\"schema\":\"eid.source-settings.v1\",\"gameDirectory\":" + StrictJson.Quote(Normalize(chosen)) + "}\n"; if (new System.Text.UTF8Encoding(false, true).GetByteCount(text) > 4096) { throw new OrdinaryFailure("source-settings-invalid"); } return text; }
        /// <summary>
        /// Requires an ASCII drive letter followed by a colon and a slash, such as D:/x, and turns
        /// forward slashes into backslashes. Every later segment must not be a dot segment, end in
        /// a dot or space, contain an invalid name character or be a reserved device name like NUL,
        /// CON.txt or COM1. The full path, without trailing backslashes, must end in the three
        /// fixed folder names compared ignoring case; otherwise the code is
        /// source-layout-unsupported.
        /// </summary>
        internal static string Normalize(string value) { if (string.IsNullOrWhiteSpace(value) || value.Length > 1024 || value.Length < 3 || !char.IsLetter(value[0]) || value[0] > 127 || value[1] != ':' || value[2] != '\\' && value[2] != '/') { throw new OrdinaryFailure("source-settings-invalid"); } string[] parts = value.Replace('/', '\\').Split('\\'); for (int i = 1; i < parts.Length; i++) { string part = parts[i]; string device = part.Split('.')[0].ToUpperInvariant(); if (part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || device == "CON" || device == "PRN" || device == "AUX" || device == "NUL" || ((device.StartsWith("COM") || device.StartsWith("LPT")) && device.Length == 4 && device[3] >= '1' && device[3] <= '9')) { throw new OrdinaryFailure("source-settings-invalid"); } } string fullPath; try { fullPath = Path.GetFullPath(value).TrimEnd('\\'); new System.Text.UTF8Encoding(false, true).GetByteCount(fullPath); } catch { throw new OrdinaryFailure("source-settings-invalid"); } string folder = Path.GetDirectoryName(fullPath); string common = folder == null ? null : Path.GetDirectoryName(folder); if (!string.Equals(Path.GetFileName(fullPath), "Expedition Into Darkness Demo", StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFileName(folder), "common", StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFileName(common), "steamapps", StringComparison.OrdinalIgnoreCase)) { throw new OrdinaryFailure("source-layout-unsupported"); } return fullPath; }
    }
    internal sealed class OrdinaryController : IOrdinaryUiController {
        /// <summary>
        /// remainingSnapshot and remainingAt hold the policy's last remaining time and the
        /// stopwatch reading taken with it, so the display can count down between status lines.
        /// zoomIndex and confirmedLanguage change only after the helper applies a request.
        /// pendingZoom and pendingLanguage hold the request in flight.
        /// </summary>
        private readonly OrdinaryProfile profile; private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew(); private readonly OrdinaryPolicy policy; private OrdinaryOwnedGuard operation; private string sourceLabel, pendingLanguage; private int zoomIndex = -1, pendingZoom = -1; private string selectedLanguage = "en", confirmedLanguage = "en"; private OrdinaryResult lastResult; private bool lastOriginalExitConfirmed; private int remainingSnapshot = Expedition.PlayerWire.LauncherWire.OrdinaryLimitMs; private long remainingAt;
        public OrdinaryPolicy Policy { get { return policy; } } public string SourceLabel { get { return sourceLabel; } } public int ConfirmedZoomIndex { get { return zoomIndex; } } internal OrdinaryResult LastResult { get { return lastResult; } } internal bool LastOriginalExitConfirmed { get { return lastOriginalExitConfirmed; } }
        internal string SelectedLanguage { get { return selectedLanguage; } }
        /// <summary>
        /// Subtracts the stopwatch time since the snapshot, caps the result by the operation's
        /// absolute remaining time and clamps it at zero. For example, a snapshot of 60000 taken
        /// 1500 ms ago shows 58500 unless the absolute limit is lower. With no operation, the full
        /// two hours are shown.
        /// </summary>
        public int DisplayRemainingMs { get { if (operation == null) { return Expedition.PlayerWire.LauncherWire.OrdinaryLimitMs; } long elapsed=clock.ElapsedMilliseconds-remainingAt, remaining=remainingSnapshot-elapsed; return (int)Math.Max(0,Math.Min(operation.AbsoluteRemainingMs,remaining)); } }
        private static double UnixMs() { return Expedition.Raster.SessionProfile.SessionClock.UnixNow(); }
        /// <summary>
        /// A real, non-synthetic profile restores any saved choice. A failure is recorded as a
        /// final error instead of being thrown.
        /// </summary>
        internal OrdinaryController(OrdinaryProfile frozen = null) { profile = frozen; policy = new OrdinaryPolicy(frozen != null); if (profile != null && !profile.SyntheticOnly) { try { sourceLabel = OrdinaryFiles.RestoreSavedChoice(); if (sourceLabel != null) { policy.SetSourceChosen(true); } } catch (OrdinaryFailure failure) { policy.RecordFinalError(failure.Code); } catch { policy.RecordFinalError("source-settings-invalid"); } } }
        public void ChooseSource() {
            if (!policy.CanChoose || profile == null) { return; }
            FolderBrowserDialog dialog = new FolderBrowserDialog { Description = selectedLanguage == "zh" ? "选择 Expedition Into Darkness Demo 游戏目录" : "Select Expedition Into Darkness Demo", ShowNewFolderButton = false };
            // Consent and the chosen flag are cleared before the new choice is written. A failed
            // write therefore leaves no source, and consent must be given again.
            try { if (dialog.ShowDialog() != DialogResult.OK) { return; } policy.SetConsent(false); policy.SetSourceChosen(false); try { sourceLabel = OrdinaryFiles.WriteUserChoice(dialog.SelectedPath); policy.SetSourceChosen(true); } catch (OrdinaryFailure failure) { policy.RecordFinalError(failure.Code); sourceLabel = null; } catch { policy.RecordFinalError("source-settings-invalid"); sourceLabel = null; } }
            finally { dialog.Dispose(); }
        }
        /// <summary>
        /// Consent can only be turned on while a source is chosen.
        /// </summary>
        public void SetConsent(bool value) { if (policy.CanChoose) { policy.SetConsent(policy.SourceChosen && value); } }
        /// <summary>
        /// The run id is "ordinary-" plus 32 lowercase hex digits, which fits the run id rule of at
        /// most 49 characters.
        /// </summary>
        public void Start() { if (operation != null || !policy.CanStart) { return; } string runId = "ordinary-" + Guid.NewGuid().ToString("N"); if (!policy.Start(runId, profile.PackageSha)) { return; }
            // Per-run display state is reset before Begin. The zoom starts at index 4 of the six
            // levels, which is 8.0.
            try { operation = new OrdinaryOwnedGuard(profile, runId, sourceLabel); remainingAt=clock.ElapsedMilliseconds; remainingSnapshot=Expedition.PlayerWire.LauncherWire.OrdinaryLimitMs; lastResult=null; lastOriginalExitConfirmed=false; zoomIndex=4; pendingZoom=-1; confirmedLanguage="en"; pendingLanguage=null; operation.Begin(); }
            catch { policy.RecordFinalError("package-unavailable"); if (operation == null) { policy.ConfirmOwnerFinished(true, false, false, FinalKind.Failed); } else { Effect(policy.Fault("package-unavailable")); } }
        }
        /// <summary>
        /// None does nothing and TerminateOwned requests an emergency stop; any other effect is
        /// queued as a line. A failure while queuing faults the policy and also escalates to an
        /// emergency stop. A real effect with no operation throws.
        /// </summary>
        private void Effect(SessionEffect effect) { if (effect == null || effect.Kind == EffectKind.None) { return; } if (operation == null) { throw new InvalidOperationException("missing-own-operation"); } if (effect.Kind == EffectKind.TerminateOwned) { operation.RequestEmergency(); return; } try { operation.Queue(effect.Line); } catch { policy.Fault("control-unavailable"); operation.RequestEmergency(); } }
        /// <summary>
        /// One action toggles between resume, when the policy allows it, and pause.
        /// </summary>
        public void PauseOrResume() { Effect(policy.CanResume ? policy.Resume(UnixMs(), clock.ElapsedMilliseconds) : policy.Pause(UnixMs(), clock.ElapsedMilliseconds)); }
        public void Stop() { Effect(policy.Stop(UnixMs(), clock.ElapsedMilliseconds)); }
        public void Close() { Effect(policy.RequestClose(UnixMs(), clock.ElapsedMilliseconds)); }
        public void SetLanguage(string language) { if (language != "en" && language != "zh") { throw new ArgumentException("unsupported-language"); } selectedLanguage = language; }
        /// <summary>
        /// Sends the selected language only when it differs from the confirmed one and the policy
        /// allows a view. Clearing pendingZoom keeps the next acknowledgement from being credited
        /// to a zoom request.
        /// </summary>
        private void SendLanguagePreference() { if (!policy.CanView || selectedLanguage == confirmedLanguage) { return; } SessionEffect e = policy.View("language-" + selectedLanguage, 0, UnixMs(), clock.ElapsedMilliseconds); if (e.Kind == EffectKind.Send) { pendingLanguage = selectedLanguage; pendingZoom = -1; Effect(e); } }
        /// <summary>
        /// Language actions only change the selection here, and Tick sends them later. A
        /// follow-zoom request remembers the density's index (2.0 gives 2), and other view actions
        /// clear it.
        /// </summary>
        public void View(string action, double density) { if (Expedition.PlayerWire.LauncherWire.IsLanguageAction(action)) { SetLanguage(action == "language-zh" ? "zh" : "en"); return; } SessionEffect e = policy.View(action, density, UnixMs(), clock.ElapsedMilliseconds); if (e.Kind == EffectKind.Send) { pendingZoom = action == "follow-zoom" ? Array.IndexOf(new[] { 0.5, 1.0, 2.0, 4.0, 8.0, 16.0 }, density) : -1; Effect(e); } }
        /// <summary>
        /// Until the hello is accepted, every line is checked as the hello, using the guard's peer
        /// and process state. After that, a VIEWACK2 commits the pending zoom or language only when
        /// there is no effect, nothing is pending and the helper applied it. The pending values are
        /// cleared either way.
        /// </summary>
        private void Message(string line) {
            SessionEffect effect;
            if (!policy.HelloAccepted) { effect = policy.AcceptHello(line, operation.PeerVerified, operation.OriginalAlive); }
            else if (line.StartsWith("STATUS2 ", StringComparison.Ordinal)) { effect = policy.AcceptStatus(line, clock.ElapsedMilliseconds); }
            else if (line.StartsWith("VIEWACK2 ", StringComparison.Ordinal)) { Expedition.PlayerWire.PlayerViewAck ack=Expedition.PlayerWire.LauncherWire.ParseViewAck(line,policy.RunId); effect = policy.AcceptViewAck(line, clock.ElapsedMilliseconds); if (effect.Kind == EffectKind.None && !policy.Pending && ack.Applied && pendingZoom >= 0) { zoomIndex = pendingZoom; } if (effect.Kind == EffectKind.None && !policy.Pending && ack.Applied && pendingLanguage != null) { confirmedLanguage = pendingLanguage; } pendingLanguage=null; pendingZoom = -1; }
            else { effect = policy.Fault("control-unavailable"); }
            // The display countdown is re-based on the policy's remaining time after every line,
            // except when the effect forces termination.
            if (effect.Kind != EffectKind.TerminateOwned) { remainingSnapshot = policy.RemainingMs; remainingAt = clock.ElapsedMilliseconds; }
            Effect(effect);
        }
        public void Tick() {
            if (operation == null) { return; }
            try {
                // At most one incoming line is handled per Tick, and then the policy's own timed
                // effect is applied.
                string line = operation.TakeIncoming(); if (line != null) { Message(line); }
                Effect(policy.Tick(clock.ElapsedMilliseconds));
                // The language preference is pushed only while the worker is still running.
                if (!operation.WorkerDone) { SendLanguagePreference(); }
                if (operation.WorkerDone) {
                    // If the worker is done but OriginalExited is false, the operation is faulted
                    // and kept, and release is retried on a later Tick.
                    if (!operation.OriginalExited()) { if(operation.FailureCode != null){policy.RecordFinalError(operation.FailureCode);} Effect(policy.Fault(operation.FailureCode ?? "control-unavailable")); return; }
                    // A missing result is treated as a failure, with the worker's code or
                    // package-unavailable.
                    OrdinaryResult result = operation.Result ?? new OrdinaryResult(FinalKind.Failed, operation.FailureCode ?? "package-unavailable", profile.SyntheticOnly);
                    bool guardCreated = operation.GuardCreated;
                    policy.RecordFinalError(result.Error);
                    // The operation is dropped only after TryRelease succeeds and the policy
                    // confirms the owner finished, so each Tick repeats this path until then. A
                    // policy refusal throws into the catch below, which reports a UI failure.
                    if (operation.TryRelease()) { if (!policy.ConfirmOwnerFinished(true, guardCreated, true, result.Kind)) { throw new InvalidOperationException("owner-release-policy"); } lastResult = result; lastOriginalExitConfirmed = true; operation = null; pendingZoom = -1; }
                }
            }
            catch { UiFailure(); }
        }
        /// <summary>
        /// Records control-unavailable. With an operation present, it also faults the policy and
        /// requests an emergency stop, swallowing errors because it is called from exception
        /// handlers.
        /// </summary>
        public void UiFailure() { policy.RecordFinalError("control-unavailable"); if (operation != null) { policy.Fault("control-unavailable"); try { operation.RequestEmergency(); } catch { } } }
        /// <summary>
        /// Reads the field through an atomic compare-exchange that leaves it unchanged, so the
        /// emergency request uses one consistent reference even when it is called from the domain
        /// exception handler.
        /// </summary>
        internal void FatalOriginalStop() { OrdinaryOwnedGuard item = System.Threading.Interlocked.CompareExchange(ref operation,null,null); if (item != null) { try { item.RequestEmergency(); } catch { } } }
    }
}
