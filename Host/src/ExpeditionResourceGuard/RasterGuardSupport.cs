/*
 * Holds the guard's building blocks. GuardSupport opens an executable and keeps it open while it
 * checks the file's size and SHA-256 hash. It also frames short ASCII lines for pipes and reads
 * fixed three-byte acknowledgements, and BoundedLines drains incoming pipe data into checked lines
 * without blocking. NativeJob wraps the kernel32 calls that create processes and job objects, read
 * back and confirm a job's limits, list its member process ids and check membership. Every failure
 * surfaces as a GuardFailure with a short code and, for native calls, the last Win32 error, so
 * callers stop at the first unexpected result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ExpeditionResourceGuard
{
    /// <summary>
    /// Code repeats the exception message so callers can switch on it; NativeError stays 0 unless a
    /// native failure supplied it, usually through Require.
    /// </summary>
    internal sealed class GuardFailure : Exception
    {
        internal readonly string Code;
        internal readonly int NativeError;
        internal GuardFailure(string code, int nativeError = 0) : base(code) { Code = code; NativeError = nativeError; }
    }

    internal static class GuardSupport
    {
        /// <summary>
        /// Fixed set of accepted scenario names; IsScenario is an exact, case-sensitive match
        /// against it, so "Normal" or " normal" is rejected.
        /// </summary>
        internal static readonly string[] Scenarios = { "normal", "temporary", "background", "unknown-map", "heartbeat-gap", "stale", "disconnect", "child-fail", "ready-fail", "bad-ready", "no-ready", "source-fail", "stationary", "stationary-transitions", "view-cycle", "view-background", "view-temporary", "view-expired", "view-invalid", "view-unknown-map", "live-display00" };
        internal static bool IsScenario(string text) { return Array.IndexOf(Scenarios, text) >= 0; }
        internal static void NoReparseAncestors(string path)
        {
            // Walks from the full path up through each parent until GetDirectoryName returns null
            // at the root, failing if any existing component is a reparse point; components that
            // do not exist are skipped, not rejected.
            for (string current = Path.GetFullPath(path); !String.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new GuardFailure("reparse-path");
        }
        /// <summary>
        /// Returns a read stream at position 0 that the caller owns and must dispose;
        /// FileShare.Read lets others read but blocks writers while it stays open, so the checked
        /// bytes cannot be replaced before use. On any failure the stream is disposed before
        /// rethrowing.
        /// </summary>
        internal static FileStream Pin(string path, string expectedSha)
        {
            NoReparseAncestors(path);
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                // RasterOverlay.exe may be up to 2097152 bytes (2 MiB), any other name at most 1
                // MiB, so a 1.5 MiB file passes only under that exact case-sensitive name; an
                // empty file always fails.
                long limit = String.Equals(Path.GetFileName(path), "RasterOverlay.exe", StringComparison.Ordinal) ? 2097152 : 1024 * 1024;
                if (stream.Length < 1 || stream.Length > limit) throw new GuardFailure("executable-size");
                using (SHA256 hash = SHA256.Create())
                {
                    // BitConverter gives uppercase hex with dashes; removing them leaves 64
                    // uppercase characters, and because the comparison is ordinal, expectedSha
                    // must be in exactly that form.
                    string actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
                    if (actual != expectedSha) throw new GuardFailure("executable-hash");
                }
                // Hashing read to the end; rewinding lets the caller read the same verified bytes.
                stream.Position = 0;
                return stream;
            }
            catch { stream.Dispose(); throw; }
        }
        internal static void Send(PipeStream pipe, string text, int timeoutMs = 100)
        {
            // The 256-byte cap includes the appended newline, so text may be at most 255
            // characters; ASCII encoding turns non-ASCII characters into question marks rather
            // than failing.
            byte[] bytes = Encoding.ASCII.GetBytes(text + "\n");
            if (bytes.Length > 256) throw new GuardFailure("message-too-large");
            // An asynchronous write lets the wait be bounded by timeoutMs; EndWrite then surfaces
            // any pipe error from the completed write. The wait handle is not disposed: under
            // Mono that makes a write's wait fail now and then with ObjectDisposedException.
            IAsyncResult write = pipe.BeginWrite(bytes, 0, bytes.Length, null, null);
            if (!write.AsyncWaitHandle.WaitOne(timeoutMs)) throw new GuardFailure("pipe-write-timeout");
            pipe.EndWrite(write);
        }
        /// <summary>
        /// Reads exactly three ASCII bytes, gathering partial reads until full; all reads share one
        /// timeoutMs budget tracked by the stopwatch rather than each getting a fresh timeout.
        /// </summary>
        internal static string ReadAck(PipeStream pipe, int timeoutMs)
        {
            byte[] bytes = new byte[3];
            int count = 0;
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            while (count < 3)
            {
                IAsyncResult read = pipe.BeginRead(bytes, count, 3 - count, null, null);
                using (WaitHandle handle = read.AsyncWaitHandle)
                    if (!handle.WaitOne(Math.Max(1, timeoutMs - (int)watch.ElapsedMilliseconds))) throw new GuardFailure("ack-timeout");
                int now = pipe.EndRead(read);
                // Zero bytes means the peer closed before the acknowledgement was complete.
                if (now <= 0) throw new GuardFailure("ack-eof");
                count += now;
                if (watch.ElapsedMilliseconds > timeoutMs) throw new GuardFailure("ack-timeout");
            }
            return Encoding.ASCII.GetString(bytes);
        }
        /// <summary>
        /// Keeps an unfinished line in partial across polls, so one instance serves a single pipe;
        /// Closed becomes true once the peer has gone and is never reset.
        /// </summary>
        internal sealed class BoundedLines
        {
            internal bool Closed;
            private readonly byte[] buffer = new byte[256];
            private readonly StringBuilder partial = new StringBuilder(256);
            internal void Poll(PipeStream pipe, Action<string> receive)
            {
                uint available;
                // Peeking first gives the number of waiting bytes, so the following Read never
                // blocks on an empty pipe.
                if (!NativeJob.PeekNamedPipe(pipe.SafePipeHandle.DangerousGetHandle(), IntPtr.Zero, 0, IntPtr.Zero, out available, IntPtr.Zero))
                {
                    int error = Marshal.GetLastWin32Error();
                    // These three error codes mark the pipe closed and return quietly; any other
                    // error is thrown with its code.
                    if (error == 109 || error == 232 || error == 233) { Closed = true; return; }
                    throw new GuardFailure("pipe-peek", error);
                }
                // More than 4096 waiting bytes means the peer is sending faster than lines are
                // consumed, which is treated as a failure.
                if (available > 4096) throw new GuardFailure("pipe-backlog");
                // At most 1024 bytes are taken per call, in chunks of up to 256: with 600
                // available the reads are 256, 256 and 88; with 3000 available only 1024 are read
                // and the rest waits for the next poll.
                int budget = 1024;
                while (available > 0 && budget > 0)
                {
                    int read = pipe.Read(buffer, 0, Math.Min(Math.Min((int)available, buffer.Length), budget));
                    if (read <= 0) { Closed = true; return; }
                    for (int index = 0; index < read; index += 1)
                    {
                        byte value = buffer[index];
                        // A newline ends the line, which is delivered without it; empty lines
                        // arrive as empty strings, and receive runs before later bytes of the same
                        // chunk are handled.
                        if (value == 10)
                        {
                            string line = partial.ToString();
                            partial.Length = 0;
                            receive(line);
                        }
                        else
                        {
                            // Only printable ASCII 32 to 126 is allowed, so a carriage return
                            // fails the message; a line may hold at most 255 characters before its
                            // newline.
                            if (value < 32 || value > 126 || partial.Length >= 255) throw new GuardFailure("invalid-control-message");
                            partial.Append((char)value);
                        }
                    }
                    available -= (uint)read;
                    budget -= read;
                }
            }
        }
    }

    /// <summary>
    /// Struct field order and types must match the native layouts, because their sizes are passed
    /// to the native calls through Marshal.SizeOf.
    /// </summary>
    internal static class NativeJob
    {
        /// <summary>
        /// 96 MiB per process and 128 MiB for the whole job; VerifyLimits demands these exact
        /// values back from the job.
        /// </summary>
        internal const ulong ProcessLimit = 96UL * 1024 * 1024, JobLimit = 128UL * 1024 * 1024;
        /// <summary>
        /// Exact limit flags VerifyLimits expects the job to report; any other combination fails.
        /// </summary>
        internal const uint Flags = 0x2308;
        /// <summary>
        /// Creation flags for Start; NoWindow is always applied and callers add others through
        /// extraFlags.
        /// </summary>
        internal const uint Suspended = 0x4, NoWindow = 0x8000000, Breakaway = 0x1000000;
        /// <summary>
        /// WaitTimeout is what a zero-timeout WaitForSingleObject returns while the process is
        /// still running; Exited relies on it.
        /// </summary>
        internal const uint WaitTimeout = 258, StillActive = 259;
        [StructLayout(LayoutKind.Sequential)] internal struct IoCounters { public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; }
        [StructLayout(LayoutKind.Sequential)] internal struct BasicLimits { public long ProcessTime, JobTime; public uint Flags; public UIntPtr MinimumWorkingSet, MaximumWorkingSet; public uint ActiveProcesses; public UIntPtr Affinity; public uint PriorityClass, SchedulingClass; }
        [StructLayout(LayoutKind.Sequential)] internal struct ExtendedLimits { public BasicLimits Basic; public IoCounters Io; public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed; }
        [StructLayout(LayoutKind.Sequential)] internal struct CompletionAssociation { public IntPtr Key, Port; }
        [StructLayout(LayoutKind.Sequential)] internal struct Accounting { public long TotalUserTime, TotalKernelTime, PeriodUserTime, PeriodKernelTime; public uint PageFaults, TotalProcesses, ActiveProcesses, TerminatedProcesses; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] internal struct StartupInfo { public uint Size; public string Reserved, Desktop, Title; public uint X, Y, Width, Height, CountX, CountY, Fill, Flags; public ushort ShowWindow, ReservedLength; public IntPtr ReservedBytes, StdInput, StdOutput, StdError; }
        [StructLayout(LayoutKind.Sequential)] internal struct ProcessInfo { public IntPtr Process, Thread; public uint ProcessId, ThreadId; }
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] internal static extern IntPtr CreateJobObject(IntPtr security, string name);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool SetInformationJobObject(IntPtr job, int kind, ref ExtendedLimits value, uint bytes);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool SetInformationJobObject(IntPtr job, int kind, ref CompletionAssociation value, uint bytes);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool QueryInformationJobObject(IntPtr job, int kind, out ExtendedLimits value, uint bytes, IntPtr returned);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool QueryInformationJobObject(IntPtr job, int kind, out Accounting value, uint bytes, IntPtr returned);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool QueryInformationJobObject(IntPtr job, int kind, IntPtr value, uint bytes, IntPtr returned);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool QueryInformationJobObject(IntPtr job, int kind, IntPtr value, uint bytes, out uint returned);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool IsProcessInJob(IntPtr process, IntPtr job, out bool member);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] internal static extern bool CreateProcess(string app, StringBuilder command, IntPtr processSecurity, IntPtr threadSecurity, bool inheritHandles, uint flags, IntPtr environment, string workingDirectory, ref StartupInfo startup, out ProcessInfo process);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern uint ResumeThread(IntPtr thread);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool TerminateJobObject(IntPtr job, uint code);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool TerminateProcess(IntPtr process, uint code);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool GetExitCodeProcess(IntPtr process, out uint code);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll")] internal static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] internal static extern uint GetCurrentProcessId();
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern uint GetProcessId(IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool DuplicateHandle(IntPtr sourceProcess, IntPtr source, IntPtr targetProcess, out IntPtr target, uint access, bool inherit, uint options);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] internal static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder image, ref uint size);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern IntPtr CreateIoCompletionPort(IntPtr file, IntPtr port, IntPtr key, uint threads);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool GetQueuedCompletionStatus(IntPtr port, out uint message, out IntPtr key, out IntPtr value, uint waitMs);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool PeekNamedPipe(IntPtr pipe, IntPtr buffer, uint size, IntPtr bytesRead, out uint available, IntPtr left);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);
        /// <summary>
        /// Reads the last Win32 error right after the failed call, which works because the imports
        /// set SetLastError; pass the native result straight in, with no other native call in
        /// between.
        /// </summary>
        internal static void Require(bool ok, string phase) { if (!ok) throw new GuardFailure(phase, Marshal.GetLastWin32Error()); }
        /// <summary>
        /// Reads the extended limits (class 9) back from the job so they are confirmed rather than
        /// assumed.
        /// </summary>
        internal static ExtendedLimits Limits(IntPtr job) { ExtendedLimits value; Require(QueryInformationJobObject(job, 9, out value, (uint)Marshal.SizeOf(typeof(ExtendedLimits)), IntPtr.Zero), "query-limits"); return value; }
        /// <summary>
        /// Demands the exact flags, an active-process value of exactly 2 and both memory caps; a
        /// single mismatch fails.
        /// </summary>
        internal static void VerifyLimits(ExtendedLimits value) { if (value.Basic.Flags != Flags || value.Basic.ActiveProcesses != 2 || value.ProcessMemoryLimit.ToUInt64() != ProcessLimit || value.JobMemoryLimit.ToUInt64() != JobLimit) throw new GuardFailure("limits-not-confirmed"); }
        internal static Accounting Counts(IntPtr job) { Accounting value; Require(QueryInformationJobObject(job, 1, out value, (uint)Marshal.SizeOf(typeof(Accounting)), IntPtr.Zero), "query-counts"); return value; }
        /// <summary>
        /// Cross-checks the Accounting layout. The 48-byte buffer holds four 8-byte times and four
        /// 4-byte counters; it is zeroed, filled by the query, then decoded both by the marshaler
        /// and by direct reads at offsets 32, 36, 40 and 44. sameBufferDecodeAgrees is true only
        /// when both readings match.
        /// </summary>
        internal static object AccountingDiagnostic(IntPtr job)
        {
            IntPtr buffer = Marshal.AllocHGlobal(48); int index; uint bytes; Accounting value;
            try
            {
                for (index = 0; index < 48; index += 1) Marshal.WriteByte(buffer, index, 0);
                Require(QueryInformationJobObject(job, 1, buffer, 48, out bytes), "audit-accounting-query");
                // Any returned size other than 48 means native and managed layouts disagree, so
                // decoding stops.
                if (bytes != 48) throw new GuardFailure("audit-accounting-size");
                value = (Accounting)Marshal.PtrToStructure(buffer, typeof(Accounting)); byte[] raw = new byte[48]; Marshal.Copy(buffer, raw, 0, 48);
                uint rawFaults = (uint)Marshal.ReadInt32(buffer, 32), rawTotal = (uint)Marshal.ReadInt32(buffer, 36), rawActive = (uint)Marshal.ReadInt32(buffer, 40), rawTerminated = (uint)Marshal.ReadInt32(buffer, 44);
                return new System.Collections.Generic.Dictionary<string, object>
                { {"returnedBytes", bytes}, {"managedSize", Marshal.SizeOf(typeof(Accounting))},
                  {"managedTotalOffset", Marshal.OffsetOf(typeof(Accounting), "TotalProcesses").ToInt32()}, {"managedActiveOffset", Marshal.OffsetOf(typeof(Accounting), "ActiveProcesses").ToInt32()},
                  {"raw48Hex", BitConverter.ToString(raw).Replace("-", "")}, {"rawPages", rawFaults}, {"rawTotal", rawTotal}, {"rawActive", rawActive}, {"rawTerminated", rawTerminated},
                  {"managedTotal", value.TotalProcesses}, {"managedActive", value.ActiveProcesses},
                  {"sameBufferDecodeAgrees", rawFaults == value.PageFaults && rawTotal == value.TotalProcesses && rawActive == value.ActiveProcesses && rawTerminated == value.TerminatedProcesses} };
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// Reports the raw member list: the first 4-byte value is reported as assigned, the second
        /// as listed, followed by pointer-sized process ids.
        /// </summary>
        internal static object MemberDiagnostic(IntPtr job)
        {
            // Two 4-byte counts plus room for four pointer-sized ids: 40 bytes in a 64-bit
            // process, 24 in a 32-bit one.
            int capacity = 8 + 4 * IntPtr.Size; IntPtr buffer = Marshal.AllocHGlobal(capacity); int index;
            try
            {
                for (index = 0; index < capacity; index += 1) Marshal.WriteByte(buffer, index, 0);
                uint returned; Require(QueryInformationJobObject(job, 3, buffer, (uint)capacity, out returned), "audit-members-query");
                uint listed = (uint)Marshal.ReadInt32(buffer, 0), count = (uint)Marshal.ReadInt32(buffer, 4);
                // The count comes from the buffer and is checked against four before it sizes the
                // array or drives reads.
                if (count > 4) throw new GuardFailure("audit-member-buffer-count");
                long[] pids = new long[count]; for (int i=0;i<pids.Length;i+=1) pids[i]=Marshal.ReadIntPtr(buffer,8+i*IntPtr.Size).ToInt64();
                return new { returnedBytes = returned, assigned = listed, listed = count, ownJobProcessIds = pids };
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// Lists the job's members and, within budgetMs (1 to 150), opens each with limited query
        /// access to record only its executable file name; each entry carries a status instead of
        /// throwing, so one process ending mid-scan does not fail the report.
        /// </summary>
        internal static object CurrentOwnMemberNames(IntPtr job, int budgetMs)
        {
            if (job == IntPtr.Zero) throw new GuardFailure("diagnostic-job-required");
            if (budgetMs < 1 || budgetMs > 150) throw new GuardFailure("diagnostic-budget-invalid");
            int capacity = 8 + 4 * IntPtr.Size; IntPtr buffer = Marshal.AllocHGlobal(capacity);
            List<object> roots = new List<object>(); System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                for (int index = 0; index < capacity; index += 1) Marshal.WriteByte(buffer, index, 0);
                uint returned; Require(QueryInformationJobObject(job, 3, buffer, (uint)capacity, out returned), "fresh-own-member-list");
                uint listed = (uint)Marshal.ReadInt32(buffer, 0), count = (uint)Marshal.ReadInt32(buffer, 4);
                // Counts must agree, at most four ids, and returned must cover 8 plus count times
                // pointer size without exceeding the buffer; two ids on 64-bit need at least 24
                // bytes.
                if (count > 4 || count != listed || (ulong)returned < 8U + (ulong)count * (ulong)IntPtr.Size || returned > capacity) throw new GuardFailure("fresh-own-member-list-size");
                for (int index = 0; index < (int)count; index += 1)
                {
                    if (watch.ElapsedMilliseconds >= budgetMs) { roots.Add(new {status="diagnostic-budget-ended"}); break; }
                    long value = Marshal.ReadIntPtr(buffer, 8 + index * IntPtr.Size).ToInt64();
                    // Ids must be positive and fit in 32 bits before narrowing to uint.
                    if (value <= 0 || value > uint.MaxValue) throw new GuardFailure("fresh-own-member-pid");
                    uint pid=(uint)value;
                    var item = new System.Collections.Generic.Dictionary<string, object>
                    { {"currentOwnJobPid", pid}, {"requestedAccess", 0x1000} };
                    const uint queryLimitedInformation = 0x1000;
                    // A failed open is recorded with its native error and the scan moves on.
                    IntPtr query = OpenProcess(queryLimitedInformation, false, pid);
                    if (query == IntPtr.Zero)
                    {
                        item["status"] = "query-open-failed-or-ended";
                        item["nativeError"] = Marshal.GetLastWin32Error();
                        roots.Add(item);
                        continue;
                    }
                    try
                    {
                        bool stillMember;
                        if (!IsProcessInJob(query, job, out stillMember))
                        {
                            item["status"] = "membership-query-failed";
                            item["nativeError"] = Marshal.GetLastWin32Error();
                        }
                        else if (!stillMember || GetProcessId(query) != pid)
                        {
                            // The handle's process is no longer a member or its id differs from
                            // the listed one, so no name is read for it.
                            item["status"] = "no-longer-in-own-job";
                        }
                        else if (watch.ElapsedMilliseconds >= budgetMs)
                        {
                            item["status"] = "diagnostic-budget-ended";
                        }
                        else
                        {
                            uint imageLength = 32768;
                            StringBuilder image = new StringBuilder((int)imageLength);
                            if (!QueryFullProcessImageName(query, 0, image, ref imageLength))
                            {
                                item["status"] = "image-query-failed-or-ended";
                                item["nativeError"] = Marshal.GetLastWin32Error();
                            }
                            else
                            {
                                // Membership is checked again after the name query, so a name is
                                // reported only if the process was in the job both before and
                                // after reading it.
                                bool afterQuery;
                                if (!IsProcessInJob(query, job, out afterQuery) || !afterQuery)
                                    item["status"] = "membership-changed-after-query";
                                else
                                {
                                    item["status"] = "verified-current-own-job";
                                    // Only the file name is kept, not the full path.
                                    item["executableFileName"] = Path.GetFileName(image.ToString());
                                }
                            }
                        }
                    }
                    finally { CloseHandle(query); }
                    roots.Add(item);
                }
                return new { listed=count, elapsedMs=watch.Elapsed.TotalMilliseconds, entries=roots };
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// Returns the member ids, allowing at most two; both counts must match and every id must
        /// be a positive 32-bit value, otherwise the call fails.
        /// </summary>
        internal static uint[] Members(IntPtr job)
        {
            int capacity = 8 + 4 * IntPtr.Size; IntPtr buffer = Marshal.AllocHGlobal(capacity);
            try
            {
                Require(QueryInformationJobObject(job, 3, buffer, (uint)capacity, IntPtr.Zero), "query-own-members");
                uint listed = (uint)Marshal.ReadInt32(buffer, 0), count = (uint)Marshal.ReadInt32(buffer, 4);
                if (count > 2 || count != listed) throw new GuardFailure("unexpected-job-members");
                uint[] result = new uint[count];
                for (int index = 0; index < result.Length; index += 1) { long pid = Marshal.ReadIntPtr(buffer, 8 + index * IntPtr.Size).ToInt64(); if (pid <= 0 || pid > uint.MaxValue) throw new GuardFailure("invalid-own-member"); result[index]=(uint)pid; }
                return result;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// Fails with the Win32 error if the query itself fails, and with not-in-required-job if it
        /// succeeds but the process is outside the job.
        /// </summary>
        internal static void RequireMember(IntPtr process, IntPtr job) { bool member; Require(IsProcessInJob(process, job, out member), "query-membership"); if (!member) throw new GuardFailure("not-in-required-job"); }
        /// <summary>
        /// Creates the process without a window and without inherited handles, quoting exe as the
        /// first command-line token and using its folder as working directory; the caller owns both
        /// returned handles and must resume the thread if Suspended was passed.
        /// </summary>
        internal static ProcessInfo Start(string exe, string arguments, uint extraFlags)
        {
            StartupInfo startup = new StartupInfo { Size = (uint)Marshal.SizeOf(typeof(StartupInfo)) }; ProcessInfo info;
            // CreateProcess may modify the command-line buffer, which is why a StringBuilder is
            // passed.
            Require(CreateProcess(exe, new StringBuilder("\"" + exe + "\" " + arguments), IntPtr.Zero, IntPtr.Zero, false, NoWindow | extraFlags, IntPtr.Zero, Path.GetDirectoryName(exe), ref startup, out info), "create-owned-process");
            return info;
        }
        /// <summary>
        /// A still-running process reports StillActive here, so check Exited first.
        /// </summary>
        internal static uint ExitCode(IntPtr process) { uint code; Require(GetExitCodeProcess(process, out code), "owned-exit-code"); return code; }
        /// <summary>
        /// A zero-millisecond wait polls: 0 means the process has exited, WaitTimeout means still
        /// running, and any other result throws.
        /// </summary>
        internal static bool Exited(IntPtr process) { uint wait = WaitForSingleObject(process, 0); if (wait != WaitTimeout && wait != 0) throw new GuardFailure("owned-process-wait"); return wait == 0; }
        /// <summary>
        /// A null job asks whether the current process is in any job and reads the limits of the
        /// job holding it, so this fails unless the current process already runs under exactly the
        /// expected limits.
        /// </summary>
        internal static void FixtureMustBeGuarded() { RequireMember(GetCurrentProcess(), IntPtr.Zero); VerifyLimits(Limits(IntPtr.Zero)); }
    }
}
