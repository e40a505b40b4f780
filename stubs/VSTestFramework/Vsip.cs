// Stand-in for Visual Studio's test framework, the parts that live in the IDE: the test type's
// registration attributes, the base of a test type's UI service (Tuip), and the editor factory,
// pane and control base classes. Only the members that TestComplete5.VSI calls.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TestTools.Common;
using OleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace Microsoft.VisualStudio.TestTools.Vsip
{
    // Registers a test type with its TIP, editor factory, file extensions, icons and names.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RegisterTestTypeAttribute : Attribute
    {
        public RegisterTestTypeAttribute(Type testType, Type tipType, Type editorFactoryType, int priority,
            string[] extensions, int[] iconResourceIds, int nameResourceId, int editorCaptionResourceId)
        {
            TestType = testType;
            TipType = tipType;
            EditorFactoryType = editorFactoryType;
            Extensions = extensions;
        }

        public Type TestType { get; private set; }
        public Type TipType { get; private set; }
        public Type EditorFactoryType { get; private set; }
        public string[] Extensions { get; private set; }
    }

    // Links a test type to the service that implements its UI (the Tuip).
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideServiceForTestTypeAttribute : Attribute
    {
        public ProvideServiceForTestTypeAttribute(Type testType, Type serviceType)
        {
            TestType = testType;
            ServiceType = serviceType;
        }

        public Type TestType { get; private set; }
        public Type ServiceType { get; private set; }
    }

    // The project item a test stands in.
    public class UIBlob
    {
        public UIBlob(object hierarchy, uint itemId)
        {
            VSHierarchy = hierarchy;
            ItemId = itemId;
        }

        public object VSHierarchy { get; private set; }
        public uint ItemId { get; private set; }
    }

    public abstract class BaseTuip
    {
        protected BaseTuip(IServiceProvider serviceProvider) { ServiceProvider = serviceProvider; }

        protected IServiceProvider ServiceProvider { get; private set; }

        public abstract void InvokeEditor(UIBlob uiBlob, ITestElement test);
        public abstract void InvokeResultViewer(TestResultMessage result);
        public abstract void CloseResultViewer(TestResultMessage result);
        public abstract IRunConfigurationCustomEditor RunConfigurationEditor { get; }
    }
}

namespace Microsoft.VisualStudio.TestTools.Tips.TuipPackage
{
    // Creates a test type's editor when the IDE opens one of its files.
    public abstract class EditorFactory : IVsEditorFactory
    {
        protected OleServiceProvider VSServiceProvider { get; private set; }
        protected abstract string EditorCaption { get; }
        protected abstract Guid GuidCmdUI { get; }
        protected abstract WindowPane CreateEditor(string monikerDocument);

        public int SetSite(OleServiceProvider psp)
        {
            VSServiceProvider = psp;
            return VSConstants.S_OK;
        }

        // The pane is both the document's view and its data.
        public int CreateEditorInstance(uint grfCreateDoc, string pszMkDocument, string pszPhysicalView, IVsHierarchy pvHier, uint itemid,
            IntPtr punkDocDataExisting, out IntPtr ppunkDocView, out IntPtr ppunkDocData, out string pbstrEditorCaption, out Guid pguidCmdUI, out int pgrfCDW)
        {
            WindowPane pane = CreateEditor(pszMkDocument);
            ppunkDocView = Marshal.GetIUnknownForObject(pane);
            ppunkDocData = Marshal.GetIUnknownForObject(pane);
            pbstrEditorCaption = EditorCaption;
            pguidCmdUI = GuidCmdUI;
            pgrfCDW = 0;
            return VSConstants.S_OK;
        }

        public int MapLogicalView(ref Guid rguidLogicalView, out string pbstrPhysicalView)
        {
            pbstrPhysicalView = null;
            return rguidLogicalView == Guid.Empty ? VSConstants.S_OK : VSConstants.E_NOTIMPL;
        }

        public int Close() { return VSConstants.S_OK; }
    }

    // Base of a test type's editor: holds the test being edited and whether it has changed.
    public abstract class TuipEditorControl : UserControl
    {
        protected TuipEditorControl(OleServiceProvider serviceProvider) { }

        public abstract string FileExtension { get; }
        public abstract string FilterName { get; }
        public bool IsDirty { get; private set; }
        protected ITestElement TestInEditing { get; private set; }

        protected virtual void LoadTest(ITestElement test)
        {
            TestInEditing = test;
            IsDirty = false;
        }

        protected virtual void HandleChange() { IsDirty = true; }

        internal void Load(ITestElement test) { LoadTest(test); }
        internal ITestElement Test { get { return TestInEditing; } }
    }

    // The document window of a test editor.
    public class TuipEditorWindowPane : WindowPane
    {
        private readonly TuipEditorControl control;

        public TuipEditorWindowPane(Guid editorFactoryGuid, TuipEditorControl control, OleServiceProvider serviceProvider) : base(null)
        {
            EditorFactoryGuid = editorFactoryGuid;
            this.control = control;
        }

        public Guid EditorFactoryGuid { get; private set; }
        public override IWin32Window Window { get { return control; } }

        public TuipEditorControl Control { get { return control; } }
        public ITestElement Test { get { return control.Test; } }
        public void LoadTest(ITestElement test) { control.Load(test); }
    }
}
