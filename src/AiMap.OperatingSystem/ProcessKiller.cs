using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AiMap.OS
{
    /// <summary>
    /// Stops other AiMaps instances and the browser-automation drivers that an instance started.
    /// </summary>
    public static class ProcessKiller
    {
        // The drivers and servers that maps or the Selenium option start.
        private static readonly string[] SeleniumProcessNames =
            { "chromedriver", "geckodriver", "msedgedriver", "IEDriverServer", "java" };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string KillAll()
        {
            int killed = 0;
            foreach (Process process in Process.GetProcessesByName("AiMaps").Where(p => p.Id != Environment.ProcessId))
            {
                process.Kill(true);
                killed++;
            }

            return $"Killed {killed} AiMaps instance(s).";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void KillAllSeleniumProcessesChildrenOf(int parentId)
        {
            foreach (Process process in Process.GetProcesses()
                .Where(p => SeleniumProcessNames.Contains(p.ProcessName) && ParentOf(p.Id) == parentId))
            {
                process.Kill(true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ParentOf(int processId)
        {
            try
            {
                // /proc/PID/stat reads "PID (NAME) STATE PARENT ...", and NAME may hold spaces.
                string stat = File.ReadAllText($"/proc/{processId}/stat");
                return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            catch (IOException)
            {
                // The process has already exited.
                return 0;
            }
        }
    }
}
