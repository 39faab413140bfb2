/*
 * Runs sh and a missing program through Program.RunAndCapture and TryRun, checking captured
 * stdout, stderr reported as the exception message, and a fallback message when stderr is empty.
 */
using Xunit;

namespace StillwallInstaller.Tests;

public class RunTests
{
    [Fact]
    public void RunAndCaptureReportsWhatAFailingCommandSays()
    {
        Assert.Equal("out\n", Program.RunAndCapture("sh", "-c \"echo out; exit 3\"", throwOnError: false));
        Assert.Equal("bad input", Assert.Throws<InvalidOperationException>(() => Program.RunAndCapture("sh", "-c \"echo bad input >&2; exit 3\"", throwOnError: true)).Message);
        Assert.Equal("sh returned 3.", Assert.Throws<InvalidOperationException>(() => Program.RunAndCapture("sh", "-c \"exit 3\"", throwOnError: true)).Message);
        // 200000 bytes of stderr run on a task with a 30-second limit, so a blocked pipe fails the
        // test instead of hanging it.
        var longError = Task.Run(() => Assert.Throws<InvalidOperationException>(() => Program.RunAndCapture("sh", "-c \"head -c 200000 /dev/zero | tr '\\0' x >&2; exit 3\"", throwOnError: true)));
        Assert.True(longError.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(200000, longError.Result.Message.Length);
    }

    [Fact]
    public void TryRunLetsAMissingProgramPass()
    {
        // Passes only if no exception escapes.
        Program.TryRun("schtasks.exe", "/Delete /TN \"Stillwall\" /F");
    }
}
