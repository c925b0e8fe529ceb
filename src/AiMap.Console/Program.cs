/*
 * Runs a console tool that turns key=value command-line arguments into a dictionary and then takes
 * one path: print version help, kill running instances, start a remote map server, or execute a
 * map file, optionally against CSV rows. Main sets the order: parse arguments, collect prefixed
 * map variables into a static list, handle the early-exit options, then load helper assemblies and
 * dispatch. The static list is filled before any map runs and is handed to MapExecutor in
 * RunAiMapFile. Exceptions from loading or execution are caught in Main, printed and turned into
 * exit code 1, and Selenium processes are cleaned up after every run that reaches the try block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using AiMap.Common;
using AiMap.Executor;
using AiMap.Executor.Remote;
using AiMap.OS;

namespace AiMap.Console
{
    public static class Program
    {
        /// <summary>
        /// Shared between SetMapVariables, which fills it, and RunAiMapFile, which assigns this
        /// same list object to MapExecutor.MapVariables, so entries must be added before execution
        /// starts.
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> mapVariables = new List<KeyValuePair<string, string>>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Main(string[] args)
        {
            var time = new Stopwatch();
            time.Start();

            // AppSettings.Get returns null for a missing key, which the concatenation prints as
            // nothing after the "v".
            System.Console.WriteLine("AiMaps v" + ConfigurationManager.AppSettings.Get("Version"));

            System.Console.WriteLine("Build: " + ConfigurationManager.AppSettings.Get("BuildNumber"));
            System.Console.WriteLine("Start Time: " + DateTime.Now);

            // ConvertToKVP runs outside the try block, so an argument error such as a duplicate
            // key ends the process with an unhandled exception rather than through the catch
            // below.
            Dictionary<string, string> argsKvp = ConvertToKVP(args);
            SetMapVariables(argsKvp);
            // Both early returns leave before the try, so they skip the timing summary, the
            // Selenium cleanup and Environment.Exit, and the process ends with the default exit
            // code 0.
            if (ShowVersion(argsKvp))
            {
                return;
            }

            if (KillAllInstancesOfAiMap(argsKvp))
            {
                return;
            }

            // Exceptions are only printed, never rethrown; a failed run exits with code 1 so
            // that callers see the failure.
            int exitCode = 0;
            try
            {
                IncludePreLoadedModules();
                ExecuteMaps(argsKvp);
            }
            catch (Exception ex)
            {
                // The inner exception is printed with ToString, which includes its stack trace,
                // while the outer one shows only its Message.
                string innerExceptionString = ex.InnerException == null ? "" : ex.InnerException.ToString();
                System.Console.WriteLine(ex.Message + Environment.NewLine + innerExceptionString);
                exitCode = 1;
            }
            finally
            {
                // Hours, Minutes and Seconds are components without zero padding, so a run of 1
                // hour, 5 minutes and 3 seconds prints 1:5:3.
                System.Console.WriteLine($"Total Time: {time.Elapsed.Hours}:{time.Elapsed.Minutes}:{time.Elapsed.Seconds}");
                System.Console.WriteLine("Stop Time: " + DateTime.Now);
                // Runs in finally, so cleanup happens after both success and failure; its own
                // errors are caught inside the method, so the exit code set above still reaches
                // Environment.Exit.
                KillSeleniumProcessesSpawnedFromAiMaps();
            }

            Environment.Exit(exitCode);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void KillSeleniumProcessesSpawnedFromAiMaps()
        {
            try
            {
                // Passes this process's id to ProcessKiller, whereas the kill option calls
                // ProcessKiller.KillAll with no id.
                ProcessKiller.KillAllSeleniumProcessesChildrenOf(Process.GetCurrentProcess().Id);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Failed killing Selenium test(s): " + ex.Message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void IncludePreLoadedModules()
        {
            // Needed to link preloaded map dependency assemblies to the runtime stack
            Assembly.Load("AiMap.SeleniumUtilities");
            Assembly.Load("AiMap.RestDriver");
            Assembly.Load("AiMap.BuildPipeline");
            Assembly.Load("AiMap.WindowsDriver");

            // The list file is looked up next to the executing assembly, but the paths it lists go
            // to LoadFrom as written, so relative ones resolve against the current directory.
            string baseFolder = Assembly.GetExecutingAssembly().Location;
            baseFolder = Path.GetDirectoryName(baseFolder);
            string libFile = Path.Combine(baseFolder, "aimapslibs.txt");
            string assemblyWithPackageFile = string.Empty;
            string packageRootNamespace = string.Empty;
            string[] lineParts = null;
            // Without aimapslibs.txt only the four assemblies above are loaded and no package
            // namespace is registered.
            if (File.Exists(libFile))
            {
                string[] assemblyFiles = File.ReadAllLines(libFile);
                foreach (var assemblyFile in assemblyFiles)
                {
                    System.Console.WriteLine("Loading: " + assemblyFile + "...");
                    lineParts = assemblyFile.Split(' ');
                    // Any space gives more than one part; for the line "libs\Pkg.dll Pkg.Maps" the
                    // file "libs\Pkg.dll" is loaded and "Pkg.Maps" is added to
                    // GenericUtility.PackageDynamicNamespaces.
                    if (lineParts.Length > 1)
                    {
                        assemblyWithPackageFile = lineParts[0];
                        // Taking everything after the first space and trimming it keeps the
                        // namespace when several spaces separate it from the path, where
                        // lineParts[1] would be empty.
                        packageRootNamespace = assemblyFile.Substring(assemblyFile.IndexOf(' ')).Trim();
                        Assembly.LoadFrom(assemblyWithPackageFile);
                        GenericUtility.PackageDynamicNamespaces.Add(packageRootNamespace);
                    }
                    else
                    {
                        // A blank line arrives here as an empty path, on which LoadFrom throws,
                        // ending the run through Main's catch.
                        Assembly.LoadFrom(assemblyFile);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetMapVariables(Dictionary<string, string> argsKvp)
        {
            foreach (var item in argsKvp)
            {
                // Keys other than the kill argument arrive lower-cased from ConvertToKVP, so the
                // variable names stored here are lower-case.
                if (item.Key.ToUpper().StartsWith(Vars.VARS_PREFIX))
                {
                    // The prefix is matched case-insensitively, but the remainder keeps its case.
                    mapVariables.Add(new KeyValuePair<string, string>(item.Key.Substring(Vars.VARS_PREFIX.Length), item.Value));
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool KillAllInstancesOfAiMap(Dictionary<string, string> argsKvp)
        {
            bool result = false;

            // The kill key is stored in the case it was typed, so these lookups match only an
            // exact spelling of one of the four constants.
            if (argsKvp.Count != 0 &&
                (argsKvp.ContainsKey(Vars.KILL_ALL_ARG) || argsKvp.ContainsKey(Vars.KILL_ALL_ARG_SHORT) ||
                 argsKvp.ContainsKey(Vars.KILL_ARG_SHORT) || argsKvp.ContainsKey(Vars.KILL_ARG)))
            {
                // The returned text is printed, and Main then returns without running any map.
                string killRet = ProcessKiller.KillAll();
                System.Console.WriteLine(killRet);
                result = true;
            }

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ExecuteMaps(Dictionary<string, string> argsKvp)
        {
            Assembly.Load("AiMap.OperatingSystem");
            // Any one of the three server keys takes precedence over a map name, so a map file
            // argument given alongside them is ignored.
            if (argsKvp.ContainsKey(Vars.TEST_SERVER_ARG) || argsKvp.ContainsKey(Vars.MAP_SERVER_ARG) ||
                argsKvp.ContainsKey(Vars.MAP_SERVER_ARG_2))
            {
                RunAiMapsServer(argsKvp);
            }
            else
            {
                RunAiMapFile(argsKvp);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ShowVersion(Dictionary<string, string> argsKvp)
        {
            // Help is shown when there are no arguments or a test or version key is present; a
            // lone map name argument makes Count 1 with none of those keys, so this returns false.
            if (argsKvp.Count != 0 &&
                !argsKvp.ContainsKey(Vars.TEST_ARG) && !argsKvp.ContainsKey(Vars.TEST_ARG_LOWER) &&
                !argsKvp.ContainsKey(Vars.VERSION_ARG))
            {
                return false;
            }

            System.Console.Write("Configuration Assembly... ");
            string version = "Version " + ConfigurationManager.AppSettings.Get("Version");
            string build = ConfigurationManager.AppSettings.Get("BuildNumber");
            System.Console.WriteLine();
            System.Console.WriteLine();
            System.Console.WriteLine(version + ": " + build);
            System.Console.WriteLine();
            System.Console.WriteLine("To use: AiMaps [test filename] [csv choice number (optional)]");
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunAiMapsServer(Dictionary<string, string> argsKvp)
        {
            try
            {
                var aiMapsServerStarter = new AiMapsServerStarter();
                bool ret = false;
                // The result comes back through ret; when it is false the console blocks on
                // ReadLine until Enter is pressed.
                aiMapsServerStarter.RunAiMapsServer(ref ret);
                if (!ret)
                {
                    System.Console.WriteLine("Server terminated due to excessive internal server errors. Hit enter to exit.");
                    System.Console.ReadLine();
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(
                    "AiMaps failed to start remote server! Perhaps the port is in use?");
                System.Console.WriteLine(ex.Message);
                // Rethrowing sends the exception on to Main's catch, which prints its message
                // again and sets exit code 1.
                throw;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunAiMapFile(Dictionary<string, string> argsKvp)
        {
            // Every branch below passes the map name, so its absence is rejected before any static
            // setting is changed.
            if (!argsKvp.ContainsKey(Vars.MAP_NAME_ARG))
            {
                throw new ArgumentException("Require argument for mapping file, csv, choice #, mapping data set and extra.");
            }


            // MapVariables and TestLogsDir are static on MapExecutor and are assigned before any
            // of the execute calls below.
            MapExecutor.MapVariables = mapVariables;

            if (argsKvp.ContainsKey(Vars.TEST_LOGS_DIR_ARG))
            {
                MapExecutor.TestLogsDir = argsKvp[Vars.TEST_LOGS_DIR_ARG];
            }

            // The CSV option takes precedence over a data index; with both present the index is
            // ignored.
            if (argsKvp.ContainsKey(Vars.MAP_CSV_ARG))
            {
                DataSetExecute(argsKvp);
            }
            else if (argsKvp.ContainsKey(Vars.DATA_INDEX_ARG))
            {
                MapExecutor.Execute(argsKvp[Vars.MAP_NAME_ARG], argsKvp[Vars.DATA_INDEX_ARG]);
            }
            else
            {
                MapExecutor.Execute(argsKvp[Vars.MAP_NAME_ARG]);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DataSetExecute(Dictionary<string, string> argsKvp)
        {
            // Row bounds are used only when both are given; a lone start or end falls to the
            // filtered path, which reads neither.
            if (argsKvp.ContainsKey(Vars.ROW_START_ARG) && argsKvp.ContainsKey(Vars.ROW_END_ARG))
            {
                CsvPackageExecute(argsKvp);
            }
            else
            {
                FilteredCsvPackageExecute(argsKvp);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CsvPackageExecute(Dictionary<string, string> argsKvp)
        {
            // Both values come from int.Parse on this path; for rowStart=2 and rowEnd=5 those
            // numbers go straight to ExecuteWithCsv.
            int rowStart = GetRowStart(argsKvp);
            int rowEnd = GetRowEnd(argsKvp);

            // Set before the CSV run because the flag is static state on MapExecutor, not an
            // argument of ExecuteWithCsv.
            MapExecutor.TurnOnSeleniumServer = IsSeleniumRunLocally(argsKvp);

            IList<Exception> exceptions = MapExecutor.ExecuteWithCsv(argsKvp[Vars.MAP_NAME_ARG],
                argsKvp[Vars.MAP_CSV_ARG], rowStart, rowEnd);
            // Failures come back as a list instead of being thrown, so they never reach Main's
            // catch; for each, only the keys of its Data entries are written, followed by its
            // message.
            foreach (var exception in exceptions)
            {
                foreach (DictionaryEntry entry in exception.Data)
                {
                    ConsoleUtility.WriteLine(entry.Key);
                }

                ConsoleUtility.WriteLine(exception.Message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FilteredCsvPackageExecute(Dictionary<string, string> argsKvp)
        {
            MapExecutor.TurnOnSeleniumServer = IsSeleniumRunLocally(argsKvp);
            IList<Exception> exceptions = MapExecutor.ExecuteWithCsvFiltered(argsKvp[Vars.MAP_NAME_ARG], argsKvp[Vars.MAP_CSV_ARG]);
            // Reports failures the same way as CsvPackageExecute, without any row bounds.
            foreach (var exception in exceptions)
            {
                foreach (DictionaryEntry entry in exception.Data)
                {
                    ConsoleUtility.WriteLine(entry.Key);
                }

                ConsoleUtility.WriteLine(exception.Message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsSeleniumRunLocally(Dictionary<string, string> argsKvp)
        {
            return argsKvp.ContainsKey(Vars.TURN_ON_SELENIUM_SERVER_ARG);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int GetRowEnd(Dictionary<string, string> argsKvp)
        {
            // int.Parse uses the current culture and throws FormatException on non-numeric text,
            // which Main reports with exit code 1; without an end key the CSV length from
            // MapUtilities is used.
            return argsKvp.ContainsKey(Vars.ROW_END_ARG)
                ? int.Parse(argsKvp[Vars.ROW_END_ARG], CultureInfo.CurrentCulture)
                : new MapUtilities().CsvLength(argsKvp[Vars.MAP_CSV_ARG]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int GetRowStart(Dictionary<string, string> argsKvp)
        {
            // Without a start key the first row is 1.
            return argsKvp.ContainsKey(Vars.ROW_START_ARG)
                ? int.Parse(argsKvp[Vars.ROW_START_ARG], CultureInfo.CurrentCulture)
                : 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Dictionary<string, string> ConvertToKVP(string[] args)
        {
            var argsKvp = new Dictionary<string, string>();
            // For "MapName=a=b" the key becomes "mapname" and the value, taken from index 8, is
            // "a=b"; "flag" gives Math.Min(4, 5) = 4 and an empty value. Keys that differ only in
            // case, such as Map and map, collide after lower-casing.
            foreach (var item in args)
            {
                // Split on equal sign
                string[] keyAndValue = item.Split('=');

                // The match is on the upper-cased key and uses Contains, so any key containing
                // KILL_ARG counts. The kill argument's own key is added as given, wherever it
                // stands; its value is unused.
                if (keyAndValue[0].ToUpper().Contains(Vars.KILL_ARG))
                {
                    argsKvp.Add(keyAndValue[0], "");
                    // The break drops every argument after the kill argument, while earlier ones
                    // stay in the dictionary.
                    break;
                }

                // The test key is compared case-sensitively before lower-casing, and any text
                // after its '=' is discarded.
                if (keyAndValue[0] == Vars.TEST_ARG || keyAndValue[0] == Vars.TEST_ARG_LOWER)
                {
                    argsKvp.Add(keyAndValue[0].ToLower(CultureInfo.CurrentCulture), "");
                }
                else
                {
                    // The value is everything after the first '=', so values may contain '='. An
                    // argument without '=' is a presence-only flag with an empty value. A repeated
                    // key throws ArgumentException from Add.
                    argsKvp.Add(keyAndValue[0].ToLower(CultureInfo.CurrentCulture), item.Substring(Math.Min(item.Length, keyAndValue[0].Length + 1)));
                }
            }

            return argsKvp;
        }
    }
}
