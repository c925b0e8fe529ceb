/*
 * Each test writes a map and sometimes a CSV data set into its own fresh folder, runs the
 * executable there, and checks the printed output or the files the map's steps wrote. Steps call
 * framework methods such as File.AppendAllText and Int32.Parse, so every row that ran leaves a
 * visible trace and a bad value throws a real exception.
 */
using System.Diagnostics;
using System.IO;
using Xunit;
using static AiMap.Tests.AiMapsProcess;

namespace AiMap.Tests
{
    /// <summary>
    /// The console's map jobs, each through the AiMaps executable.
    /// </summary>
    public class MapRunTests
    {
        /// <summary>
        /// Splitting on commas gives the arguments "out.txt" and "${name};", so each row appends
        /// its name and a semicolon, and out.txt lists the rows run in order, e.g. "ann;cid;".
        /// </summary>
        private const string NameMap = "System.IO.File.AppendAllText,out.txt,${name};\n";

        [Theory]
        [InlineData]
        [InlineData("test")]
        [InlineData("version=")]
        [InlineData("version")]
        public void UsageIsPrintedWithoutRunning(params string[] args)
        {
            // No arguments, "test", "version=" and "version" are all expected to print the usage
            // text; the absent "Total Time" shows no map ran.
            string output = Run(Folder(), args);

            Assert.Contains("AiMaps v1.0.0", output);
            Assert.Contains("Build: 1", output);
            Assert.Contains("To use: AiMaps", output);
            Assert.DoesNotContain("Total Time", output);
        }

        [Fact]
        public void MissingMapIsReported()
        {
            using Process aiMaps = Start(Folder(), "logs=out");
            // A logs folder alone is not a job, so the missing-map message and exit code 1 are
            // expected.
            Assert.Contains("Require argument for mapping file, csv, choice #, mapping data set and extra.",
                aiMaps.StandardOutput.ReadToEnd());
            aiMaps.WaitForExit();
            Assert.Equal(1, aiMaps.ExitCode);
        }

        [Fact]
        public void MapRunsOnceWithVariablesAndLogsItsSteps()
        {
            // The test expects vars_out and vars_greeting to fill ${Out} and ${greeting}; the
            // lookup of placeholder names ignores case.
            string folder = Folder("login.map", "System.IO.File.AppendAllText,${Out},${greeting}\nSystem.Math.Abs,-3\n");

            Run(folder, "map=login.map", "vars_out=result.txt", "vars_greeting=hello", "logs=logs");

            Assert.Equal("hello", File.ReadAllText(Path.Combine(folder, "result.txt")));
            // Abs returns 3, and a non-null result is logged as "line => 3" in a file named after
            // the map.
            Assert.Contains("System.Math.Abs,-3 => 3", File.ReadAllText(Path.Combine(folder, "logs", "login.log")));
        }

        [Fact]
        public void IndexRunsThatRowOfTheMapsOwnDataSet()
        {
            // Index 2 counts rows from 1 after the header line, so it selects "bob".
            string folder = Folder("login.map", NameMap, "login.csv", "name\nann\nbob\n");

            Run(folder, "map=login.map", "index=2");

            Assert.Equal("bob;", File.ReadAllText(Path.Combine(folder, "out.txt")));
        }

        [Fact]
        public void RowRangeRunsEachRowAndReportsTheFailingOne()
        {
            // Row 2 appends "bob;" before Parse fails on "x", so it still shows in out.txt, while
            // row 4 lies past end=3.
            string folder = Folder("m.map", NameMap + "System.Int32.Parse,${n}\n",
                "users.csv", "name,n\nann,1\nbob,x\ncid,3\ndan,4\n");

            string output = Run(folder, "map=m.map", "csv=users.csv", "start=1", "end=3");

            Assert.Equal("ann;bob;cid;", File.ReadAllText(Path.Combine(folder, "out.txt")));
            // The failure is printed under its data key "users.csv row 2" followed by the parse
            // message; row 1 passed and is not mentioned.
            Assert.Contains("users.csv row 2\nThe input string 'x' was not in a correct format.", output);
            Assert.DoesNotContain("row 1", output);
        }

        [Fact]
        public void VariablesFilterTheDataSetRows()
        {
            // vars_role matches the column Role because row keys ignore case, and only rows whose
            // value equals "admin" run.
            string folder = Folder("m.map", NameMap, "users.csv", "name,Role\nann,admin\nbob,user\ncid,admin\n");

            Run(folder, "map=m.map", "csv=users.csv", "vars_role=admin");

            Assert.Equal("ann;cid;", File.ReadAllText(Path.Combine(folder, "out.txt")));
        }
    }
}
