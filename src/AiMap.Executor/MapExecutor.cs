using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using AiMap.Common;

namespace AiMap.Executor
{
    /// <summary>
    /// Runs maps: text files of one step a line, "Class.Method,argument,...", in which each
    /// ${name} is replaced by a column of the current data row or else by a map variable.
    /// </summary>
    public static class MapExecutor
    {
        public static List<KeyValuePair<string, string>> MapVariables { get; set; } = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// When set, each map's steps are also written to DIR/MAPNAME.log.
        /// </summary>
        public static string TestLogsDir { get; set; }

        /// <summary>
        /// Starts the SeleniumServer setting's command before data rows run; the console stops it
        /// at exit, since it is a child of this process.
        /// </summary>
        public static bool TurnOnSeleniumServer { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Execute(string map)
        {
            Run(map, new Dictionary<string, string>());
        }

        /// <summary>
        /// Runs the map with one row of its own data set, the .csv file of the same name beside it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Execute(string map, string dataIndex)
        {
            List<Dictionary<string, string>> rows = new MapUtilities().ReadCsv(Path.ChangeExtension(map, ".csv"));
            Run(map, rows[int.Parse(dataIndex, CultureInfo.InvariantCulture) - 1]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IList<Exception> ExecuteWithCsv(string map, string csv, int rowStart, int rowEnd)
        {
            return ExecuteRows(map, csv, (row, index) => index >= rowStart && index <= rowEnd);
        }

        /// <summary>
        /// Runs the rows whose columns agree with every map variable that names one of them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IList<Exception> ExecuteWithCsvFiltered(string map, string csv)
        {
            return ExecuteRows(map, csv,
                (row, index) => MapVariables.All(v => !row.TryGetValue(v.Key, out string value) || value == v.Value));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IList<Exception> ExecuteRows(string map, string csv,
            Func<Dictionary<string, string>, int, bool> selected)
        {
            if (TurnOnSeleniumServer)
            {
                string[] command = ConfigurationManager.AppSettings.Get("SeleniumServer").Split(' ', 2);
                Process.Start(command[0], command.Length > 1 ? command[1] : "");
            }

            var exceptions = new List<Exception>();
            List<Dictionary<string, string>> rows = new MapUtilities().ReadCsv(csv);
            for (int index = 1; index <= rows.Count; index++)
            {
                if (!selected(rows[index - 1], index))
                {
                    continue;
                }

                // A failing row is reported with its row key and does not stop the others.
                try
                {
                    Run(map, rows[index - 1]);
                }
                catch (Exception ex)
                {
                    ex.Data[Path.GetFileName(csv) + " row " + index] = index;
                    exceptions.Add(ex);
                }
            }

            return exceptions;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(string map, Dictionary<string, string> row)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var variable in MapVariables.Concat(row))
            {
                values[variable.Key] = variable.Value;
            }

            string log = null;
            if (!string.IsNullOrEmpty(TestLogsDir))
            {
                Directory.CreateDirectory(TestLogsDir);
                log = Path.Combine(TestLogsDir, Path.GetFileNameWithoutExtension(map) + ".log");
            }

            foreach (string step in File.ReadAllLines(map).Where(s => s.Trim().Length > 0))
            {
                string line = Regex.Replace(step, @"\$\{(\w+)\}",
                    m => values.TryGetValue(m.Groups[1].Value, out string value) ? value : m.Value);
                object result = Invoke(line.Split(','));
                string text = result == null ? line : line + " => " + result;
                ConsoleUtility.WriteLine(text);
                if (log != null)
                {
                    File.AppendAllText(log, text + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Calls the first public method of the step's name and argument count that takes the
        /// arguments' text; an instance method runs on a new instance of its class.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object Invoke(string[] step)
        {
            string name = step[0].Trim();
            Type type = FindType(name.Substring(0, Math.Max(name.LastIndexOf('.'), 0)));
            string methodName = name.Substring(name.LastIndexOf('.') + 1);
            string[] args = step.Skip(1).ToArray();
            foreach (MethodInfo method in type.GetMethods()
                .Where(m => m.Name == methodName && m.GetParameters().Length == args.Length))
            {
                object[] arguments;
                try
                {
                    arguments = method.GetParameters().Select((p, i) =>
                        Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
                }
                catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
                {
                    continue;
                }

                try
                {
                    return method.Invoke(method.IsStatic ? null : Activator.CreateInstance(type), arguments);
                }
                catch (TargetInvocationException ex)
                {
                    // The step's own exception is what a user needs to read.
                    ExceptionDispatchInfo.Throw(ex.InnerException);
                }
            }

            throw new MissingMethodException(type.FullName, methodName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Type FindType(string name)
        {
            foreach (string fullName in GenericUtility.PackageDynamicNamespaces.Select(n => n + "." + name).Prepend(name))
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type type = assembly.GetType(fullName);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }

            throw new TypeLoadException("Class not found: " + name);
        }
    }
}
