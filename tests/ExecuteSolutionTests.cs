using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Win32;
using TC5;
using Xunit;

namespace Tests
{
    // Registers the tool's stand-in through stubs/TestTool/register-tool.sh into a registry folder of
    // this test run, before the process first reads the registry.
    public class ToolRegistration
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so every test run gets its own
        /// folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "tc5-tests-" + Guid.NewGuid().ToString("N"));

        public ToolRegistration()
        {
            // Mono keeps its emulated registry in the folder this variable names, so
            // Registry.LocalMachine in these tests reads and writes under Root/registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            // Climbs four folders from the test output directory to reach the script; if the
            // output folder's depth changes, this path breaks.
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/TestTool/register-tool.sh"));
            // Both paths are quoted so a temp path with spaces reaches the script as one argument;
            // the script installs the tool under Root/tool.
            Process p = Process.Start(new ProcessStartInfo("bash", "\"" + script + "\" \"" + Path.Combine(Root, "tool") + "\"") { UseShellExecute = false });
            p.WaitForExit();
            // A non-zero exit fails the fixture, and with it every test in the class.
            Assert.Equal(0, p.ExitCode);
        }
    }

    class BuildEngine : IBuildEngine
    {
        /// <summary>
        /// Events are kept in the order they were logged; tests read the last entry for the task's
        /// verdict.
        /// </summary>
        public readonly List<string> Events = new List<string>();
        public void LogErrorEvent(BuildErrorEventArgs e) { Events.Add("error: " + e.Message); }
        public void LogWarningEvent(BuildWarningEventArgs e) { Events.Add("warning: " + e.Message); }
        public void LogMessageEvent(BuildMessageEventArgs e) { Events.Add(e.Message); }
        public void LogCustomEvent(CustomBuildEventArgs e) { }
        public bool BuildProjectFile(string f, string[] t, System.Collections.IDictionary p, System.Collections.IDictionary o) { return false; }
        public bool ContinueOnError { get { return false; } }
        public int LineNumberOfTaskNode { get { return 0; } }
        public int ColumnNumberOfTaskNode { get { return 0; } }
        public string ProjectFileOfTaskNode { get { return "test.proj"; } }
    }

    public class ExecuteSolutionTests : IClassFixture<ToolRegistration>
    {
        /// <summary>
        /// Holds RootDir, the install folder the executor looks up; two tests remove or change it.
        /// </summary>
        const string SetupKey = "SOFTWARE\\FensaRex\\Test Complete\\5.0\\Setup";
        readonly ToolRegistration tool;
        readonly string solution;

        public ExecuteSolutionTests(ToolRegistration tool)
        {
            this.tool = tool;
            // xunit makes a new instance for each test, so suite.pjs is rewritten before each one.
            solution = Path.Combine(tool.Root, "suite.pjs");
            File.WriteAllText(solution, "suite header\nline two\n");
        }

        ExecuteSolution Task(BuildEngine engine, string solutionFile)
        {
            ExecuteSolution task = new ExecuteSolution();
            task.BuildEngine = engine;
            task.SolutionFile = solutionFile;
            return task;
        }

        [Fact]
        public void RunsTheSolutionAndReplaysTheToolOutput()
        {
            BuildEngine engine = new BuildEngine();
            ExecuteSolution task = Task(engine, solution);
            task.LogFile = Path.Combine(tool.Root, "run.log");
            task.AdditionalOptions = "/p:Suite /t:All";
            // On success both Execute and Succeeded are true, the tool's output is logged as a
            // message, and "Execution succeeded" is logged last.
            Assert.True(task.Execute());
            Assert.True(task.Succeeded);
            Assert.Contains("TestComplete: ran suite (2 line(s), first: suite header), options: /p:Suite /t:All", engine.Events);
            Assert.Equal("Execution succeeded", engine.Events[engine.Events.Count - 1]);
            Assert.StartsWith("TestComplete: ran suite", File.ReadAllText(task.LogFile));
        }

        [Fact]
        public void AFailingRunFailsTheBuildOrOnlyWarns()
        {
            BuildEngine engine = new BuildEngine();
            // A solution that does not exist makes the tool fail; by default Execute returns false
            // and the failure is logged as an error.
            ExecuteSolution task = Task(engine, Path.Combine(tool.Root, "missing.pjs"));
            Assert.False(task.Execute());
            Assert.False(task.Succeeded);
            Assert.Equal("error: Execution failed", engine.Events[engine.Events.Count - 1]);

            engine = new BuildEngine();
            task = Task(engine, Path.Combine(tool.Root, "missing.pjs"));
            // With StopIfFail false, Execute returns true so the build goes on, but Succeeded
            // stays false and the failure is logged as a warning.
            task.StopIfFail = false;
            Assert.True(task.Execute());
            Assert.False(task.Succeeded);
            Assert.Equal("warning: Execution failed", engine.Events[engine.Events.Count - 1]);
        }

        [Fact]
        public void GUIInteractiveFalsePicksTheOtherEdition()
        {
            // Passing false to TCPath selects TestExecute.exe under the install folder's bin.
            Assert.EndsWith("\\bin\\TestExecute.exe", TCExecutor.TCPath(false));
            TCExecutor executor = new TCExecutor(solution, "", null, false);
            Assert.True(executor.Execute());
            // The executor's Log holds exactly one entry, the output of the TestExecute edition.
            Assert.StartsWith("TestExecute: ran suite", Assert.Single(executor.Log).Message);
        }

        [Fact]
        public void WithoutARegistryEntryNothingStarts()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(SetupKey, true);
            string root = (string)key.GetValue("RootDir");
            // With the Setup key gone, TCPath gives "", and Execute fails without logging anything
            // or creating the log file.
            Registry.LocalMachine.DeleteSubKeyTree(SetupKey);
            try
            {
                Assert.Equal("", TCExecutor.TCPath(true));
                TCExecutor executor = new TCExecutor(solution, "", Path.Combine(tool.Root, "none.log"), true);
                Assert.False(executor.Execute());
                Assert.Empty(executor.Log);
                Assert.False(File.Exists(Path.Combine(tool.Root, "none.log")));
            }
            finally
            {
                // CreateSubKey makes the key again so the next tests find the tool.
                Registry.LocalMachine.CreateSubKey(SetupKey).SetValue("RootDir", root);
            }
        }

        [Fact]
        public void AToolThatCannotStartIsLoggedAsAnError()
        {
            // CreateSubKey opens the existing key for writing, so RootDir can be read and then
            // changed.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(SetupKey);
            string root = (string)key.GetValue("RootDir");
            // The folder named here is never created, so the tool cannot start; the test expects
            // exactly two error events.
            key.SetValue("RootDir", Path.Combine(tool.Root, "not installed"));
            try
            {
                BuildEngine engine = new BuildEngine();
                Assert.False(Task(engine, solution).Execute());
                Assert.Equal(2, engine.Events.FindAll(e => e.StartsWith("error: ")).Count);
            }
            finally
            {
                key.SetValue("RootDir", root);
            }
        }
    }
}
