/*
 * Tests of the guard's NativeJob and GuardSupport.BoundedLines on the kernel32 stand-in of stubs/:
 * a job's limits confirmed exactly, and the guard's line reader over a pipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using ExpeditionResourceGuard;
using Xunit;

/// <summary>
/// Each test makes its own job handles or its own uniquely named pipe, so no test depends on state
/// left by another.
/// </summary>
public class NativeJobTests
{
    /// <summary>
    /// Writes a full set of extended limits to the given job: the guard's flags, a cap of two
    /// active processes, the job-wide cap NativeJob.JobLimit and a per-process cap chosen by the
    /// caller. A test can therefore change one value and leave the others as VerifyLimits expects.
    /// A false result from the set call goes through Require under "set-limits".
    /// </summary>
    private static void Limit(IntPtr target, ulong processLimit)
    {
        NativeJob.ExtendedLimits limits = new NativeJob.ExtendedLimits();
        limits.Basic.Flags = NativeJob.Flags;
        limits.Basic.ActiveProcesses = 2;
        limits.ProcessMemoryLimit = new UIntPtr(processLimit);
        limits.JobMemoryLimit = new UIntPtr(NativeJob.JobLimit);
        NativeJob.Require(NativeJob.SetInformationJobObject(target, 9, ref limits, (uint)Marshal.SizeOf(limits)), "set-limits");
    }

    [Fact]
    public void LimitsAreConfirmedExactly()
    {
        // Two separate jobs keep the confirmed limits and the refused limits on handles that never
        // share settings.
        IntPtr job = NativeJob.CreateJobObject(IntPtr.Zero, null), tighter = NativeJob.CreateJobObject(IntPtr.Zero, null);
        try
        {
            Limit(job, NativeJob.ProcessLimit);
            NativeJob.VerifyLimits(NativeJob.Limits(job));
            // Only the per-process cap is halved, and that is enough for VerifyLimits to refuse.
            // The limits must therefore match exactly; being tighter is not enough.
            Limit(tighter, NativeJob.ProcessLimit / 2);
            Assert.Equal("limits-not-confirmed", Assert.Throws<GuardFailure>(() => NativeJob.VerifyLimits(NativeJob.Limits(tighter))).Code);
        }
        finally { NativeJob.CloseHandle(job); NativeJob.CloseHandle(tighter); }
    }

    private static void Connected(Action<PipeStream, PipeStream> use)
    {
        // A new GUID on each call keeps the pipe name unique, so repeated or parallel tests never
        // reach another test's server.
        string name = "eid-lines-" + Guid.NewGuid().ToString("N");
        using (NamedPipeServerStream server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
        using (NamedPipeClientStream client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            // The server starts waiting before the client connects. Connect then waits at most
            // 1000 ms, and EndWaitForConnection finishes the server side before the callback runs.
            IAsyncResult connection = server.BeginWaitForConnection(null, null);
            client.Connect(1000);
            server.EndWaitForConnection(connection);
            use(server, client);
        }
    }

    /// <summary>
    /// The flush puts the bytes on the pipe before the next Poll reads them.
    /// </summary>
    private static void Write(PipeStream pipe, string text) { byte[] bytes = Encoding.ASCII.GetBytes(text); pipe.Write(bytes, 0, bytes.Length); pipe.Flush(); }

    [Fact]
    public void BoundedLinesKeepsPartsAcrossPollsAndSeesThePeerClose()
    {
        Connected((server, client) =>
        {
            GuardSupport.BoundedLines lines = new GuardSupport.BoundedLines();
            List<string> seen = new List<string>();
            // A poll with nothing written yet must return without a line and without blocking.
            lines.Poll(server, seen.Add);
            Write(client, "BORN 12\nHEL");
            // "BORN 12" is complete. "HEL" has no newline yet, so the reader must hold it until
            // the next poll.
            lines.Poll(server, seen.Add);
            Write(client, "LO\n");
            client.Dispose();
            // The first poll after the client is disposed must not report the peer as closed; only
            // the second one does. By then both lines have come out whole, with "HEL" joined to
            // "LO".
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
            // With null, the test writes 4097 'A's and no newline, which must count as backlog.
            // The other case carries a "\r" before the newline, which must be refused as a control
            // byte.
            Write(client, text ?? new string('A', 4097));
            Assert.Equal(code, Assert.Throws<GuardFailure>(() => new GuardSupport.BoundedLines().Poll(server, line => { })).Code);
        });
    }
}
