/*
 * Exercises a Visual Studio test-type package end to end: loading and saving .tc5test files
 * through its tip, building the TestsConfiguration tree from a tool configuration and writing
 * edits back, the editor pane and its tree control, the adapter's failed run result, the result
 * viewer and the package's service. Every sample file is the same XML, which Sample writes under a
 * chosen name into one temporary folder and loads through a fresh tip. Hand-written
 * ItcIntegrationTest and IVsProject3 implementations feed a configuration in and record OpenItem
 * calls. Private fields, handlers and protected input methods are reached by reflection, so user
 * input can be simulated without real window messages.
 */
using System;
using System.Collections;
using System.ComponentModel.Design;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TestTools.Common;
using Microsoft.VisualStudio.TestTools.Exceptions;
using Microsoft.VisualStudio.TestTools.Execution;
using Microsoft.VisualStudio.TestTools.TestAdapter;
using Microsoft.VisualStudio.TestTools.Tips.TuipPackage;
using Microsoft.VisualStudio.TestTools.Vsip;
using STUNDBLib;
using TestComplete5.VSI.Tests;
using Xunit;

namespace Tests
{
    // The tool's test configuration, faked: a tree of tests with a hash.
    class FakeTest : ItcIntegrationTest
    {
        public string Name { get; set; }
        public string Moniker { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Children starts empty, so ChildCount is 0 for leaves and Find's recursion stops there.
        /// </summary>
        public FakeTest[] Children = new FakeTest[0];
        public int ChildCount { get { return Children.Length; } }
        /// <summary>
        /// get_Child indexes Children directly, so an index out of range throws
        /// IndexOutOfRangeException.
        /// </summary>
        public ItcIntegrationTest get_Child(int index) { return Children[index]; }
    }

    class FakeConfig : ItcTestIntegrationConfig
    {
        public string Hash;
        public FakeTest[] Tests;
        /// <summary>
        /// Hands back whatever Hash holds. ConfigurationComesFromTheToolAndGoesBack changes Hash to
        /// flip the mismatch check.
        /// </summary>
        public string GetConfigHash() { return Hash; }
        public int GetTestCount() { return Tests.Length; }
        public ItcIntegrationTest GetTest(int index) { return Tests[index]; }
        public ItcIntegrationTest GetTestByMoniker(string moniker) { return Find(Tests, moniker); }

        /// <summary>
        /// Depth-first search in pre-order: each node is tested before its children, and a whole
        /// subtree before the next sibling. It returns null when no moniker matches. With the tree
        /// in ConfigurationComesFromTheToolAndGoesBack, "v" is found under "l" before "o" is
        /// checked.
        /// </summary>
        static FakeTest Find(FakeTest[] tests, string moniker)
        {
            foreach (FakeTest t in tests)
            {
                FakeTest found = t.Moniker == moniker ? t : Find(t.Children, moniker);
                if (found != null) return found;
            }
            return null;
        }
    }

    // Visual Studio's project, faked: it records which item it was asked to open.
    class FakeProject : IVsProject3
    {
        /// <summary>
        /// Holds the item id of the last OpenItem call, and 0 until then.
        /// </summary>
        public uint Opened;
        /// <summary>
        /// Starts as a fresh random GUID, so a test can tell that OpenItem replaced it, for example
        /// with Guid.Empty.
        /// </summary>
        public Guid View = Guid.NewGuid();
        public int OpenItem(uint itemid, ref Guid rguidLogicalView, IntPtr punkDocDataExisting, out IVsWindowFrame ppWindowFrame)
        {
            Opened = itemid;
            View = rguidLogicalView;
            ppWindowFrame = null;
            // Returns 0, the COM success code, with no window frame.
            return 0;
        }
        /// <summary>
        /// The remaining members throw NotImplementedException, so the test fails if the code under
        /// test calls any of them.
        /// </summary>
        public int IsDocumentInProject(string a, out int b, VSDOCUMENTPRIORITY[] c, out uint d) { throw new NotImplementedException(); }
        public int GetMkDocument(uint a, out string b) { throw new NotImplementedException(); }
        public int GetItemContext(uint a, out Microsoft.VisualStudio.OLE.Interop.IServiceProvider b) { throw new NotImplementedException(); }
        public int GenerateUniqueItemName(uint a, string b, string c, out string d) { throw new NotImplementedException(); }
        public int AddItem(uint a, VSADDITEMOPERATION b, string c, uint d, string[] e, IntPtr f, VSADDRESULT[] g) { throw new NotImplementedException(); }
        public int RemoveItem(uint a, uint b, out int c) { throw new NotImplementedException(); }
        public int ReopenItem(uint a, ref Guid b, string c, ref Guid d, IntPtr e, out IVsWindowFrame f) { throw new NotImplementedException(); }
        public int AddItemWithSpecific(uint a, VSADDITEMOPERATION b, string c, uint d, string[] e, IntPtr f, uint g, ref Guid h, string i, ref Guid j, VSADDRESULT[] k) { throw new NotImplementedException(); }
        public int OpenItemWithSpecific(uint a, uint b, ref Guid c, string d, ref Guid e, IntPtr f, out IVsWindowFrame g) { throw new NotImplementedException(); }
        public int TransferItem(string a, string b, IVsWindowFrame c) { throw new NotImplementedException(); }
    }

    public class VsiTests
    {
        /// <summary>
        /// One configuration with hash h1. Login holds Valid and Wrong, and Orders is top level
        /// with enabled="False". Wrong's enabled value "yes" is expected to load as disabled.
        /// </summary>
        const string TestFile = @"<TestCompleteTest ProjectFileName=""Orders.pjs"" ClientApplication=""TestExecute"">
  <Configuration Hash=""h1"">
    <Children>
      <Item name=""Login"" description=""Log in"" moniker=""login"" enabled=""True"">
        <Children>
          <Item name=""Valid"" description="""" moniker=""login.valid"" enabled=""True""><Children /></Item>
          <Item name=""Wrong"" description="""" moniker=""login.wrong"" enabled=""yes""><Children /></Item>
        </Children>
      </Item>
      <Item name=""Orders"" description=""Order"" moniker=""orders"" enabled=""False""><Children /></Item>
    </Children>
  </Configuration>
</TestCompleteTest>";

        /// <summary>
        /// Static, so every test in the class shares one folder. The GUID in "N" format (32 hex
        /// digits, no dashes) keeps each run's folder apart.
        /// </summary>
        static readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vsi-tests-" + Guid.NewGuid().ToString("N"))).FullName;

        static ITip Tip()
        {
            // The tip type is read from the package's RegisterTestTypeAttribute and built through
            // a constructor taking one argument, which is passed null.
            RegisterTestTypeAttribute registration = (RegisterTestTypeAttribute)Attribute.GetCustomAttribute(typeof(TestCompletePackage), typeof(RegisterTestTypeAttribute));
            return (ITip)Activator.CreateInstance(registration.TipType, new object[] { null });
        }

        static TestCompleteTest Load(ITip tip, string location)
        {
            ICollection tests = tip.Load(location, new ProjectData(), null);
            // Each file must yield exactly one test element. The closing return null is never
            // reached once Assert.Single has passed.
            Assert.Single(tests);
            foreach (TestCompleteTest test in tests) return test;
            return null;
        }

        static TestCompleteTest Sample(string name)
        {
            // The name becomes the file name, which the load test shows is also the test's Name.
            string location = Path.Combine(folder, name + ".tc5test");
            File.WriteAllText(location, TestFile);
            return Load(Tip(), location);
        }

        [Fact]
        public void TipLoadsTheFileAndSavesItBack()
        {
            ITip tip = Tip();
            TestCompleteTest test = Sample("Login");
            Assert.Equal("Login", test.Name);
            Assert.Equal(Path.Combine(folder, "Login.tc5test"), test.Storage);
            Assert.NotNull(test.ProjectData);
            Assert.Equal("Orders.pjs", test.TestCompleteProjectFile);
            Assert.Equal(TCClientApp.TestExecute, test.ClientApp);
            Assert.Equal("h1", test.Configuration.ConfigHash);
            Assert.Equal(2, test.Configuration.TestsCount);
            TestsConfigurationItem login = test.Configuration[0];
            // Login keeps its attributes: enabled="True" is read as true, and TestsCount is 2 from
            // its two children.
            Assert.Equal(new object[] { "Login", "Log in", "login", true, 2 }, new object[] { login.Name, login.Description, login.Moniker, login.Enabled, login.TestsCount });
            Assert.False(login[1].Enabled);
            Assert.False(test.Configuration[1].Enabled);

            string saved = Path.Combine(folder, "Saved.tc5test");
            // Saving, reloading and saving again must produce identical files, so one round trip
            // loses nothing. The reloaded test takes its name from the new file.
            tip.Save(new ITestElement[] { test }, saved, null);
            TestCompleteTest again = Load(tip, saved);
            Assert.Equal("Saved", again.Name);
            string resaved = Path.Combine(folder, "Resaved.tc5test");
            tip.Save(new ITestElement[] { again }, resaved, null);
            Assert.Equal(File.ReadAllText(saved), File.ReadAllText(resaved));
            // FindTestItemByMoniker returns the very item reached by index, and it also finds
            // nested items.
            Assert.Same(login, test.Configuration.FindTestItemByMoniker("login"));
            Assert.Equal("Wrong", again.Configuration.FindTestItemByMoniker("login.wrong").Name);
            Assert.True(again.Configuration.FindTestItemByMoniker("login.valid").Enabled);
        }

        [Fact]
        public void ProjectFileIsStoredWhileLoadingAndCheckedOtherwise()
        {
            TestCompleteTest test = Sample("Project");
            Assert.Equal("Orders.pjs", test.TestCompleteProjectFile);
            // A project file path that does not exist is rejected with an EqtException naming the
            // file, and the old value stays.
            EqtException e = Assert.Throws<EqtException>(() => test.TestCompleteProjectFile = Path.Combine(folder, "missing.pjs"));
            Assert.Contains("missing.pjs", e.Message);
            Assert.Equal("Orders.pjs", test.TestCompleteProjectFile);
            // With Loading set, the value is stored without that check, so a bare file name is
            // accepted.
            test.Loading = true;
            test.TestCompleteProjectFile = "other.pjs";
            Assert.Equal("other.pjs", test.TestCompleteProjectFile);
            // Making the test read-only is refused with an EqtException.
            Assert.Throws<EqtException>(() => test.ReadOnly = true);
        }

        [Fact]
        public void ConfigurationComesFromTheToolAndGoesBack()
        {
            FakeTest valid = new FakeTest { Name = "Valid", Moniker = "v", Enabled = true };
            FakeTest login = new FakeTest { Name = "Login", Moniker = "l", Description = "Log in", Enabled = true, Children = new[] { valid } };
            FakeTest orders = new FakeTest { Name = "Orders", Moniker = "o" };
            FakeConfig config = new FakeConfig { Hash = "abc", Tests = new[] { login, orders } };
            // TestsConfiguration copies the hash and the nested tree from the tool's
            // configuration. HasActiveTest is true here because Login and Valid are enabled.
            TestsConfiguration configuration = new TestsConfiguration(config);
            Assert.Equal("abc", configuration.ConfigHash);
            Assert.Equal("Valid", configuration[0][0].Name);
            Assert.True(configuration.HasActiveTest());

            configuration[0][0].Enabled = false;
            configuration[1].Enabled = true;
            // Clone is taken after the edits, so it holds them, yet it is separate: disabling
            // copy[0] leaves configuration[0] enabled.
            TestsConfiguration copy = (TestsConfiguration)configuration.Clone();
            // ApplyToConfig writes the edited Enabled values back into the tool's own test
            // objects.
            configuration.ApplyToConfig(config);
            Assert.False(valid.Enabled);
            Assert.True(orders.Enabled);
            copy[0].Enabled = false;
            Assert.True(configuration[0].Enabled);

            TestCompleteTest test = Sample("Hash");
            // The file's hash is h1, so "abc" is a mismatch. Once the hashes match, the result is
            // false even though the file's monikers differ from this tree's.
            Assert.True(test.IsConfigMismatch(config));
            config.Hash = "h1";
            Assert.False(test.IsConfigMismatch(config));
        }

        /// <summary>
        /// Reads a private instance field by name from the runtime type. A wrong name makes
        /// GetField return null, and the call then fails with NullReferenceException.
        /// </summary>
        static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        static void Raise(Control control, string method, EventArgs args)
        {
            // The protected OnXxx methods are looked up on Control, but Invoke dispatches
            // virtually, so the tree list's own overrides handle the simulated input.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { args });
        }

        static int StateImage(TuipEditorControl editor, TreeListNode node)
        {
            GetStateImageEventArgs args = new GetStateImageEventArgs(node);
            // Calls the editor's private GetStateImage handler with a null sender and returns the
            // image index it chose for the node.
            editor.GetType().GetMethod("testTreeList_GetStateImage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, new object[] { null, args });
            return args.NodeImageIndex;
        }

        static TuipEditorWindowPane Editor(TestCompleteTest test)
        {
            // The same attribute as in Tip, read this time for the editor factory type. Passing
            // true allows a non-public constructor.
            RegisterTestTypeAttribute registration = (RegisterTestTypeAttribute)Attribute.GetCustomAttribute(typeof(TestCompletePackage), typeof(RegisterTestTypeAttribute));
            IVsEditorFactory factory = (IVsEditorFactory)Activator.CreateInstance(registration.EditorFactoryType, true);
            IntPtr view, data;
            string caption;
            Guid cmdUI;
            int flags;
            // 0 is the COM success code. The view comes back as an IUnknown pointer, which is
            // turned into the managed pane; the pane then receives the test through LoadTest.
            Assert.Equal(0, factory.CreateEditorInstance(0, test.Storage, null, null, 0, IntPtr.Zero, out view, out data, out caption, out cmdUI, out flags));
            Assert.Equal("TestComplete 5 Test", caption);
            TuipEditorWindowPane pane = (TuipEditorWindowPane)Marshal.GetObjectForIUnknown(view);
            pane.LoadTest(test);
            return pane;
        }

        [Fact]
        public void EditorTogglesTestsAndTheRunnerAndSavesThroughTheTip()
        {
            TestCompleteTest test = Sample("Edited");
            TuipEditorWindowPane pane = Editor(test);
            TuipEditorControl editor = pane.Control;
            using (Form form = new Form())
            {
                form.Controls.Add(editor);
                form.Show();
                // Loading fills the project box and the client radio button from the file, and the
                // refresh button starts disabled.
                Assert.Equal("Orders.pjs", Field<TextBox>(editor, "projectTextBox").Text);
                Assert.True(Field<RadioButton>(editor, "testExecuteRB").Checked);
                Assert.False(Field<Button>(editor, "refreshProjectButton").Enabled);
                TreeList tree = Field<TreeList>(editor, "testTreeView");
                TreeListNode login = tree.Nodes[0];
                // Valid is Login's first child, read through the name column.
                Assert.Equal("Valid", login.Nodes[0].GetValue(Field<DevExpress.XtraTreeList.Columns.TreeListColumn>(editor, "testNameColumn")));

                // Space right after loading toggles the first test, focused from the start, and its subtree.
                Assert.Same(login, tree.FocusedNode);
                // Space sets the subtree to the opposite of the node's own state. The first press
                // disables Login and Valid; the second enables all three, including Wrong, which
                // loaded disabled.
                Raise(tree, "OnKeyDown", new KeyEventArgs(Keys.Space));
                Assert.False(test.Configuration[0].Enabled || test.Configuration[0][0].Enabled);
                Raise(tree, "OnKeyDown", new KeyEventArgs(Keys.Space));
                Assert.True(test.Configuration[0].Enabled && test.Configuration[0][0].Enabled && test.Configuration[0][1].Enabled);

                // A click beside the state image only focuses the row; one on it toggles the subtree.
                Raise(tree, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 100, 2 * 18 + 5, 0));
                // x = 100 lies beside the state image, so Valid stays enabled and only takes
                // focus. x = 5 is on Login's image.
                Assert.True(test.Configuration[0][0].Enabled);
                Assert.Same(login.Nodes[0], tree.FocusedNode);
                Raise(tree, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 18 + 5, 0));
                Assert.Same(login, tree.FocusedNode);
                // That click turns Login's subtree off and marks the editor dirty.
                Assert.False(test.Configuration[0].Enabled);
                Assert.False(test.Configuration[0][0].Enabled);
                Assert.True(editor.IsDirty);

                // Space now acts on Login, which the click focused, and turns it and both children
                // back on.
                Raise(tree, "OnKeyDown", new KeyEventArgs(Keys.Space));
                Assert.True(test.Configuration[0].Enabled);
                Assert.True(test.Configuration[0][1].Enabled);
                // Checking testCompleteRB sets the test's ClientApp at once.
                Field<RadioButton>(editor, "testCompleteRB").Checked = true;
                Assert.Equal(TCClientApp.TestComplete, test.ClientApp);
                // With no node in the tree, Space does nothing.
                tree.Nodes.Clear();
                Raise(tree, "OnKeyDown", new KeyEventArgs(Keys.Space));
            }
            // The form is disposed, but pane.Test still holds the edited test. Saving it through a
            // new tip and reloading shows that the client choice and Wrong's enabled state
            // persisted.
            ITip tip = Tip();
            tip.Save(new ITestElement[] { pane.Test }, test.Storage, null);
            TestCompleteTest saved = Load(tip, test.Storage);
            Assert.Equal(TCClientApp.TestComplete, saved.ClientApp);
            Assert.True(saved.Configuration[0][1].Enabled);
        }

        [Fact]
        public void StateImageShowsCheckedUncheckedOrGrayed()
        {
            TestCompleteTest test = Sample("Images");
            TuipEditorControl editor = Editor(test).Control;
            TreeList tree = Field<TreeList>(editor, "testTreeView");
            TreeListNode login = tree.Nodes[0];
            // As the test name says, 0 is checked, 1 unchecked and 2 grayed. Login is enabled with
            // Valid on and Wrong off, so it gets 2. Enabling Wrong gives 0, and disabling Login
            // gives 1 even though its children are enabled.
            Assert.Equal(2, StateImage(editor, login));
            Assert.Equal(0, StateImage(editor, login.Nodes[0]));
            Assert.Equal(1, StateImage(editor, login.Nodes[1]));
            test.Configuration[0][1].Enabled = true;
            Assert.Equal(0, StateImage(editor, login));
            test.Configuration[0].Enabled = false;
            Assert.Equal(1, StateImage(editor, login));
        }

        [Fact]
        public void AdapterReportsThatTheToolCannotBeActivated()
        {
            TestCompleteTest test = Sample("Run");
            // test.Adapter holds a type name that Type.GetType must resolve, throwing otherwise.
            // The adapter is created allowing a non-public constructor.
            ITestAdapter adapter = (ITestAdapter)Activator.CreateInstance(Type.GetType(test.Adapter, true), true);
            TestRunContext context = new TestRunContext(new RunConfiguration(new TestRun(Guid.NewGuid())));
            adapter.Initialize(context);
            DateTime before = DateTime.UtcNow;
            // Run is expected to finish with a failed result rather than throw when the tool can't
            // be activated, and to copy the error text into StdErr.
            adapter.Run(test, context);
            TestCompleteResult result = Assert.IsType<TestCompleteResult>(context.Result);
            Assert.Equal(TestOutcome.Failed, result.Outcome);
            Assert.Equal(result.ErrorMessage, result.StdErr);
            Assert.Contains("activation", result.ErrorMessage);
            // The result carries the context's run id, start and end times taken during Run in
            // order, a positive duration and the same test instance.
            Assert.Equal(context.RunConfig.TestRun.Id, result.RunId);
            Assert.True(result.StartTime >= before && result.EndTime >= result.StartTime);
            Assert.True(result.Duration > TimeSpan.Zero);
            Assert.Same(test, result.Test);
            // Stopping and aborting after the run has finished must not throw.
            adapter.StopTestRun();
            adapter.AbortTestRun();
        }

        [Fact]
        public void ResultViewerLoadsTheResultLog()
        {
            string log = Path.Combine(folder, "log.mht");
            File.WriteAllText(log, "<html>log</html>");
            TestCompleteResult result = new TestCompleteResult(new ComputerInfo("here"), Guid.NewGuid(), Sample("View"));
            // A new result has an empty file name, and the viewer is invoked with it without
            // throwing.
            Assert.Equal("", result.ResultFileName);
            new TestCompleteTuip(null).InvokeResultViewer(result);
            // The source log is deleted right after ResultFileName is set, yet the loaded copy
            // still reads the original text and result's name still ends in .mht. So the
            // assignment takes the file's content at that moment.
            result.ResultFileName = log;
            File.Delete(log);
            TestCompleteResultViewHost host = new TestCompleteResultViewHost();
            // The host's window is its result control itself.
            Assert.Same(host.ResultControl, host.Window);
            host.ResultControl.LoadResult(result);
            // LoadResult keeps a separate copy that has the same Id.
            Assert.NotSame(result, host.ResultControl.Result);
            Assert.Equal(result.Id, host.ResultControl.Result.Id);
            Assert.Equal("<html>log</html>", File.ReadAllText(host.ResultControl.Result.ResultFileName));
            Assert.Equal(".mht", Path.GetExtension(result.ResultFileName));
        }

        [Fact]
        public void TuipOpensTheTestFileAndForgetsClosedResults()
        {
            FakeProject project = new FakeProject();
            TestCompleteTuip tuip = new TestCompleteTuip(null);
            // The UIBlob carries the project and item id 7. InvokeEditor is expected to open that
            // item with Guid.Empty as the logical view.
            tuip.InvokeEditor(new UIBlob(project, 7), Sample("Open"));
            Assert.Equal(7u, project.Opened);
            Assert.Equal(Guid.Empty, project.View);

            TestCompleteResult result = new TestCompleteResult(new ComputerInfo("here"), Guid.NewGuid(), Sample("Closed"));
            // resultWindowMapping is a static Hashtable keyed by result Id and shared by all
            // TestCompleteTuip instances. The test seeds an entry with any value and expects
            // CloseResultViewer to remove it.
            Hashtable windows = (Hashtable)typeof(TestCompleteTuip).GetField("resultWindowMapping", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            windows[result.Id] = 3;
            tuip.CloseResultViewer(result);
            Assert.False(windows.ContainsKey(result.Id));
        }

        [Fact]
        public void PackageServesTheTuipForItsService()
        {
            // The package names TestCompleteTest as the test type for its service.
            // OnCreateService, called with a null container, returns a TestCompleteTuip for that
            // service type and null for an unrelated type such as string.
            ProvideServiceForTestTypeAttribute service = (ProvideServiceForTestTypeAttribute)Attribute.GetCustomAttribute(typeof(TestCompletePackage), typeof(ProvideServiceForTestTypeAttribute));
            Assert.Equal(typeof(TestCompleteTest), service.TestType);
            TestCompletePackage package = new TestCompletePackage();
            MethodInfo create = typeof(TestCompletePackage).GetMethod("OnCreateService", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.IsType<TestCompleteTuip>(create.Invoke(package, new object[] { null, service.ServiceType }));
            Assert.Null(create.Invoke(package, new object[] { null, typeof(string) }));
        }
    }
}
