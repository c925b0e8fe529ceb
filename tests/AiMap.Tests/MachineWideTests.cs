/*
 * Exercises the executable's server, Selenium server, package lookup and kill jobs by starting
 * real processes and probing them over HTTP. Answers is the readiness and shutdown probe, usually
 * wrapped in WaitUntil, while Get reads a server reply and fails on an error status.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using static AiMap.Tests.AiMapsProcess;

namespace AiMap.Tests
{
    /// <summary>
    /// DisableParallelization keeps this collection from running alongside any other test
    /// collection.
    /// </summary>
    [CollectionDefinition("machine-wide", DisableParallelization = true)]
    public class MachineWideCollection
    {
    }

    /// <summary>
    /// Jobs that use fixed ports, kill AiMaps instances or write beside AiMaps, so they run alone.
    /// </summary>
    [Collection("machine-wide")]
    public class MachineWideTests
    {
        private static readonly HttpClient Client = new HttpClient();

        private static bool Answers(string url)
        {
            try
            {
                // Any HTTP response, even a 500, counts as an answer; only a failed connection
                // surfaces through Result as an AggregateException and yields false.
                Client.GetAsync(url).Result.Dispose();
                return true;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        private static string Get(string path)
        {
            // GetStringAsync throws on a non-success status, so a 500 reply fails the calling
            // test.
            return Client.GetStringAsync("http://localhost:8085" + path).Result;
        }

        [Fact]
        public void ListedPackageClassesAreCalledByShortName()
        {
            // The list sits beside the executable, one line of assembly path and root namespace,
            // so the short name HttpUtility resolves as System.Web.HttpUtility; finally deletes it
            // so other runs do not load it.
            string libs = Path.Combine(AppContext.BaseDirectory, "aimapslibs.txt");
            // The assembly is taken from the runtime folder that holds the core library.
            string package = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "System.Web.HttpUtility.dll");
            File.WriteAllText(libs, package + " System.Web\n");
            try
            {
                // A step with a result echoes "line => result", and "a b" encodes to "a+b".
                Assert.Contains("HttpUtility.UrlEncode,a b => a+b", Run(Folder("m.map", "HttpUtility.UrlEncode,a b"), "map=m.map"));
            }
            finally
            {
                File.Delete(libs);
            }
        }

        [Fact]
        public void SeleniumServerAnswersDuringTheRunAndIsStoppedAtExit()
        {
            // One data row whose step sleeps five seconds keeps the process alive long enough to
            // probe the Selenium server.
            string folder = Folder("m.map", "System.Threading.Thread.Sleep,5000", "d.csv", "a\n1\n");

            using Process aiMaps = Start(folder, "map=m.map", "csv=d.csv", "selenium=on");
            WaitUntil(() => Answers("http://localhost:4444/status"));
            aiMaps.WaitForExit();

            // The server must stop answering once AiMaps has exited, as the console stops it at
            // exit.
            WaitUntil(() => !Answers("http://localhost:4444/status"));
        }

        [Fact]
        public void ServerRunsMapsUntilStopped()
        {
            string folder = Folder("m.map", "System.IO.File.WriteAllText,done.txt,yes");
            using Process server = Start(folder, "server=on");
            WaitUntil(() => Answers("http://localhost:8085/"));

            Assert.Equal("Passed", Get("/?map=" + Path.Combine(folder, "m.map")));
            Assert.True(File.Exists(Path.Combine(folder, "done.txt")));
            // A second server in the same folder is expected to fail while the first holds the
            // listening address.
            Assert.Contains("Perhaps the port is in use?", Run(folder, "server=on"));
            // /stop replies "Stopping" and makes RunAiMapsServer return with ret set to true.
            Get("/stop");
            Assert.True(server.WaitForExit(10000));
        }

        [Fact]
        public async Task ServerEndsAfterTenFailedRequestsInARow()
        {
            string map = "http://localhost:8085/?map=" + Path.Combine(Folder("m.map", "System.Math.Abs,1"), "m.map");
            using Process server = Start(Folder(), "server=on");
            // Polling with the passing map request also runs that map once.
            WaitUntil(() => Answers(map));

            // A success after nine failures starts the count again.
            for (int i = 0; i < 9; i++)
            {
                // A request without map makes RunMap throw ArgumentException, so each reply is 500
                // and the error count reaches 9.
                Assert.Equal(500, (int)(await Client.GetAsync("http://localhost:8085/")).StatusCode);
            }

            // This success resets the count to 0, so ten further failures are needed.
            Assert.Equal("Passed", await Client.GetStringAsync(map));
            // Each missing map throws while reading the file; the tenth ends the loop with ret
            // false.
            for (int i = 0; i < 10; i++)
            {
                (await Client.GetAsync("http://localhost:8085/?map=missing.map")).Dispose();
            }

            Assert.Contains("Server terminated due to excessive internal server errors.", server.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void KillAllStopsRunningInstances()
        {
            using Process server = Start(Folder(), "server=on");
            WaitUntil(() => Answers("http://localhost:8085/"));

            // The runner excludes its own process by id, so only the listening server is counted.
            Assert.Contains("Killed 1 AiMaps instance(s).", Run(Folder(), "kill", "all"));
            Assert.True(server.WaitForExit(10000));
            // With the server gone no other instance remains, so the count is 0.
            Assert.Contains("Killed 0 AiMaps instance(s).", Run(Folder(), "logs=out", "kill"));
        }
    }
}
