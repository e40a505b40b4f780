// Stand-in for Visual Studio's test framework (namespaces Microsoft.VisualStudio.TestTools.*), part
// of the host and not served: only the members that TestComplete5.VSI calls, doing their plain work.
using System;
using System.Collections;

namespace Microsoft.VisualStudio.TestTools.Common
{
    public interface ITestElement
    {
        string Name { get; set; }
        string Storage { get; set; }
        ProjectData ProjectData { get; set; }
    }

    [Serializable]
    public class TestType
    {
        private readonly Guid id;
        public TestType(Guid id) { this.id = id; }
        public Guid Id { get { return id; } }
    }

    [Serializable]
    public abstract class TestElement : ITestElement
    {
        // The element's identity, kept by copies.
        protected Guid m_id = Guid.NewGuid();
        private string name;
        private string description;
        private string storage;
        [NonSerialized]
        private ProjectData projectData;

        protected TestElement(string name, string description)
        {
            this.name = name;
            this.description = description;
        }

        protected TestElement(TestElement copy)
        {
            m_id = copy.m_id;
            name = copy.name;
            description = copy.description;
            storage = copy.storage;
            projectData = copy.projectData;
        }

        public string Name { get { return name; } set { name = value; } }
        public string Description { get { return description; } }
        public string Storage { get { return storage; } set { storage = value; } }
        public ProjectData ProjectData { get { return projectData; } set { projectData = value; } }

        public abstract bool ReadOnly { get; set; }
        public abstract TestType TestType { get; }
        public abstract string Adapter { get; }
        public abstract bool CanBeAggregated { get; }
        public abstract string ControllerPlugin { get; }
        public abstract object Clone();
    }

    // The project a test file belongs to.
    public class ProjectData { }

    public interface IWarningHandler { }

    // The test management interface handed to a TIP.
    public interface ITmi { }

    public interface IRunConfigurationCustomEditor { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PersistenceElementNameAttribute : Attribute
    {
        public PersistenceElementNameAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public sealed class ComputerInfo
    {
        public ComputerInfo(string machineName) { MachineName = machineName; }
        public string MachineName { get; private set; }
    }

    public enum TestOutcome
    {
        Failed = 1,
        Completed = 10,
    }

    [Serializable]
    public class TestResultMessage
    {
        private Guid id = Guid.NewGuid();

        protected TestResultMessage() { }
        protected TestResultMessage(TestResultMessage copy) { id = copy.id; }

        public Guid Id { get { return id; } }
    }

    [Serializable]
    public class TestResult : TestResultMessage
    {
        [NonSerialized]
        private ITestElement test;

        protected TestResult() { }

        public TestResult(ComputerInfo computerInfo, Guid runId, ITestElement test)
        {
            ComputerName = computerInfo.MachineName;
            RunId = runId;
            this.test = test;
        }

        protected TestResult(TestResult copy) : base(copy)
        {
            test = copy.test;
            ComputerName = copy.ComputerName;
            RunId = copy.RunId;
            StartTime = copy.StartTime;
            EndTime = copy.EndTime;
            Duration = copy.Duration;
            Outcome = copy.Outcome;
            ErrorMessage = copy.ErrorMessage;
            StdErr = copy.StdErr;
        }

        public ITestElement Test { get { return test; } }
        public string ComputerName { get; private set; }
        public Guid RunId { get; private set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public TimeSpan Duration { get; set; }
        public TestOutcome Outcome { get; set; }
        public string ErrorMessage { get; set; }
        public string StdErr { get; set; }

        public virtual object Clone() { return new TestResult(this); }
    }

    // A test tool's implementation of one test type: it loads and saves that type's test files.
    public interface ITip : IDisposable
    {
        TestType TestType { get; }
        ICollection Load(string location, ProjectData projectData, IWarningHandler warningHandler);
        void Save(ITestElement[] tests, string location, ProjectData projectData);
        TestResult MergeResults(TestResult inMemory, TestResultMessage fromTheWire);
        void Unload(string location, IWarningHandler warningHandler);
        void Reset();
        void BeforeRemoveTestRun(Guid runId);
    }

    public class TestRun
    {
        public TestRun(Guid id) { Id = id; }
        public Guid Id { get; private set; }
    }

    public class RunConfiguration
    {
        public RunConfiguration(TestRun testRun) { TestRun = testRun; }
        public TestRun TestRun { get; private set; }
    }
}

namespace Microsoft.VisualStudio.TestTools.Exceptions
{
    public class EqtException : Exception
    {
        public EqtException(string message) : base(message) { }
    }
}

namespace Microsoft.VisualStudio.TestTools.Execution
{
    using Microsoft.VisualStudio.TestTools.Common;

    // Objects shared by the parts of one test run, by name.
    public class RunContextVariables
    {
        private readonly Hashtable objects = new Hashtable();
        public void AddObject(string name, object value) { objects[name] = value; }
        public object GetObject(string name) { return objects[name]; }
    }

    public interface IRunContext
    {
        RunConfiguration RunConfig { get; }
        RunContextVariables RunContextVariables { get; }
    }

    public interface ITestResultSink
    {
        void AddResult(TestResult result);
    }

    public interface ITestContext
    {
        ITestResultSink ResultSink { get; }
    }

    // The execution engine's context for a run: its configuration and variables, and the last result
    // an adapter added.
    public class TestRunContext : IRunContext, ITestContext, ITestResultSink
    {
        private readonly RunConfiguration runConfig;
        private readonly RunContextVariables variables = new RunContextVariables();

        public TestRunContext(RunConfiguration runConfig) { this.runConfig = runConfig; }

        public RunConfiguration RunConfig { get { return runConfig; } }
        public RunContextVariables RunContextVariables { get { return variables; } }
        public ITestResultSink ResultSink { get { return this; } }
        public TestResult Result { get; private set; }
        public void AddResult(TestResult result) { Result = result; }
    }
}

namespace Microsoft.VisualStudio.TestTools.TestAdapter
{
    using Microsoft.VisualStudio.TestTools.Common;
    using Microsoft.VisualStudio.TestTools.Execution;

    public interface ITestAdapter
    {
        void Initialize(IRunContext runContext);
        void ReceiveMessage(object obj);
        void PreTestRunFinished(IRunContext runContext);
        void Run(ITestElement testElement, ITestContext testContext);
        void Cleanup();
        void StopTestRun();
        void AbortTestRun();
        void PauseTestRun();
        void ResumeTestRun();
    }
}
