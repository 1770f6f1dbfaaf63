/*
 * Runs the job renderer on an in-memory job that wraps a two-page PostScript document in PJL, and
 * checks what it writes under analysis and preview options. Render parses its string arguments
 * with Options.Parse, feeds the job bytes, and disposes the renderer after a single Render call. A
 * further test starts the built assembly as a separate process to check its exit code when too few
 * arguments are given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using ParserProcess;
using Xunit;

namespace Tests
{
    public class ParserProcessTests
    {
        /// <summary>
        /// Universal exit sequences frame the job, and setpagedevice sets a 595 by 842 page size
        /// once on page 1, which page 2 is expected to report as well.
        /// </summary>
        static readonly byte[] pjlPostScriptJob = Encoding.ASCII.GetBytes(
            "\x1B%-12345X@PJL JOB\r\n@PJL ENTER LANGUAGE=POSTSCRIPT\r\n" +
            "%!PS-Adobe-3.0\n%%Page: 1 1\n<< /PageSize [595 842] >> setpagedevice\nshowpage\n%%Page: 2 2\nshowpage\n%%EOF\n" +
            "\x1B%-12345X@PJL EOJ\r\n\x1B%-12345X");

        static bool Render(MemoryStream output, params string[] args)
        {
            using (var renderer = new JobRenderer(new MemoryStream(pjlPostScriptJob), output, Options.Parse(args)))
                return renderer.Render();
        }

        [Fact]
        public void AnalysisPrintsLanguagesAndPages()
        {
            var output = new MemoryStream();

            // With these four positional arguments the renderer writes a text report of languages
            // and pages to the output stream instead of images.
            Assert.True(Render(output, Guid.NewGuid().ToString(), "0", "false", "false"));

            Assert.Equal("Printing Languages:Pjl PostScript\r\nPage 1: 595 x 842 pt, PostScript\r\nPage 2: 595 x 842 pt, PostScript\r\n",
                Encoding.ASCII.GetString(output.ToArray()).Replace(Environment.NewLine, "\r\n"));
        }

        [Fact]
        public void PreviewWritesPngAndPrintsNothing()
        {
            var jobStore = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(jobStore);
            try
            {
                var jobId = Guid.NewGuid();
                var output = new MemoryStream();

                Assert.True(Render(output, Guid.NewGuid().ToString(), "72", "false", "true", jobId.ToString(), jobStore));

                // In preview mode the image goes to the job store under the job id with a .png
                // extension, and nothing reaches the output stream.
                Assert.Empty(output.ToArray());
                Assert.True(File.Exists(Path.Combine(jobStore, jobId + ".png")));
            }
            finally
            {
                Directory.Delete(jobStore, true);
            }
        }

        [Fact]
        public void WrongArgumentCountExitsMinusOne()
        {
            // The built program, not the test runner's shadow copy of it.
            var program = new Uri(typeof(JobRenderer).Assembly.CodeBase).LocalPath;
            // Only two arguments are passed, so the program must reject the argument count.
            var start = new ProcessStartInfo("mono", $"\"{program}\" {Guid.NewGuid()} 300")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(start))
            {
                // Closing stdin and draining both output streams before WaitForExit keeps the
                // child from waiting for input or blocking on a full pipe.
                process.StandardInput.Close();
                process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();

                // -1 comes back as 255 where exit codes are bytes.
                Assert.Equal(-1, (sbyte)process.ExitCode);
            }
        }
    }
}
