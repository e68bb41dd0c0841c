/*
 * Drives the built ExampleDiag exe under Mono as a separate process for each run, with the
 * scripted standard input and the test's temp folder as working directory. Each run's exit code
 * and standard output are checked against the expected log lines, help and catalog text, and the
 * files the run writes. Files such as parameter files, message files, kill.ctl and pictures are
 * written into that folder before the run that reads them. Window tests find the prompt with
 * xdotool and press Return in it; when that fails, the process is killed so that the test does not
 * hang.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace CDM.Tests
{
    /// <summary>
    /// Runs the example's exe from its own output folder, one process a run since runDiags keeps
    /// static state, in a fresh working folder a test. The tests share one class so that they run
    /// one at a time and only one prompt window is ever open.
    /// </summary>
    public class ExampleDiagTests : IDisposable
    {
        /// <summary>
        /// Climbs four folders from the test output folder and goes into the example's Debug net48
        /// build output, so the example must be built before these tests run.
        /// </summary>
        private static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "example", "ExampleDiag", "bin", "Debug", "net48", "ExampleDiag.exe"));

        /// <summary>
        /// xUnit builds a new instance for each test case, so each case gets its own folder named
        /// by a new GUID. Relative names such as p.ini, log.xml and kill.ctl resolve there because
        /// it is the working directory of every run.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cdm-" + Guid.NewGuid())).FullName;

        public void Dispose()
        {
            // Deletes the folder recursively, with everything the runs wrote into it.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Returns the full path, so a caller can write that path into another file.
        /// </summary>
        private string Write(string name, string text)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Saves a blank 8x8 PNG, giving the picture variants a real image file to load.
        /// </summary>
        private string WritePicture(string name)
        {
            string path = Path.Combine(_dir, name);
            using (Bitmap picture = new Bitmap(8, 8))
                picture.Save(path, ImageFormat.Png);
            return path;
        }

        /// <summary>
        /// Returns the exit code and the whole standard output. The input text is fed to standard
        /// input and then closed.
        /// </summary>
        private (int code, string output) Run(string args, string input = "", bool pressReturnInWindow = false)
        {
            // The exe path is quoted so that a path with spaces stays a single argument to mono.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args)
            {
                WorkingDirectory = _dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // Asks Mono to map Windows-style paths, with backslashes and case differences, onto
            // the file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(start))
            {
                // Output is read asynchronously before the input is written, so a child that fills
                // its output pipe cannot deadlock against the test's write.
                Task<string> output = p.StandardOutput.ReadToEndAsync();
                p.StandardInput.Write(input);
                // Closing the input gives the child end-of-file once the scripted answers run out.
                p.StandardInput.Close();
                // When the window cannot be found or keyed, the child is killed so that the run
                // ends instead of waiting on the window.
                if (pressReturnInWindow && !PressReturnInWindow())
                    p.Kill();
                // At most 60 seconds per run; a hung child is killed and the test fails on its
                // assertions.
                if (!p.WaitForExit(60000))
                    p.Kill();
                // Waits for the exit, including after a kill, before ExitCode is read.
                p.WaitForExit();
                // Result waits for the reader to reach end of stream. Byte-order marks are removed
                // so that StartsWith, EndsWith and the anchored regex see only the text.
                return (p.ExitCode, output.Result.Replace("\uFEFF", ""));
            }
        }

        /// <summary>
        /// "timeout 20" bounds every xdotool call. A nonzero exit, from a failure or from the
        /// timeout, gives null, so callers can chain with null checks.
        /// </summary>
        private static string Xdotool(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("timeout", "20 xdotool " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            }))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode == 0 ? output.Trim() : null;
            }
        }

        private static bool PressReturnInWindow()
        {
            // --sync waits until a visible window whose name matches the anchored pattern exactly
            // appears. When several match, only the first id is used.
            string window = Xdotool("search --sync --onlyvisible --name ^ExampleDiag$")?.Split('\n')[0];
            // Focuses that window and sends Return to accept the prompt. True only when both
            // xdotool calls succeed.
            return window != null && Xdotool("windowfocus --sync " + window + " key Return") != null;
        }

        [Fact]
        public void Job01_RunsSubtestWithTypedArguments()
        {
            // Both arguments differ from their defaults, so the echoed options and the result text
            // show the given values.
            var (code, output) = Run("-subtest=count -items=4 -unit=boxes");

            Assert.Equal(0, code);
            // Each option given is echoed as a code 990505 line, quoted as it was typed.
            Assert.Contains("LogMessage 14 990505 \"-items=4\" \"\"", output);
            Assert.Contains("LogMessage 14 990505 \"-unit=boxes\" \"\"", output);
            // This is the line CountDiag logs under COUNTED, with %s filled from the arguments.
            Assert.Contains("LogMessage 2 1001 \"Counted 4 boxes\" \"\"", output);
            Assert.Contains("count: onTestStarted", output);
            Assert.Contains("count: onTestPassed", output);
            // Progress 0 comes before the result and 100 after it, so run sits between the two.
            Assert.True(output.IndexOf("UpdatePercentage 0") < output.IndexOf("Counted 4 boxes"));
            Assert.True(output.IndexOf("Counted 4 boxes") < output.IndexOf("UpdatePercentage 100"));
            // Every run, passed or failed, ends its output with EndOfTest and a newline.
            Assert.EndsWith("EndOfTest\n", output);
        }

        [Fact]
        public void Job02_RetriesUntilTheLastAttemptFails()
        {
            // -retries=2 allows three attempts in all, each failing because of -fail.
            var (code, output) = Run("-subtest=count -fail -retries=2");

            Assert.Equal(1, code);
            // Each attempt logs the result line with the default 3 items before it throws.
            Assert.Equal(3, output.Split('\n').Count(l => l.Contains("Counted 3 items")));
            Assert.Contains("count: onRetry 1", output);
            Assert.Contains("count: onRetry 2", output);
            // Retry numbers run from 1 up to the retry count only.
            Assert.DoesNotContain("count: onRetry 3", output);
            // Only the two failures that are followed by a retry give a type-5 line with 1002; the
            // last failure is reported as TestFailed instead.
            Assert.Equal(2, output.Split('\n').Count(l => l.StartsWith("LogMessage 5 ") && l.Contains("1002")));
            // The final attempt saw two earlier ones, per TriesAttempted.
            Assert.Contains("TestFailed 1002 \"count failed after 2 earlier attempts\"", output);
            Assert.EndsWith("EndOfTest\n", output);
        }

        /// <summary>
        /// Cases: 11 breaks the 1..10 constraint; abc is not a uint; prompt lacks its required
        /// -text; unknown options are reported together in one bracketed list; a value without a
        /// leading dash is refused whole.
        /// </summary>
        [Theory]
        [InlineData("-subtest=count -items=11", "TestFailed 990518 \"CDMCoreError(InvalidArgument): 11")]
        [InlineData("-subtest=count -items=abc", "TestFailed 990520 \"CDMCoreError(InvalidArgumentValue): abc")]
        [InlineData("-subtest=prompt", "TestFailed 990520 \"CDMCoreError(ArgumentRequired): text")]
        [InlineData("-subtest=count -colour=red -size", "TestFailed 990520 \"CDMCoreError(InvalidOption): options [colour,size]")]
        [InlineData("-subtest=count items=4", "TestFailed 990518 \"CDMCoreError(InvalidOption): items=4")]
        public void Job03_RejectsBadArguments(string args, string failure)
        {
            var (code, output) = Run(args);

            Assert.Equal(1, code);
            Assert.Contains(failure, output);
            // No progress line means the run stopped before run was called.
            Assert.DoesNotContain("UpdatePercentage", output);
            Assert.EndsWith("EndOfTest\n", output);
        }

        [Fact]
        public void Job04_SelectsTheSubtest()
        {
            // With no subtest, the run lists the subtests and then fails.
            var (code, output) = Run("");
            Assert.Equal(1, code);
            Assert.Contains("LogMessage 15 990504 \"count | prompt\" \"\"", output);
            Assert.Contains("TestFailed 990501 \"No subtest selected\"", output);

            (code, output) = Run("-subtest=nosuch -help");
            Assert.Equal(1, code);
            Assert.Contains("TestFailed 990501 \"CDMCoreError(SubtestDoesNotExist): subtest nosuch", output);

            (code, output) = Run("-subtest=COUNT");
            Assert.Equal(0, code);
            Assert.Contains("Counted 3 items", output);
        }

        [Fact]
        public void Job05_PrintsHelp()
        {
            // Top-level help lists the subtests but none of their arguments.
            var (code, output) = Run("-help");
            Assert.Equal(0, code);
            Assert.Contains("ExampleDiag.exe [<parameter>]*", output);
            Assert.Contains("-subtest=<testname>        Name of the test ( count | prompt )", output);
            Assert.DoesNotContain("-items", output);

            (code, output) = Run("-subtest=count -help");
            // With a subtest, help covers only that subtest and gives each argument with its
            // constraint, default and requirement.
            Assert.Equal(0, code);
            Assert.Contains("Name of the test ( count )", output);
            Assert.Contains("-items=<integer>   The number of items to count\n        - Value must be between [1->10]\n        * Default value: 3\n        * Required: False", output);
            // A SetConstraint is shown as its values joined by "|".
            Assert.Contains("- Value must be one of [items|boxes]", output);
        }

        [Fact]
        public void Job06_PrintsVersion()
        {
            // -version is answered instead of a run, even with a subtest named.
            var (code, output) = Run("-version -subtest=count");

            Assert.Equal(0, code);
            // Lines end in CRLF. The exe name comes first, then the version with a timestamp, the
            // cdm version and one line per subtest class.
            Assert.Matches(@"^ExampleDiag\.exe\r\nVersion: \d+\.\d+\.\d+, timestamp: .+\r\n   \(cdm: \d+\.\d+\.\d+\)\r\n", output);
            Assert.Contains("   CountDiag: (", output);
            Assert.Contains("   PromptDiag: (", output);
            Assert.DoesNotContain("Counted", output);
        }

        [Fact]
        public void Job07_PrintsDescription()
        {
            // Without a subtest, only the header is printed, with no subtest description.
            var (code, output) = Run("-description");
            Assert.Equal(0, code);
            Assert.StartsWith("ExampleDiag.exe\r\nVersion: ", output);
            Assert.DoesNotContain("Counts items", output);

            (code, output) = Run("-subtest=count -description");
            // With a subtest, its description from the base constructor follows the header.
            Assert.Equal(0, code);
            Assert.StartsWith("ExampleDiag.exe\r\nVersion: ", output);
            Assert.Contains("Counts items of a unit and reports the count.", output);
        }

        [Fact]
        public void Job08_PrintsCatalog()
        {
            // The catalog is one DIAGNOSTIC element holding a TEST for each subtest.
            var (code, output) = Run("-catalog");
            Assert.Equal(0, code);
            XElement diagnostic = XElement.Parse(output);
            Assert.Equal("DIAGNOSTIC", diagnostic.Name.LocalName);
            Assert.Equal(new[] { "count", "prompt" }, diagnostic.Elements("TEST").Select(t => (string)t.Attribute("Name")).OrderBy(n => n));
            XElement[] arguments = diagnostic.Descendants("ARGUMENT").ToArray();
            // GuiHidden sets GUI_Hidden but leaves Hidden False.
            Assert.Equal("True", (string)arguments.Single(a => (string)a.Attribute("Name") == "-fail").Attribute("GUI_Hidden"));
            Assert.Equal("False", (string)arguments.Single(a => (string)a.Attribute("Name") == "-fail").Attribute("Hidden"));
            // ArgRequirement.Required shows as Required="True".
            Assert.Equal("True", (string)arguments.Single(a => (string)a.Attribute("Name") == "-text").Attribute("Required"));

            (code, output) = Run("-subtest=count -catalog");
            // With a subtest, the root is that TEST alone, and Value carries the default, 3 for
            // -items.
            Assert.Equal(0, code);
            XElement test = XElement.Parse(output);
            Assert.Equal("TEST", test.Name.LocalName);
            Assert.Equal("count", (string)test.Attribute("Name"));
            Assert.Contains(test.Elements("ARGUMENT"), a => (string)a.Attribute("Name") == "-items" && (string)a.Attribute("Value") == "3");
        }

        [Fact]
        public void Job09_AsksForEveryArgumentInQaHelp()
        {
            // Three prompts, one for each declared argument. 7 answers items, and the blank lines
            // keep the defaults of unit and fail.
            var (code, output) = Run("-subtest=count -qahelp", "7\n\n\n");
            Assert.Equal(0, code);
            Assert.Equal(3, output.Split('\n').Count(l => l.StartsWith("Enter argument value")));
            Assert.Contains("Counted 7 items", output);

            // The prompts come before the options are checked, so -nosuch ends the run after them.
            (code, output) = Run("-subtest=prompt -qahelp -nosuch", "\nHi\n\n");
            // The blank first answer to the required text is refused once, then "Hi" is taken and
            // the blank line skips image.
            Assert.Equal(1, code);
            Assert.Equal(1, output.Split('\n').Count(l => l == "Argument is required. You must enter a value."));
            Assert.Contains("Arg Name  : image", output);
            Assert.Contains("InvalidOption): options [nosuch]", output);
        }

        [Fact]
        public void Job10_TakesOptionsFromTheParamFile()
        {
            // -paramsection=s selects [S] regardless of case. The key " -items " is accepted once
            // trimmed, with its dash, UNIT matches unit, and the items=2 under [Other] is ignored.
            Write("p.ini", "; a comment\n[Other]\nitems=2\n[S]\n -items = 6 \nUNIT=boxes\n");

            // The param file's 6 wins over the 9 given on the command line.
            var (code, output) = Run("-subtest=count -items=9 -paramfile=p.ini -paramsection=s");
            Assert.Equal(0, code);
            Assert.Contains("Counted 6 boxes", output);

            (code, output) = Run("-subtest=count -paramfile=none.ini -paramsection=s");
            // A param file that does not exist fails the run before it starts.
            Assert.Equal(1, code);
            Assert.Contains("TestFailed 990518 \"CDMCoreError(ParamfileMissing): none.ini", output);

            (code, output) = Run("-subtest=count -paramfile=p.ini -paramsection=absent");
            // A section absent from an existing file also fails the run.
            Assert.Equal(1, code);
            Assert.Contains("TestFailed 990518 \"CDMCoreError(InvalidParamSection): absent", output);
        }

        [Fact]
        public void Job11_AppendsEachRunToTheDataCollectionLog()
        {
            // Two runs write to the same log; the second is appended, not written over the first.
            Assert.Equal(0, Run("-subtest=count -items=5 -datacollectionfile=log.xml").code);
            Assert.Equal(1, Run("-subtest=count -fail -retries=1 -datacollectionfile=log.xml").code);

            // Each run adds one Diagnostic element holding its Subtest.
            XElement[] subtests = XElement.Load(Path.Combine(_dir, "log.xml")).Elements("Diagnostic").Select(d => d.Element("Subtest")).ToArray();
            Assert.Equal(2, subtests.Length);

            Assert.Equal("count", (string)subtests[0].Attribute("name"));
            // Status 1 marks a passed subtest. The Result of its attempt carries the AttemptInfo
            // entries as attributes.
            Assert.Equal("1", (string)subtests[0].Attribute("status"));
            Assert.Contains(subtests[0].Element("ArgumentList").Elements("Argument"), a => (string)a.Attribute("name") == "items" && (string)a.Attribute("value") == "5");
            XElement passed = subtests[0].Element("Attempts").Element("Attempt").Element("Results").Element("Result");
            Assert.Equal("5", (string)passed.Attribute("items"));
            Assert.Equal("1", (string)passed.Attribute("status"));

            // -1 marks a failed subtest, and errorcode comes from the thrown CDMException.
            Assert.Equal("-1", (string)subtests[1].Attribute("status"));
            Assert.Equal("1002", (string)subtests[1].Attribute("errorcode"));
            XElement[] attempts = subtests[1].Element("Attempts").Elements("Attempt").ToArray();
            // -retries=1 gives two attempts, and each one is logged.
            Assert.Equal(2, attempts.Length);
            Assert.All(attempts, a => Assert.Equal("-1", (string)a.Element("Results").Element("Result").Attribute("status")));
            // The info attached to the exception is still recorded for each failed attempt.
            Assert.All(attempts, a => Assert.Equal("items", (string)a.Element("Results").Element("Result").Attribute("unit")));
        }

        [Fact]
        public void Job12_TakesMessagesFromTheLocalesSection()
        {
            // [DE_de] serves -locale=de_DE, so locale sections match regardless of case, and the
            // spaces around "=" are trimmed.
            Write("ExampleDiag.msg", "[en_US]\n1001=Counted in English: %s\n[DE_de]\n1001 = Gezählt: %s!\n");

            var (code, output) = Run("-subtest=count -locale=de_DE");
            Assert.Equal(0, code);
            Assert.Contains("LogMessage 2 1001 \"Gezählt: 3 items!\" \"\"", output);

            (code, output) = Run("-subtest=count -integratormsgfile=none.msg");
            // A named integrator message file that does not exist fails the run.
            Assert.Equal(1, code);
            Assert.Contains("TestFailed 990518 \"CDMCoreError(IntegratorMSGFileMissing): none.msg", output);
        }

        [Fact]
        public void MessageFilesAreTakenInTheirOrder()
        {
            // A nonui_ file alone supplies the text.
            Write("nonui_ExampleDiag.msg", "[en_US]\n1001=nonui %s\n");
            Assert.Contains("\"nonui 3 items\"", Run("-subtest=count").output);

            Write("ExampleDiag.msg", "[en_US]\n1001=plain %s\n");
            Write("x_ExampleDiag.msg", "[en_US]\n1001=custom %s\n");
            // With all three files present, the x_ file's text wins over the plain and nonui_
            // ones.
            Assert.Contains("\"custom 3 items\"", Run("-subtest=count").output);

            Write("integrator.msg", "[en_US]\n1002=other\n");
            // With an integrator file that lacks 1001, the built-in fallback text appears rather
            // than any other file's text.
            Assert.Contains("\"Counted 3 items\"", Run("-subtest=count -integratormsgfile=integrator.msg").output);
        }

        [Fact]
        public void Job13_ShowsTheDebugLineOnlyInDebugMode()
        {
            // The debug line is written only with -debug, as CountDiag checks DiagManager.Debug.
            Assert.Contains("count: counting 3 items", Run("-subtest=count -debug").output);
            Assert.DoesNotContain("count: counting", Run("-subtest=count").output);
        }

        [Fact]
        public void Job14_KillFileTerminatesWithoutRetry()
        {
            // kill.ctl is in the working folder before the run starts.
            Write("kill.ctl", "");

            var (code, output) = Run("-subtest=count -datacollectionfile=log.xml");

            Assert.Equal(1, code);
            // The run ends as terminated by the user without calling run, and onTestAborted fires
            // with no retry.
            Assert.Contains("TestFailed 990503 \"CDMCoreError(TestTerminated): test terminated by user\"", output);
            Assert.Contains("count: onTestAborted", output);
            Assert.DoesNotContain("onRetry", output);
            Assert.DoesNotContain("Counted", output);
            XElement attempt = XElement.Load(Path.Combine(_dir, "log.xml")).Descendants("Attempt").Single();
            // Status 2 marks the terminated attempt, unlike 1 for passed and -1 for failed.
            Assert.Equal("2", (string)attempt.Element("Results").Element("Result").Attribute("status"));
        }

        [Fact]
        public void Job15_FindsTheSubtestsInTheDllBesideTheExe()
        {
            // The subtests are found in this DLL beside the exe.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(Exe), "ExampleSubtests.dll")));

            // -text satisfies prompt's required argument, so help is printed rather than a
            // failure.
            var (code, output) = Run("-subtest=prompt -text=Hi -help");

            Assert.Equal(0, code);
            Assert.Contains("Name of the test ( prompt )", output);
            Assert.Contains("-text=<string>   The text to show", output);

            // A DLL that cannot be loaded, such as a native library, drops no subtest.
            string native = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(Exe), "native-" + Guid.NewGuid())).FullName;
            // The folder sits beside the exe, where subtest DLLs are searched. It is deleted in
            // finally so that no later run sees it.
            try
            {
                // Text in a .dll file makes a file that cannot be loaded as an assembly.
                File.WriteAllText(Path.Combine(native, "native.dll"), "not an assembly");
                (code, output) = Run("-subtest=count");
            }
            finally
            {
                Directory.Delete(native, true);
            }
            // The count subtest is still found and runs normally.
            Assert.Equal(0, code);
            Assert.Contains("Counted 3 items", output);
        }

        [Fact]
        public void Job16_PromptWindowClosesOnReturn()
        {
            // Return is pressed in the prompt window, so the run can finish and pass.
            var (code, output) = Run("-subtest=prompt -text=Hello", pressReturnInWindow: true);
            Assert.Equal(0, code);
            Assert.EndsWith("EndOfTest\n", output);

            // A real picture file is needed for the picture variant.
            WritePicture("pic.png");
            (code, output) = Run("-subtest=prompt -text=Hello -image=pic.png", pressReturnInWindow: true);
            Assert.Equal(0, code);
            Assert.EndsWith("EndOfTest\n", output);
        }

        [Fact]
        public void Job17_ImageLocaleIsAccepted()
        {
            // WritePicture returns the full path, which is written as entry 2002 of section
            // [pics].
            Write("ExampleDiag.msg", "[pics]\n2002=" + WritePicture("pic.png") + "\n");

            // -image names a file that does not exist, while -imagelocale points at the [pics]
            // section.
            var (code, output) = Run("-subtest=prompt -text=Hi -image=missing.png -imagelocale=pics", pressReturnInWindow: true);

            Assert.Equal(0, code);
            // The option is echoed like any other argument.
            Assert.Contains("\"-imagelocale=pics\"", output);
            Assert.EndsWith("EndOfTest\n", output);
        }
    }
}
