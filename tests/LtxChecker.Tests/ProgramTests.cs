/*
 * Runs the built LtxChecker as a separate dotnet process in a temporary folder seeded with .ltx
 * files, then checks its exit code, stdout, stderr and log file. Run writes the files, starts the
 * process, collects everything into a Result and deletes the folder even if a step throws. Each
 * test passes a map from relative path to file text and asserts on the returned Result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace LtxChecker.Tests
{
    /// <summary>
    /// Runs the built LtxChecker as its users do: in a fresh folder that holds the given .ltx files.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Log stays null when the run wrote no ltx_checker.log, which the failure tests rely on.
        /// </summary>
        class Result
        {
            public int ExitCode;
            public String Output;
            public String Error;
            public byte[] Log;
        }

        /// <summary>
        /// Code page 1251 is not built into .NET Core; registering the provider once lets Run and
        /// the assertions call GetEncoding(1251).
        /// </summary>
        static ProgramTests()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        private static Result Run(Dictionary<String, String> files)
        {
            DirectoryInfo dir = Directory.CreateTempSubdirectory("ltx_checker");
            try
            {
                foreach (KeyValuePair<String, String> file in files)
                {
                    String path = Path.Combine(dir.FullName, file.Key);
                    // Keys may contain folders, such as "sub/items.ltx", so the parent folder must
                    // exist before writing.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Files are written in code page 1251, so Cyrillic section names like [нож]
                    // reach the checker in that encoding.
                    File.WriteAllText(path, file.Value, Encoding.GetEncoding(1251));
                }
                ProcessStartInfo start = new ProcessStartInfo("dotnet")
                {
                    WorkingDirectory = dir.FullName,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                // The checker gets no arguments, so it finds the files through the working
                // directory set above.
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LtxChecker.dll"));
                using (Process process = Process.Start(start))
                {
                    Result result = new Result();
                    result.Output = process.StandardOutput.ReadToEnd();
                    result.Error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    result.ExitCode = process.ExitCode;
                    // The log is read here, before the finally block deletes the folder.
                    String log = Path.Combine(dir.FullName, "ltx_checker.log");
                    if (File.Exists(log))
                        result.Log = File.ReadAllBytes(log);
                    return result;
                }
            }
            finally
            {
                dir.Delete(true);
            }
        }

        [Fact]
        public void ReportsSpawnDuplicatesSortedByPlace()
        {
            // Knife is first set in [base], then inherited by [нож] and set again in [axe], giving
            // 2 duplicates. Values that are empty or a quoted "" are not reported. Each place is
            // the line of the section header. "sub/..." sorts before "system..." because 'u' <
            // 'y'.
            Result result = Run(new Dictionary<String, String>
            {
                ["system.ltx"] =
                    "[base]\n" +
                    "$spawn = weapons\\knife ; the first knife\n" +
                    "[нож]:base\n" +
                    "#include \"sub/items.ltx\"\n" +
                    "[quoted]\n" +
                    "$spawn = \"\"\n" +
                    "[quoted2]:quoted\n",
                ["sub/items.ltx"] =
                    "[empty]\n" +
                    "$spawn =\n" +
                    "[empty2]:empty\n" +
                    "[axe]:empty\n" +
                    "$spawn = weapons\\knife\n",
            });

            Assert.Equal(0, result.ExitCode);
            Assert.Equal("found 2 $spawn duplicates", result.Output.Trim());
            String expected =
                "sub/items.ltx:4 [axe] $spawn=weapons\\knife" + Environment.NewLine +
                "system.ltx:3 [нож] $spawn=weapons\\knife" + Environment.NewLine;
            Assert.Equal(Encoding.GetEncoding(1251).GetBytes(expected), result.Log);
        }

        /// <summary>
        /// The second case names parent c, which is declared only after [b].
        /// </summary>
        [Theory]
        [InlineData("[a]\n[b\n", "No closing bracket! [system.ltx:2]")]
        [InlineData("[a]\n[b]:a, c\n[c]\n", "Bad parent[c] in system.ltx:2")]
        public void BrokenFileStopsTheRun(String ltx, String message)
        {
            Result result = Run(new Dictionary<String, String> { ["system.ltx"] = ltx });

            Assert.NotEqual(0, result.ExitCode);
            Assert.Contains(message, result.Error);
            Assert.Null(result.Log);
        }

        [Fact]
        public void KeyLineBeforeFirstSectionIsSkipped()
        {
            // The key before [a] is skipped with a note on stdout, and [b] inherits x from [a],
            // giving 1 duplicate.
            Result result = Run(new Dictionary<String, String>
            {
                ["system.ltx"] = "$spawn = x\n[a]\n$spawn = x\n[b]:a\n",
            });

            Assert.Equal(0, result.ExitCode);
            Assert.Equal("Skip line [$spawn = x] in system.ltx:1" + Environment.NewLine +
                "found 1 $spawn duplicates" + Environment.NewLine, result.Output);
        }
    }
}
