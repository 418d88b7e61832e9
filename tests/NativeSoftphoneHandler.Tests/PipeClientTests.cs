/*
 * Starts the built handler as a child process with redirected standard input and output and a
 * temporary config home. A background task plays the named-pipe peer: it answers one command per
 * connection and records what it receives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NativeSoftphoneHandler.Tests
{
    // both tests use the pipe linphonec-<user>: they stay in one class, so that they never run in parallel
    public class PipeClientTests
    {
        [Fact]
        public async Task relaysEachCommandToLinphonecAndPrintsItsAnswer()
        {
            // The server task fills this list, and the test reads it only after awaiting that
            // task.
            List<string> received = new List<string>();
            CancellationTokenSource stop = new CancellationTokenSource();
            Task linphonec = Task.Run(() => playLinphonec(received, stop.Token));

            // The blank middle line leads to no recorded command and no answer, as the expected
            // values show.
            string output = runHandler("status register\n\ncalls\n", out int exitCode);
            // Cancelling after the handler has exited ends the server's wait for another
            // connection.
            stop.Cancel();
            await linphonec;

            Assert.Equal(0, exitCode);
            Assert.Contains("answer to status register\nanswer to calls\n", output);
            Assert.Equal(new[] { "status register", "calls" }, received);
        }

        [Fact]
        public void writesConnectFailedWhenNothingListens()
        {
            string output = runHandler("calls\n", out int exitCode);

            // With no server listening, the handler prints its failure last and still exits with
            // code 0.
            Assert.EndsWith("connect failed\n", output);
            Assert.Equal(0, exitCode);
        }

        // as linphonec --pipe: one command a connection, answered, then the connection is closed
        private static async Task playLinphonec(List<string> received, CancellationToken stop)
        {
            // A single read of up to 10000 bytes is taken as the whole command.
            byte[] buffer = new byte[10000];
            while (!stop.IsCancellationRequested)
            {
                // A new single-instance server is created each round, because every connection
                // carries just one command.
                using (NamedPipeServerStream server = new NamedPipeServerStream("linphonec-" + Environment.UserName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    try
                    {
                        // Cancellation while waiting returns normally, so awaiting the task does
                        // not throw.
                        await server.WaitForConnectionAsync(stop);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    int cbRead = await server.ReadAsync(buffer, 0, buffer.Length);
                    // A connection that sends zero bytes gets no answer and is not recorded.
                    if (cbRead == 0) continue;
                    string command = Encoding.UTF8.GetString(buffer, 0, cbRead);
                    received.Add(command);
                    // The trailing newline keeps answers on separate lines, as the output
                    // assertion expects.
                    byte[] answer = Encoding.UTF8.GetBytes("answer to " + command + "\n");
                    await server.WriteAsync(answer, 0, answer.Length);
                }
            }
        }

        private static string runHandler(string input, out int exitCode)
        {
            // ns_version=1.0.6 makes the update check find nothing to do, so the test's config
            // file is left unchanged.
            string configHome = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(configHome, "linphonerc"), "[misc]\nns_version=1.0.6\n");

            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet", "NativeSoftphoneHandler.dll");
            startInfo.WorkingDirectory = AppContext.BaseDirectory;
            // This redirects the handler's ApplicationData folder, so it reads the temporary file
            // instead of the user's own config.
            startInfo.Environment["XDG_CONFIG_HOME"] = configHome;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            using (Process handler = Process.Start(startInfo))
            {
                handler.StandardInput.Write(input);
                // Closing standard input gives the handler end of input, which ends its read loop.
                handler.StandardInput.Close();
                // a handler that hangs fails the test instead of holding up the run
                if (!handler.WaitForExit(30000)) handler.Kill();
                string output = handler.StandardOutput.ReadToEnd();
                // The parameterless wait also covers a killed process, so ExitCode can be read
                // afterwards.
                handler.WaitForExit();
                exitCode = handler.ExitCode;
                Directory.Delete(configHome, true);
                return output;
            }
        }
    }
}
