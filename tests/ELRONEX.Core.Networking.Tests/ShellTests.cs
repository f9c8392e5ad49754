/*
 * Runs the built program twice as separate dotnet processes, a slave and a master on one free
 * port, and drives both through their redirected consoles. ShellProcess starts each process,
 * gathers its output on a background thread, and offers typing, waiting for the prompt and polling
 * with listen. The test starts the slave and waits for its prompt before starting the master, then
 * connects, sends messages each way, checks both outputs and checks that exit ends both processes.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using ELRONEX.Core.Networking.Utils;
using Xunit;

namespace ELRONEX.Core.Networking.Tests
{
    public class ShellTests
    {
        /// <summary>
        ///     The built program, started as the README starts it, with its console redirected.
        /// </summary>
        private sealed class ShellProcess : IDisposable
        {
            private readonly Process process;
            private readonly StringBuilder output = new StringBuilder();

            public ShellProcess(int port, string role)
            {
                var start = new ProcessStartInfo("dotnet")
                {
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
                };
                foreach (var arg in new[] { typeof(Shell).Assembly.Location, port.ToString(), role })
                    start.ArgumentList.Add(arg);
                process = Process.Start(start);
                // Reading standard error asynchronously into an empty handler drains that pipe, so
                // the child cannot stall on a full error stream.
                process.ErrorDataReceived += (s, e) => { };
                process.BeginErrorReadLine();
                // Read by characters, since the prompt ends with no line break.
                new Thread(() =>
                {
                    int c;
                    // Read returns -1 at end of stream, which ends the thread once the process
                    // closes its output.
                    while ((c = process.StandardOutput.Read()) >= 0)
                        lock (output) output.Append((char) c);
                }) { IsBackground = true }.Start();
            }

            public string Output
            {
                // The lock matches the one in the reader thread, so a snapshot never overlaps an
                // append.
                get { lock (output) return output.ToString(); }
            }

            public void Type(string line) => process.StandardInput.WriteLine(line);

            /// <summary>Waits until the shell has started listening and shows its prompt.</summary>
            public void Prompted() => Net.Eventually(() => Output.Contains("Command > "));

            /// <summary>Types listen until the output holds every text, for at most 30 seconds.</summary>
            public bool ListenFor(params string[] texts)
            {
                var deadline = DateTime.Now.AddSeconds(30);
                // Each round types listen, sleeps 200 ms and then checks, so it makes at most
                // about 150 rounds before giving up.
                while (DateTime.Now < deadline)
                {
                    Type("listen");
                    Thread.Sleep(200);
                    if (Array.TrueForAll(texts, t => Output.Contains(t)))
                        return true;
                }
                return false;
            }

            public bool Exited() => process.WaitForExit(10000);

            public void Dispose()
            {
                // A passing test has already exited through exit, so Kill runs only for a process
                // left running.
                if (!process.HasExited)
                    process.Kill();
                process.Dispose();
            }
        }

        [Fact]
        public void TwoShellsExchangeMessagesAndAcknowledgements()
        {
            int port = Net.FreePort();
            // The 403-character text ends in "end", and the check at 95 expects a newline right
            // after it, so a cut or split delivery fails.
            string longText = new string('x', 400) + "end";

            using (var slave = new ShellProcess(port, "slave"))
            {
                slave.Prompted();
                using var master = new ShellProcess(port, "master");
                master.Prompted();
                // Malformed commands and addresses come first; the later steps need the shell to
                // survive them.
                master.Type("no-such-command here");
                master.Type("c");
                master.Type("c not-an-address");
                master.Type("c 127.0.0.1");
                Thread.Sleep(500);
                master.Type("s hello");
                slave.Type("s " + longText);

                Assert.True(slave.ListenFor("Message: hello", "Message: ACK: "), slave.Output);
                Assert.True(master.ListenFor("Message: " + longText + Environment.NewLine, "Message: ACK: "), master.Output);
                // No NUL character may reach either console.
                Assert.False((master.Output + slave.Output).Contains('\0'));

                master.Type("exit");
                slave.Type("exit");
                // True only if exit ended the process within 10 seconds.
                Assert.True(master.Exited());
                Assert.True(slave.Exited());
            }
        }
    }
}
