/*
 * Runs a shell through ExternalProcess.Run, writes to its standard input through the callback, and
 * checks the collected standard output, the error output and the unsuccessful result.
 */
using System.Text;
using System.Threading.Tasks;
using Common;
using Xunit;

namespace Tests
{
    public class ExternalProcessTests
    {
        [Fact]
        public async Task RunFeedsInputAndCollectsOutputAndExitCode()
        {
            // cat copies the input to standard output, "warn" goes to standard error, and exit 3
            // makes the result unsuccessful.
            RunningProcess running = ExternalProcess.Run("/bin/sh", "-c \"cat; echo warn >&2; exit 3\"",
                input => { input.Write(Encoding.ASCII.GetBytes("job data")); return Task.CompletedTask; });

            ProcessResult result = await running.Executing;

            Assert.False(result.IsSuccess);
            Assert.Equal("job data", result.StandardOutput);
            Assert.Equal("warn", result.ErrorOutput);
        }
    }
}
