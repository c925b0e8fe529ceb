/*
 * Builds throwaway working folders and launches the AiMaps executable found beside the test
 * assembly as a child process, so tests can check its console output, exit code and the files it
 * writes. Folder lays out the files, Start launches with redirected streams and closes input at
 * once, Run waits for exit while collecting output, and WaitUntil polls a condition for about ten
 * seconds before asserting it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace AiMap.Tests
{
    /// <summary>
    /// Runs the built AiMaps executable as a user does, in a temporary folder of the test's files.
    /// </summary>
    internal static class AiMapsProcess
    {
        /// <summary>
        /// Arguments alternate file name and text, e.g. ("m.map", "X", "d.csv", "a\n1\n") writes
        /// two files; with no arguments the folder is empty.
        /// </summary>
        public static string Folder(params string[] namesAndTexts)
        {
            string folder = Directory.CreateTempSubdirectory("aimaps").FullName;
            for (int i = 0; i < namesAndTexts.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(folder, namesAndTexts[i]), namesAndTexts[i + 1]);
            }

            return folder;
        }

        public static Process Start(string folder, params string[] args)
        {
            // The executable is looked up by name without an extension in the test's output
            // directory.
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "AiMaps"))
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            // ArgumentList hands each string over as one argument, so "vars_greeting=hello"
            // arrives unsplit and unquoted.
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }

            // A closed input answers Program's "Hit enter to exit." at once.
            Process process = Process.Start(info);
            process.StandardInput.Close();
            return process;
        }

        public static string Run(string folder, params string[] args)
        {
            using Process process = Start(folder, args);
            // Reading all output before waiting keeps the child from blocking on a full pipe;
            // ReadToEnd returns once the child closes its output.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return output;
        }

        public static void WaitUntil(Func<bool> condition)
        {
            // Up to 100 checks 100 ms apart; the final assert evaluates the condition once more,
            // so one that never held fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }

            Assert.True(condition());
        }
    }
}
