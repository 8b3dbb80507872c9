/*
 * Tests of the guard's NativeJob and GuardSupport.BoundedLines on the kernel32 stand-in of stubs/:
 * a job with the guard's limits, a process started suspended and joined before it runs, a member
 * that passes the host's FixtureMustBeGuarded and whose own starts join the job up to its limit
 * (a small program built here from NativeJob's source plays that member), a handle made in that
 * member used here, a member over the process memory limit, and kill-on-job-close; the job's
 * completion messages are checked along the way.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ExpeditionResourceGuard;
using Microsoft.CSharp;
using Xunit;

public class NativeJobTests : IDisposable
{
    private readonly IntPtr job = NativeJob.CreateJobObject(IntPtr.Zero, null);
    private readonly IntPtr port = NativeJob.CreateIoCompletionPort(new IntPtr(-1), IntPtr.Zero, IntPtr.Zero, 1);

    public NativeJobTests()
    {
        Limit(job, NativeJob.ProcessLimit);
        NativeJob.CompletionAssociation association = new NativeJob.CompletionAssociation { Key = new IntPtr(77), Port = port };
        NativeJob.Require(NativeJob.SetInformationJobObject(job, 7, ref association, (uint)Marshal.SizeOf(association)), "set-port");
    }

    /// <summary>
    /// Closing the job ends whatever a test left in it (the limits ask for kill on job close).
    /// </summary>
    public void Dispose() { NativeJob.CloseHandle(job); NativeJob.CloseHandle(port); }

    private static void Limit(IntPtr target, ulong processLimit)
    {
        NativeJob.ExtendedLimits limits = new NativeJob.ExtendedLimits();
        limits.Basic.Flags = NativeJob.Flags;
        limits.Basic.ActiveProcesses = 2;
        limits.ProcessMemoryLimit = new UIntPtr(processLimit);
        limits.JobMemoryLimit = new UIntPtr(NativeJob.JobLimit);
        NativeJob.Require(NativeJob.SetInformationJobObject(target, 9, ref limits, (uint)Marshal.SizeOf(limits)), "set-limits");
    }

    private NativeJob.ProcessInfo Joined(string exe, string arguments)
    {
        NativeJob.ProcessInfo process = NativeJob.Start(exe, arguments, NativeJob.Suspended);
        NativeJob.Require(NativeJob.AssignProcessToJobObject(job, process.Process), "assign");
        Assert.Equal(1u, NativeJob.ResumeThread(process.Thread));
        return process;
    }

    /// <summary>
    /// The job's messages as "number:pid" until none comes for 300 ms.
    /// </summary>
    private List<string> Messages()
    {
        List<string> seen = new List<string>();
        uint message; IntPtr key, value;
        while (NativeJob.GetQueuedCompletionStatus(port, out message, out key, out value, 300)) { Assert.Equal(77, key.ToInt64()); seen.Add(message + ":" + value); }
        Assert.Equal(258, Marshal.GetLastWin32Error());
        return seen;
    }

    private static uint[] Counted(NativeJob.Accounting counts) { return new[] { counts.TotalProcesses, counts.ActiveProcesses, counts.TerminatedProcesses }; }

    [Fact]
    public void LimitsAreConfirmedExactlyAndOnlyWithinTheJob()
    {
        NativeJob.VerifyLimits(NativeJob.Limits(job));
        IntPtr tighter = NativeJob.CreateJobObject(IntPtr.Zero, null);
        try
        {
            Limit(tighter, NativeJob.ProcessLimit / 2);
            Assert.Equal("limits-not-confirmed", Assert.Throws<GuardFailure>(() => NativeJob.VerifyLimits(NativeJob.Limits(tighter))).Code);
        }
        finally { NativeJob.CloseHandle(tighter); }
        // The test runs in no job, so the host's own check refuses it.
        Assert.Equal("not-in-required-job", Assert.Throws<GuardFailure>(() => NativeJob.FixtureMustBeGuarded()).Code);
    }

    [Fact]
    public void SuspendedProcessJoinsBeforeItRuns()
    {
        NativeJob.ProcessInfo process = NativeJob.Start("/bin/sh", "-c \"exit 7\"", NativeJob.Suspended);
        Thread.Sleep(100);
        Assert.False(NativeJob.Exited(process.Process));
        Assert.Equal(NativeJob.StillActive, NativeJob.ExitCode(process.Process));
        NativeJob.Require(NativeJob.AssignProcessToJobObject(job, process.Process), "assign");
        NativeJob.RequireMember(process.Process, job);
        Assert.Equal(new[] { process.ProcessId }, NativeJob.Members(job));
        Assert.Equal(1u, NativeJob.ResumeThread(process.Thread));
        Assert.Equal(0u, NativeJob.WaitForSingleObject(process.Process, 5000));
        Assert.Equal(7u, NativeJob.ExitCode(process.Process));
        Assert.Equal(new uint[] { 1, 0, 0 }, Counted(NativeJob.Counts(job)));
        Assert.Empty(NativeJob.Members(job));
        Assert.Equal(new[] { "6:" + process.ProcessId, "7:" + process.ProcessId, "4:0" }, Messages());
    }

    /// <summary>
    /// The member checks its job as the host does, starts one process and then a second, which
    /// would pass the active-process limit, and hands the first one's handle over in a file.
    /// </summary>
    private const string MemberSource = @"
static class Member
{
    static void Main(string[] args)
    {
        ExpeditionResourceGuard.NativeJob.FixtureMustBeGuarded();
        ExpeditionResourceGuard.NativeJob.ProcessInfo child = ExpeditionResourceGuard.NativeJob.Start(""/bin/sleep"", ""30"", 0);
        int refused = 0;
        try { ExpeditionResourceGuard.NativeJob.Start(""/bin/sleep"", ""30"", 0); }
        catch (ExpeditionResourceGuard.GuardFailure failure) { refused = failure.NativeError; }
        System.IO.File.WriteAllText(args[0] + "".part"", child.Process.ToInt64() + "" "" + refused);
        System.IO.File.Move(args[0] + "".part"", args[0]);
        System.Threading.Thread.Sleep(30000);
    }
}";

    private static readonly Lazy<string> member = new Lazy<string>(() =>
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory, exe = Path.Combine(folder, "JobMember.exe");
        File.Copy(Path.Combine(TestSupport.Root, "stubs", "App.config"), exe + ".config", true);
        CompilerParameters options = new CompilerParameters(new[] { "System.dll", "System.Core.dll" }, exe) { GenerateExecutable = true };
        string support = File.ReadAllText(Path.Combine(TestSupport.Root, "003_Expedition", "src", "ExpeditionResourceGuard", "RasterGuardSupport.cs"));
        CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(options, support, MemberSource);
        Assert.False(built.Errors.HasErrors, built.Errors.Count > 0 ? built.Errors[0].ToString() : "");
        return exe;
    });

    [Fact]
    public void GuardedMemberStartsMembersUpToTheLimitAndItsHandlesWorkHere()
    {
        string told = Path.Combine(Path.GetTempPath(), "eid-member-" + Guid.NewGuid().ToString("N"));
        NativeJob.ProcessInfo started = Joined(member.Value, told);
        for (int wait = 0; wait < 200 && !File.Exists(told) && !NativeJob.Exited(started.Process); wait++) Thread.Sleep(50);
        string[] words = File.ReadAllText(told).Split(' ');
        File.Delete(told);
        IntPtr child = new IntPtr(long.Parse(words[0]));
        uint childId = NativeJob.GetProcessId(child);
        // ERROR_NOT_ENOUGH_QUOTA: a third active process would pass the limit of two.
        Assert.Equal("1816", words[1]);
        Assert.Equal(new[] { started.ProcessId, childId }, NativeJob.Members(job));
        NativeJob.RequireMember(child, job);
        NativeJob.Require(NativeJob.TerminateProcess(child, 9), "terminate");
        Assert.Equal(0u, NativeJob.WaitForSingleObject(child, 2000));
        Assert.Equal(9u, NativeJob.ExitCode(child));
        Assert.Equal(new uint[] { 2, 1, 1 }, Counted(NativeJob.Counts(job)));
        Assert.Equal(new[] { "6:" + started.ProcessId, "6:" + childId, "3:0", "7:" + childId }, Messages());
    }

    [Fact]
    public void MemberOverTheProcessLimitIsEnded()
    {
        // The shell keeps its command's 150 MB of output in its own memory.
        NativeJob.ProcessInfo process = Joined("/bin/sh", "-c \"x=$(head -c 150000000 /dev/zero | tr '\\0' a); sleep 30\"");
        Assert.Equal(0u, NativeJob.WaitForSingleObject(process.Process, 10000));
        Assert.True(NativeJob.Limits(job).PeakProcessMemoryUsed.ToUInt64() > NativeJob.ProcessLimit);
        Assert.Equal(new uint[] { 1, 0, 1 }, Counted(NativeJob.Counts(job)));
        string id = process.ProcessId.ToString();
        Assert.Equal(new[] { "6:" + id, "9:" + id, "8:" + id, "4:0" }, Messages());
    }

    [Fact]
    public void ClosingTheJobEndsItsMembers()
    {
        NativeJob.ProcessInfo process = Joined("/bin/sleep", "30");
        Assert.False(NativeJob.Exited(process.Process));
        Assert.True(NativeJob.CloseHandle(job));
        Assert.Equal(0u, NativeJob.WaitForSingleObject(process.Process, 2000));
    }

    private static void Connected(Action<PipeStream, PipeStream> use)
    {
        string name = "eid-lines-" + Guid.NewGuid().ToString("N");
        using (NamedPipeServerStream server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
        using (NamedPipeClientStream client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            IAsyncResult connection = server.BeginWaitForConnection(null, null);
            client.Connect(1000);
            server.EndWaitForConnection(connection);
            use(server, client);
        }
    }

    private static void Write(PipeStream pipe, string text) { byte[] bytes = Encoding.ASCII.GetBytes(text); pipe.Write(bytes, 0, bytes.Length); pipe.Flush(); }

    [Fact]
    public void BoundedLinesKeepsPartsAcrossPollsAndSeesThePeerClose()
    {
        Connected((server, client) =>
        {
            GuardSupport.BoundedLines lines = new GuardSupport.BoundedLines();
            List<string> seen = new List<string>();
            lines.Poll(server, seen.Add);
            Write(client, "BORN 12\nHEL");
            lines.Poll(server, seen.Add);
            Write(client, "LO\n");
            client.Dispose();
            lines.Poll(server, seen.Add);
            Assert.False(lines.Closed);
            lines.Poll(server, seen.Add);
            Assert.True(lines.Closed);
            Assert.Equal(new[] { "BORN 12", "HELLO" }, seen);
        });
    }

    [Theory]
    [InlineData("DONE 0\r\n", "invalid-control-message")]
    [InlineData(null, "pipe-backlog")]
    public void BoundedLinesRefusesControlBytesAndBacklog(string text, string code)
    {
        Connected((server, client) =>
        {
            Write(client, text ?? new string('A', 4097));
            Assert.Equal(code, Assert.Throws<GuardFailure>(() => new GuardSupport.BoundedLines().Poll(server, line => { })).Code);
        });
    }
}
