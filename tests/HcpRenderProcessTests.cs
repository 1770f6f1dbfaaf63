/*
 * Runs HcpRenderProcess.exe as a child process and checks its exit code, its output and the first
 * bytes of the .hcprender file it writes. The arguments are a job id, a job store folder and a
 * vendor, optionally followed by a language. The job is read from a .prn file with the same id.
 * Each test gets its own temporary store, which Dispose deletes.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Common;
using Xunit;

namespace Tests
{
    public class HcpRenderProcessTests : IDisposable
    {
        private readonly string jobStorePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly Guid jobId = Guid.NewGuid();

        public HcpRenderProcessTests()
        {
            Directory.CreateDirectory(jobStorePath);
        }

        public void Dispose()
        {
            Directory.Delete(jobStorePath, true);
        }

        private async Task<(int exitCode, string output)> Render(string arguments)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HcpRenderProcess.exe");
            RunningProcess running = ExternalProcess.Run(exe, $"{jobId} \"{jobStorePath}\" {arguments}");
            ProcessResult result = await running.Executing;
            return (running.Process.ExitCode, result.StandardOutput);
        }

        private void StoreJob()
        {
            // A minimal job: the escape sequence that begins a PJL job, followed by an @PJL line.
            File.WriteAllBytes(Path.Combine(jobStorePath, jobId + ".prn"), Encoding.ASCII.GetBytes("\x1b%-12345X@PJL\r\n"));
        }

        private string RenderedHead()
        {
            return Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(Path.Combine(jobStorePath, jobId + ".hcprender")), 0, 4);
        }

        [Fact]
        public async Task RendersStoredJobForVendorToPng()
        {
            StoreJob();

            var (exitCode, _) = await Render("HPINC");

            Assert.Equal(0, exitCode);
            Assert.Equal("\u0089PNG", RenderedHead());
        }

        [Theory]
        [InlineData("Pcl", "HCPR")]
        [InlineData("PclXl", "RaS2")]
        public async Task RendersToTheOutputTypeMappedFromTheLanguage(string language, string head)
        {
            StoreJob();

            var (exitCode, _) = await Render("CANONKK " + language);

            Assert.Equal(0, exitCode);
            Assert.Equal(head, RenderedHead());
        }

        [Fact]
        public async Task UnknownVendorExitsWithError()
        {
            StoreJob();

            var (exitCode, _) = await Render("ACME");

            Assert.Equal(255, exitCode); // -1 as the system reports it
            Assert.False(File.Exists(Path.Combine(jobStorePath, jobId + ".hcprender")));
        }

        [Fact]
        public async Task MissingJobPrintsRenderFailed()
        {
            // No .prn file was stored, so the process has no job to read and should report failure
            // in its output.
            var (exitCode, output) = await Render("HPINC");

            Assert.Equal(255, exitCode);
            Assert.Contains("Render failed", output);
        }
    }
}
