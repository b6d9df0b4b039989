/*
 * Starts the processes a test needs from the repository layout, located relative to the test
 * build's own directory, and lets the test observe them. Output lines arrive on a background
 * thread into unread. WaitFor moves them into Output in order, so Output holds only the lines
 * consumed so far. Call talks to the running PlayEngine's loopback channel on a fixed port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Xunit;

namespace PlayEngine.Tests
{
    // A process that a test starts: the host stand-in or the built PlayEngine64, with its output read line by line.
    public sealed class Started : IDisposable
    {
        /// <summary>
        /// The trailing separator is trimmed so that the last directory counts as a name. For a
        /// build directory ending in tests/PlayEngine.Tests/bin/Debug/net10.0, Root is five levels
        /// up and Configuration is "Debug".
        /// </summary>
        private static readonly string Built = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        public static readonly string Root = Path.GetFullPath(Path.Combine(Built, "..", "..", "..", "..", ".."));
        private static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(Built));
        private static readonly HttpClient Client = new HttpClient();

        private readonly Process process;
        /// <summary>
        /// Filled by the output event and drained by WaitFor, which can block on it.
        /// </summary>
        private readonly BlockingCollection<string> unread = new BlockingCollection<string>();
        public List<string> Output { get; } = new List<string>();

        private Started(string fileName, string argument)
        {
            ProcessStartInfo start = new ProcessStartInfo(fileName, argument) { RedirectStandardOutput = true };
            process = new Process { StartInfo = start };
            // A null Data marks the end of the stream and is skipped.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) unread.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
        }

        public static Started Host()
        {
            return new Started(Path.Combine(Root, "stubs", "Yukarinette"), "");
        }

        public static Started PlayEngine(string argument)
        {
            // PlayEngine is expected to be built in the same configuration as the tests.
            return new Started(Path.Combine(Root, "src", "PlayEngine", "bin", Configuration, "net10.0", "PlayEngine64"), argument);
        }

        // Reads the output until a line that holds the text, and returns that line.
        public string WaitFor(string text)
        {
            // The 20 s limit applies to each line, not to the whole wait. On failure, the message
            // shows every line read so far.
            while (unread.TryTake(out string line, TimeSpan.FromSeconds(20)))
            {
                Output.Add(line);
                if (line.Contains(text)) return line;
            }
            throw new Xunit.Sdk.XunitException("no line with \"" + text + "\" in:\n" + string.Join("\n", Output));
        }

        public int ExitCode()
        {
            Assert.True(process.WaitForExit(20000), "still running");
            return process.ExitCode;
        }

        public static HttpResponseMessage Call(string pathAndQuery)
        {
            // Blocks until the answer arrives and leaves the status to the caller.
            return Client.GetAsync("http://127.0.0.1:35741" + pathAndQuery).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            // Kill(true) also ends child processes. Waiting afterwards makes sure the process is
            // gone before the next test reuses the port.
            if (!process.HasExited) process.Kill(true);
            process.WaitForExit();
        }
    }
}
