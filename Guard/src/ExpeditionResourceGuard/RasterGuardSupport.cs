/*
 * Wraps Win32 job objects and process creation for a guard that runs child processes under memory
 * and process-count limits and talks to them over named pipes. NativeJob declares the kernel32
 * calls and structs and turns failed calls into GuardFailure carrying the last Win32 error. It
 * also reads back job limits, accounting and member process ids to confirm the setup. GuardSupport
 * checks an executable before use: no reparse point on any ancestor, a size cap and a SHA-256
 * match. It returns that file's stream still open. It also carries the pipe protocol:
 * newline-terminated printable ASCII lines polled without blocking, and a fixed three-byte
 * acknowledgement.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ExpeditionResourceGuard {
    /// <summary>
    /// Carries a short failure code as the message and, when raised by Require, the Win32 error
    /// read right after the failed call; zero means no error was recorded.
    /// </summary>
    internal sealed class GuardFailure : Exception {
        internal readonly string Code;
        internal readonly int NativeError;
        internal GuardFailure(string code, int nativeError = 0) : base(code) { Code=code; NativeError=nativeError; }
    }

    internal static class NativeJob {
        /// <summary>
        /// Per-process cap of 96 MiB and whole-job cap of 128 MiB; VerifyLimits compares both
        /// exactly.
        /// </summary>
        internal const ulong ProcessLimit = 96UL * 1024UL * 1024UL;
        internal const ulong JobLimit = 128UL * 1024UL * 1024UL;
        /// <summary>
        /// Job limit flags for active-process count, per-process memory, job memory and
        /// kill-on-job-close; VerifyLimits demands the queried flags equal this value bit for bit.
        /// </summary>
        internal const uint Flags = 0x00000008 | 0x00000100 | 0x00000200 | 0x00002000;
        /// <summary>
        /// Process creation flags for starting suspended, creating no console window, and breaking
        /// away from the caller's job.
        /// </summary>
        internal const uint Suspended = 0x00000004;
        internal const uint NoWindow = 0x08000000;
        internal const uint Breakaway = 0x01000000;
        /// <summary>
        /// Win32 WAIT_TIMEOUT and STILL_ACTIVE codes.
        /// </summary>
        internal const uint WaitTimeout = 258;
        internal const uint StillActive = 259;
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        internal static extern IntPtr CreateJobObject(IntPtr security, string name);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool SetInformationJobObject(IntPtr job, int kind, ref ExtendedLimits value, uint bytes);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool SetInformationJobObject(IntPtr job, int kind, ref CompletionAssociation value, uint bytes);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool QueryInformationJobObject(IntPtr job, int kind, out ExtendedLimits value, uint bytes, IntPtr returned);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool QueryInformationJobObject(IntPtr job, int kind, out Accounting value, uint bytes, IntPtr returned);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool QueryInformationJobObject(IntPtr job, int kind, IntPtr value, uint bytes, IntPtr returned);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool QueryInformationJobObject(IntPtr job, int kind, IntPtr value, uint bytes, out uint returned);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool IsProcessInJob(IntPtr process, IntPtr job, out bool member);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        internal static extern bool CreateProcess(string app, StringBuilder command, IntPtr processSecurity, IntPtr threadSecurity, bool inheritHandles, uint flags, IntPtr environment, string workingDirectory, ref StartupInfo startup, out ProcessInfo process);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern uint ResumeThread(IntPtr thread);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool TerminateJobObject(IntPtr job, uint code);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool TerminateProcess(IntPtr process, uint code);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool GetExitCodeProcess(IntPtr process, out uint code);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")]
        internal static extern uint GetCurrentProcessId();
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern uint GetProcessId(IntPtr process);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool DuplicateHandle(IntPtr sourceProcess, IntPtr source, IntPtr targetProcess, out IntPtr target, uint access, bool inherit, uint options);
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        internal static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder image, ref uint size);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern IntPtr CreateIoCompletionPort(IntPtr file, IntPtr port, IntPtr key, uint threads);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool GetQueuedCompletionStatus(IntPtr port, out uint message, out IntPtr key, out IntPtr value, uint waitMs);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool PeekNamedPipe(IntPtr pipe, IntPtr buffer, uint size, IntPtr bytesRead, out uint available, IntPtr left);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);
        /// <summary>
        /// These sequential layouts mirror the Win32 structures field for field. Reordering or
        /// resizing a field shifts every later offset and changes the byte size passed to
        /// QueryInformationJobObject.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct IoCounters { public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; }
        [StructLayout(LayoutKind.Sequential)]
        internal struct BasicLimits {
            public long ProcessTime, JobTime;
            public uint Flags;
            public UIntPtr MinimumWorkingSet, MaximumWorkingSet;
            public uint ActiveProcesses;
            public UIntPtr Affinity;
            public uint PriorityClass, SchedulingClass;
        }
        [StructLayout(LayoutKind.Sequential)]
        internal struct ExtendedLimits {
            public BasicLimits Basic;
            public IoCounters Io;
            public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        }
        [StructLayout(LayoutKind.Sequential)]
        internal struct Accounting {
            public long TotalUserTime, TotalKernelTime, PeriodUserTime, PeriodKernelTime;
            public uint PageFaults, TotalProcesses, ActiveProcesses, TerminatedProcesses;
        }
        [StructLayout(LayoutKind.Sequential)]
        internal struct CompletionAssociation { public IntPtr Key, Port; }
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        internal struct StartupInfo {
            public uint Size;
            public string Reserved, Desktop, Title;
            public uint X, Y, Width, Height, CountX, CountY, Fill, Flags;
            public ushort ShowWindow, ReservedLength;
            public IntPtr ReservedBytes, StdInput, StdOutput, StdError;
        }
        [StructLayout(LayoutKind.Sequential)]
        internal struct ProcessInfo { public IntPtr Process, Thread; public uint ProcessId, ThreadId; }
        /// <summary>
        /// The last error is read immediately after the failing call, which each import allows
        /// through SetLastError; calling anything else first could overwrite it.
        /// </summary>
        internal static void Require(bool ok, string phase) { if (!ok) throw new GuardFailure(phase, Marshal.GetLastWin32Error()); }
        internal static ExtendedLimits Limits(IntPtr job) {
            ExtendedLimits value;
            // Information class 9 is the extended limit information.
            Require(QueryInformationJobObject(job, 9, out value, (uint)Marshal.SizeOf(typeof(ExtendedLimits)), IntPtr.Zero), "query-limits");
            return value;
        }
        internal static void VerifyLimits(ExtendedLimits value) {
            // Basic.ActiveProcesses here is the configured active-process limit, so the job must
            // allow exactly two processes. Any difference in flags or in either memory limit
            // fails.
            if (value.Basic.Flags != Flags || value.Basic.ActiveProcesses != 2 || value.ProcessMemoryLimit.ToUInt64() != ProcessLimit || value.JobMemoryLimit.ToUInt64() != JobLimit)
                throw new GuardFailure("limits-not-confirmed");
        }
        internal static Accounting Counts(IntPtr job) {
            Accounting value;
            // Information class 1 is basic accounting information.
            Require(QueryInformationJobObject(job, 1, out value, (uint)Marshal.SizeOf(typeof(Accounting)), IntPtr.Zero), "query-counts");
            return value;
        }
        /// <summary>
        /// Reads accounting into a zeroed 48-byte buffer and decodes the four counters at offsets
        /// 32, 36, 40 and 44 after the four 8-byte times. It sets them beside the marshalled struct
        /// so the result shows whether the managed layout and the native bytes agree.
        /// </summary>
        internal static object AccountingDiagnostic(IntPtr job) {
            int size = 48;
            IntPtr memory = Marshal.AllocHGlobal(size);
            try {
                for (int index = 0; index < size; index++) Marshal.WriteByte(memory, index, 0);
                uint returned;
                Require(QueryInformationJobObject(job, 1, memory, (uint)size, out returned), "audit-accounting-query");
                // The call must fill exactly 48 bytes, or the offsets read below would not apply.
                if (returned != size) throw new GuardFailure("audit-accounting-size");
                Accounting value = (Accounting)Marshal.PtrToStructure(memory, typeof(Accounting));
                byte[] raw = new byte[size];
                Marshal.Copy(memory, raw, 0, size);
                uint pages = (uint)Marshal.ReadInt32(memory, 32), total = (uint)Marshal.ReadInt32(memory, 36);
                uint active = (uint)Marshal.ReadInt32(memory, 40), terminated = (uint)Marshal.ReadInt32(memory, 44);
                return new Dictionary<string, object> {
                    { "returnedBytes", returned }, { "managedSize", Marshal.SizeOf(typeof(Accounting)) },
                    { "managedTotalOffset", Marshal.OffsetOf(typeof(Accounting), "TotalProcesses").ToInt32() },
                    { "managedActiveOffset", Marshal.OffsetOf(typeof(Accounting), "ActiveProcesses").ToInt32() },
                    { "raw48Hex", BitConverter.ToString(raw).Replace("-", "") },
                    { "rawPages", pages }, { "rawTotal", total }, { "rawActive", active }, { "rawTerminated", terminated },
                    { "managedTotal", value.TotalProcesses }, { "managedActive", value.ActiveProcesses },
                    { "sameBufferDecodeAgrees", pages == value.PageFaults && total == value.TotalProcesses && active == value.ActiveProcesses && terminated == value.TerminatedProcesses }
                };
            } finally { Marshal.FreeHGlobal(memory); }
        }
        internal static object MemberDiagnostic(IntPtr job) {
            // Room for the two 32-bit counts plus four pointer-sized ids: 8 + 4×8 = 40 bytes on
            // 64-bit, 24 on 32-bit.
            int size = 8 + 4 * IntPtr.Size;
            IntPtr memory = Marshal.AllocHGlobal(size);
            try {
                for (int index = 0; index < size; index++) Marshal.WriteByte(memory, index, 0);
                uint returned;
                Require(QueryInformationJobObject(job, 3, memory, (uint)size, out returned), "audit-members-query");
                // Class 3 is the process id list: the first field counts assigned processes, the
                // second counts the ids actually written, and only the second bounds the loop.
                uint listed = (uint)Marshal.ReadInt32(memory, 0), count = (uint)Marshal.ReadInt32(memory, 4);
                if (count > 4) throw new GuardFailure("audit-member-buffer-count");
                long[] identifiers = new long[(int)count];
                for (int index = 0; index < identifiers.Length; index++) identifiers[index] = Marshal.ReadIntPtr(memory, 8 + index * IntPtr.Size).ToInt64();
                return new { returnedBytes=returned, totalInList=listed, activeInList=count, processIdList=identifiers };
            } finally { Marshal.FreeHGlobal(memory); }
        }
        /// <summary>
        /// Lists the job's members and opens each with limited query access. It confirms the
        /// process is still in the job under the same id, reads its image name, then checks
        /// membership again. A name is reported only for a process seen in the job both before and
        /// after the query. Each outcome is recorded per entry rather than thrown, and the 1–150 ms
        /// budget is checked before each process and before the name query.
        /// </summary>
        internal static object CurrentOwnMemberNames(IntPtr job, int budgetMs) {
            if (job == IntPtr.Zero) throw new GuardFailure("diagnostic-job-required");
            if (budgetMs < 1 || budgetMs > 150) throw new GuardFailure("diagnostic-budget-invalid");
            int size = 8 + 4 * IntPtr.Size;
            IntPtr memory = Marshal.AllocHGlobal(size);
            uint returned, count, idCount;
            var names = new List<object>();
            Stopwatch timer = Stopwatch.StartNew();
            try {
                for (int index = 0; index < size; index++) Marshal.WriteByte(memory, index, 0);
                Require(QueryInformationJobObject(job, 3, memory, (uint)size, out returned), "fresh-own-member-list");
                count = (uint)Marshal.ReadInt32(memory, 0);
                idCount = (uint)Marshal.ReadInt32(memory, 4);
                // returned must cover the header plus idCount ids and stay within the buffer; two
                // ids on 64-bit need at least 8 + 2×8 = 24 bytes.
                if (count > 4 || idCount != count || returned < 8 + idCount * IntPtr.Size || returned > size) throw new GuardFailure("fresh-own-member-list-size");
                for (int index = 0; index < (int)idCount; index++) {
                    if (timer.ElapsedMilliseconds >= budgetMs) { names.Add(new { status="diagnostic-budget-ended" }); break; }
                    long value = Marshal.ReadIntPtr(memory, 8 + index * IntPtr.Size).ToInt64();
                    // List entries are pointer-sized, so zero, negative or above-32-bit values are
                    // refused before the cast to a pid.
                    if (value <= 0 || value > uint.MaxValue) throw new GuardFailure("fresh-own-member-pid");
                    uint pid = (uint)value;
                    var entry = new Dictionary<string, object> { { "currentOwnJobPid", pid }, { "requestedAccess", 4096 } };
                    IntPtr process = OpenProcess(4096, false, pid);
                    if (process == IntPtr.Zero) {
                        entry["status"] = "query-open-failed-or-ended";
                        entry["nativeError"] = Marshal.GetLastWin32Error();
                        names.Add(entry);
                        continue;
                    }
                    try {
                        bool member;
                        if (!IsProcessInJob(process, job, out member)) {
                            entry["status"] = "membership-query-failed";
                            entry["nativeError"] = Marshal.GetLastWin32Error();
                        } else if (!member || GetProcessId(process) != pid) {
                            entry["status"] = "no-longer-in-own-job";
                        } else if (timer.ElapsedMilliseconds >= budgetMs) {
                            entry["status"] = "diagnostic-budget-ended";
                        } else {
                            // 32768 characters fits the longest extended-length path; length is
                            // in/out and comes back as the characters written.
                            uint length = 32768;
                            StringBuilder image = new StringBuilder((int)length);
                            if (!QueryFullProcessImageName(process, 0, image, ref length)) {
                                entry["status"] = "image-query-failed-or-ended";
                                entry["nativeError"] = Marshal.GetLastWin32Error();
                            } else if (!IsProcessInJob(process, job, out member) || !member) {
                                entry["status"] = "membership-changed-after-query";
                            } else {
                                entry["status"] = "verified-current-own-job";
                                // Only the file name is kept, not the directory.
                                entry["executableFileName"] = Path.GetFileName(image.ToString());
                            }
                        }
                    } finally { CloseHandle(process); }
                    names.Add(entry);
                }
                return new { totalInList=idCount, boundedQueryMilliseconds=timer.Elapsed.TotalMilliseconds, processes=names };
            } finally { Marshal.FreeHGlobal(memory); }
        }
        /// <summary>
        /// Unlike the diagnostics, this treats more than two assigned processes, or fewer ids
        /// written than processes assigned, as failure and returns the pids as uint.
        /// </summary>
        internal static uint[] Members(IntPtr job) {
            int size = 8 + 4 * IntPtr.Size;
            IntPtr memory = Marshal.AllocHGlobal(size);
            try {
                // The buffer is not zeroed, but the count checks below keep the reads within the
                // ids the call wrote.
                Require(QueryInformationJobObject(job, 3, memory, (uint)size, IntPtr.Zero), "query-own-members");
                uint listed = (uint)Marshal.ReadInt32(memory, 0), count = (uint)Marshal.ReadInt32(memory, 4);
                if (listed > 2 || count != listed) throw new GuardFailure("unexpected-job-members");
                var members = new uint[count];
                for (int index = 0; index < members.Length; index++) {
                    long value = Marshal.ReadIntPtr(memory, 8 + index * IntPtr.Size).ToInt64();
                    if (value <= 0 || value > uint.MaxValue) throw new GuardFailure("invalid-own-member");
                    members[index] = (uint)value;
                }
                return members;
            } finally { Marshal.FreeHGlobal(memory); }
        }
        internal static void RequireMember(IntPtr process, IntPtr job) {
            bool member;
            Require(IsProcessInJob(process, job, out member), "query-membership");
            if (!member) throw new GuardFailure("not-in-required-job");
        }
        /// <summary>
        /// Builds the command line as the quoted exe path followed by the arguments, with the exe's
        /// folder as the working directory. Handles are not inherited, and every process is created
        /// without a window, with extraFlags OR-ed in (for example Suspended | Breakaway). The
        /// caller owns both returned handles.
        /// </summary>
        internal static ProcessInfo Start(string exe, string arguments, uint extraFlags) {
            StartupInfo startup = new StartupInfo { Size=(uint)Marshal.SizeOf(typeof(StartupInfo)) };
            ProcessInfo info;
            Require(CreateProcess(exe, new StringBuilder("\"" + exe + "\" " + arguments), IntPtr.Zero, IntPtr.Zero, false, NoWindow | extraFlags, IntPtr.Zero, Path.GetDirectoryName(exe), ref startup, out info), "create-owned-process");
            return info;
        }
        internal static uint ExitCode(IntPtr process) {
            uint value;
            Require(GetExitCodeProcess(process, out value), "owned-exit-code");
            return value;
        }
        /// <summary>
        /// A zero-millisecond wait is a poll: 0 means signalled (exited), WAIT_TIMEOUT means still
        /// running, and anything else throws.
        /// </summary>
        internal static bool Exited(IntPtr process) {
            uint value = WaitForSingleObject(process, 0);
            if (value != 0 && value != WaitTimeout) throw new GuardFailure("owned-process-wait");
            return value == 0;
        }
        /// <summary>
        /// A null job handle asks about the calling process's own job: it must be in some job, and
        /// that job's limits must match the exact values above.
        /// </summary>
        internal static void FixtureMustBeGuarded() {
            RequireMember(GetCurrentProcess(), IntPtr.Zero);
            VerifyLimits(Limits(IntPtr.Zero));
        }
    }

    internal static class GuardSupport {
        /// <summary>
        /// IsScenario matches these names exactly and case-sensitively.
        /// </summary>
        internal static readonly string[] Scenarios = new string[] {"normal","temporary","background","unknown-map","heartbeat-gap","stale","disconnect","child-fail","ready-fail","bad-ready","no-ready","source-fail","stationary","stationary-transitions","view-cycle","view-background","view-temporary","view-expired","view-invalid","view-unknown-map","live-display00"};
        internal static bool IsScenario(string text) { return Array.IndexOf(Scenarios, text) >= 0; }
        /// <summary>
        /// Walks from the full path up through each parent to the root and refuses a reparse point,
        /// such as a symbolic link or junction, at any existing level; missing levels are skipped.
        /// </summary>
        internal static void NoReparseAncestors(string path) {
            string current = Path.GetFullPath(path);
            while (!String.IsNullOrEmpty(current)) {
                if (File.Exists(current) || Directory.Exists(current)) {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new GuardFailure("reparse-path");
                }
                current = Path.GetDirectoryName(current);
            }
        }
        /// <summary>
        /// The size cap is 2 MiB for the overlay file name and 1 MiB otherwise. The hash is
        /// compared as uppercase hex without dashes, so expectedSha must use that form. The stream
        /// is rewound and returned open with read-only sharing, so others cannot write the file
        /// while the caller holds it; on any failure the stream is disposed.
        /// </summary>
        internal static FileStream Pin(string path, string expectedSha) {
            NoReparseAncestors(path);
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try {
                long limit = String.Equals(Path.GetFileName(path), "RasterOverlay.exe", StringComparison.Ordinal) ? 2L * 1024L * 1024L : 1024L * 1024L;
                if (stream.Length < 1 || stream.Length > limit) throw new GuardFailure("executable-size");
                using (SHA256 sha = SHA256.Create()) {
                    string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    if (actual != expectedSha) throw new GuardFailure("executable-hash");
                }
                stream.Position = 0;
                return stream;
            } catch { stream.Dispose(); throw; }
        }
        /// <summary>
        /// Builds lines from pipe bytes across calls: partial holds an unfinished line between
        /// polls. Closed turns true on a broken, closing or disconnected pipe, or on a zero-byte
        /// read.
        /// </summary>
        internal sealed class BoundedLines {
            readonly byte[] buffer = new byte[256];
            readonly StringBuilder partial = new StringBuilder(256);
            internal bool Closed;
            internal void Poll(PipeStream pipe, Action<string> receive) {
                uint available; int error;
                // Peeking with no buffer only reports how many bytes are waiting, so the reads
                // below ask for no more than is already there.
                if (!NativeJob.PeekNamedPipe(pipe.SafePipeHandle.DangerousGetHandle(), IntPtr.Zero, 0, IntPtr.Zero, out available, IntPtr.Zero)) {
                    error = Marshal.GetLastWin32Error();
                    // 109, 232 and 233 are broken pipe, pipe being closed, and no process on the
                    // other end.
                    if (error == 109 || error == 232 || error == 233) { Closed = true; return; }
                    throw new GuardFailure("pipe-peek", error);
                }
                if (available > 4096) throw new GuardFailure("pipe-backlog");
                // At most 1024 bytes are taken per poll, in chunks of up to 256. With 1500
                // waiting, four reads of 256 use the budget and 476 bytes wait for the next poll;
                // more than 4096 waiting is a backlog failure.
                int budget = 1024;
                while (available > 0 && budget > 0) {
                    int wanted = Math.Min(Math.Min((int)available, buffer.Length), budget);
                    int count = pipe.Read(buffer, 0, wanted);
                    if (count <= 0) { Closed = true; return; }
                    for (int index = 0; index < count; index++) {
                        byte value = buffer[index];
                        // A newline delivers the line without it. Any other byte must be printable
                        // ASCII, and a line may hold at most 255 characters, so a 256th character
                        // throws.
                        if (value == 10) { string line = partial.ToString(); partial.Length = 0; receive(line); }
                        else if (value < 32 || value > 126 || partial.Length >= 255) throw new GuardFailure("invalid-control-message");
                        else partial.Append((char)value);
                    }
                    available -= (uint)count; budget -= count;
                }
            }
        }
        /// <summary>
        /// Adds the newline and caps the whole message at 256 bytes, in line with the reader's
        /// 255-character line limit.
        /// </summary>
        internal static void Send(PipeStream pipe, string text, int timeoutMs) {
            byte[] bytes = Encoding.ASCII.GetBytes(text + "\n");
            if (bytes.Length > 256) throw new GuardFailure("message-too-large");
            IAsyncResult result = pipe.BeginWrite(bytes, 0, bytes.Length, null, null);
            // The wait handle is left undisposed: under Mono, disposing it makes a later write's wait fail now and then.
            // On timeout the write is left pending and an exception is thrown; EndWrite is called
            // only after the wait succeeds.
            if (!result.AsyncWaitHandle.WaitOne(timeoutMs)) throw new GuardFailure("pipe-write-timeout");
            pipe.EndWrite(result);
        }
        /// <summary>
        /// Reads exactly three ASCII bytes, looping over short reads. Each wait gets the time left,
        /// at least 1 ms, and the total is checked again after every read, so a slow trickle still
        /// times out.
        /// </summary>
        internal static string ReadAck(PipeStream pipe, int timeoutMs) {
            byte[] buffer = new byte[3]; int offset = 0; Stopwatch timer = Stopwatch.StartNew();
            while (offset < 3) {
                IAsyncResult result = pipe.BeginRead(buffer, offset, 3 - offset, null, null);
                using (WaitHandle handle = result.AsyncWaitHandle) {
                    if (!handle.WaitOne(Math.Max(1, timeoutMs - (int)timer.ElapsedMilliseconds))) throw new GuardFailure("ack-timeout");
                    int count = pipe.EndRead(result); if (count <= 0) throw new GuardFailure("ack-eof"); offset += count;
                }
                if (timer.ElapsedMilliseconds > timeoutMs) throw new GuardFailure("ack-timeout");
            }
            return Encoding.ASCII.GetString(buffer);
        }
    }
}
