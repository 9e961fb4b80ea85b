/*
 * Runs the built QuaneVia program as a child process against an HTTP server on a free loopback
 * port. Each test judges the run by the requests the program sent and by the arguments it started
 * FenvaNiaLiveUpdate with, which that program appends to FenvaNiaLiveUpdate.log. RunWithStubServer
 * runs UpdateServer's Serve on a thread and returns its log of request headers and bodies.
 * FixedServer instead sends one fixed reply, or none, and counts requests. Both register their
 * address as liveupdatehost in the registry through UpdateServer.Program.Start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs QuaneVia.exe as a process in its output folder, as stubs/start.sh does, against a server on 127.0.0.1.
    /// </summary>
    public class QuaneViaTests
    {
        /// <summary>
        /// Four levels up from the test output folder to the QuaneVia project's Debug net48 output,
        /// which must be built before these tests run.
        /// </summary>
        private static readonly string Folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../QuaneVia/bin/Debug/net48"));
        /// <summary>
        /// The updater appends to this file in its current folder, which StartQuaneVia sets to
        /// Folder.
        /// </summary>
        private static readonly string UpdaterLog = Path.Combine(Folder, "FenvaNiaLiveUpdate.log");

        [Theory]
        [InlineData("client 7", "selfupdate", "sID: 7")]
        [InlineData("", "selfupdateuninstallversion1", "sID: 1")]
        public void OutdatedUpdaterStartsSelfUpdate(string args, string expected, string sessionHeader)
        {
            string requests;
            Assert.Equal(expected, RunWithStubServer("2.0.0.0", "0", args, out requests));
            Assert.Contains(sessionHeader, requests);
            Assert.Contains("<productcode>update</productcode><manifestversion>1.0.0.0</manifestversion>", requests);
            Assert.DoesNotContain("<productcode>vibe</productcode>", requests);
        }

        [Theory]
        [InlineData("client 7", "vibeupdate")]
        [InlineData("", "vibeupdateuninstallversion1")]
        public void OutdatedVibeStartsVibeUpdate(string args, string expected)
        {
            // The vibe request is expected to carry this registry value in its region element.
            VibeKey.Set("region", "JP");
            string requests;
            Assert.Equal(expected, RunWithStubServer("1.0.0.0", "2", args, out requests));
            Assert.Contains("<productcode>vibe</productcode><manifestversion>0</manifestversion><region>JP</region>", requests);
        }

        [Fact]
        public void CurrentVersionsStartNothing()
        {
            string productInfo = Path.Combine(Folder, "productinfo.xml");
            File.WriteAllText(productInfo, "<productinfo><manifestversion>5</manifestversion></productinfo>");
            string requests;
            try
            {
                Assert.Equal("", RunWithStubServer("1.0.0.0", "5", "client 7", out requests));
            }
            finally
            {
                File.Delete(productInfo);
            }
            Assert.Contains("<productcode>vibe</productcode><manifestversion>5</manifestversion>", requests);
        }

        [Fact]
        public void AnswerWithWrongNumberStartsNothing()
        {
            // The deencryptnum is fixed rather than derived from the request's encryptnum; even
            // with updaterequired 1 the test expects no updater start, after two requests.
            using (FixedServer server = new FixedServer(
                "<manifest><deencryptnum>12</deencryptnum><updaterequired>1</updaterequired></manifest>"))
            {
                Assert.Equal("", RunQuaneVia("client 7"));
                Assert.Equal(2, server.Requests);
            }
        }

        [Fact]
        public void NoHostInRegistryFallsBackToDefaultServer()
        {
            // The default server's name is under .example, which never resolves: neither check gets an answer.
            VibeKey.Set("liveupdatehost", null);
            Assert.Equal("", RunQuaneVia("client 7"));
        }

        [Fact]
        public void SecondInstanceEndsAtOnce()
        {
            // With a null reply the first instance's request is never answered, so it stays
            // running while the second starts.
            using (FixedServer server = new FixedServer(null))
            using (Process first = StartQuaneVia("client 7"))
            {
                try
                {
                    // Polls up to 100 times at 100 ms, about 10 seconds, until the first
                    // instance's request arrives.
                    for (int i = 0; i < 100 && server.Requests == 0; i++)
                    {
                        Thread.Sleep(100);
                    }
                    Assert.Equal(1, server.Requests);
                    using (Process second = StartQuaneVia("client 7"))
                    {
                        Assert.True(second.WaitForExit(10000));
                    }
                    // The count staying at 1 shows that the second instance ended without
                    // contacting the server.
                    Assert.Equal(1, server.Requests);
                }
                finally
                {
                    // The first instance still waits on an unanswered request, so it is killed
                    // rather than awaited.
                    first.Kill();
                    first.WaitForExit();
                }
            }
        }

        private static string RunWithStubServer(string updateVersion, string vibeVersion, string args, out string requests)
        {
            // Start also writes this server's address to liveupdatehost, which the run depends on.
            HttpListener listener = UpdateServer.Program.Start(FreePort());
            StringWriter log = new StringWriter();
            Thread server = new Thread(() => UpdateServer.Program.Serve(listener, updateVersion, vibeVersion, log));
            server.Start();
            try
            {
                return RunQuaneVia(args);
            }
            finally
            {
                // Closing the listener makes GetContext throw, which ends Serve so that Join
                // returns; the log is read only after the thread has stopped writing.
                listener.Close();
                server.Join();
                requests = log.ToString();
            }
        }

        /// <summary>
        /// Returns the arguments that FenvaNiaLiveUpdate.exe was started with, or "" when it was not.
        /// </summary>
        private static string RunQuaneVia(string args)
        {
            // Deleted first so a log from an earlier run is not taken as this run's result;
            // File.Delete does not throw for a missing file.
            File.Delete(UpdaterLog);
            using (Process quaneVia = StartQuaneVia(args))
            {
                // QuaneVia itself must end within 60 seconds with exit code 0, even when it starts
                // nothing.
                Assert.True(quaneVia.WaitForExit(60000));
                Assert.Equal(0, quaneVia.ExitCode);
            }
            // The updater runs on after QuaneVia ends.
            string started = "";
            // Up to 50 polls at 100 ms for the log to appear; the result stays empty when no
            // updater was started.
            for (int i = 0; i < 50 && started == ""; i++)
            {
                Thread.Sleep(100);
                started = File.Exists(UpdaterLog) ? File.ReadAllText(UpdaterLog).Trim() : "";
            }
            // Under Mono the updater runs in the runtime named QuaneVia too: the next QuaneVia would see it.
            for (int i = 0; i < 50 && Process.GetProcessesByName("QuaneVia").Length > 0; i++)
            {
                Thread.Sleep(100);
            }
            return started;
        }

        private static Process StartQuaneVia(string args)
        {
            // Starts the file named QuaneVia in Folder, with QuaneVia.exe ahead of the test's
            // arguments.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Folder, "QuaneVia"), "QuaneVia.exe " + args);
            start.WorkingDirectory = Folder;
            start.UseShellExecute = false;
            return Process.Start(start);
        }

        private static int FreePort()
        {
            // Binding port 0 lets the system pick an unused loopback port, which is read back and
            // freed for the HttpListener.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Gives every request the same reply, or none when the reply is null, and counts the requests.
        /// </summary>
        private sealed class FixedServer : IDisposable
        {
            private readonly HttpListener listener = UpdateServer.Program.Start(FreePort());
            /// <summary>
            /// Incremented on the listener thread with Interlocked and read by the test thread
            /// while it polls.
            /// </summary>
            public int Requests;

            public FixedServer(string reply)
            {
                Thread thread = new Thread(() =>
                {
                    // Closing the listener in Dispose makes GetContext throw; the empty catch then
                    // ends the thread.
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext context = listener.GetContext();
                            // Counted before any reply, so a request left unanswered still counts.
                            Interlocked.Increment(ref Requests);
                            // With a null reply the context is never closed, so the client keeps
                            // waiting on it.
                            if (reply != null)
                            {
                                byte[] answer = Encoding.UTF8.GetBytes(reply);
                                context.Response.OutputStream.Write(answer, 0, answer.Length);
                                context.Response.Close();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
                // A background thread never keeps the test process alive.
                thread.IsBackground = true;
                thread.Start();
            }

            public void Dispose()
            {
                listener.Close();
            }
        }
    }
}
