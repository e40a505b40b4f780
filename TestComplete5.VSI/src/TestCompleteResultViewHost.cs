/*
 * Visual Studio tool window pane whose window is the result view control, which is created on
 * first access.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms;

namespace TestComplete5.VSI.Tests
{
    [Guid("B39CFF9B-BA5F-4392-89F3-CC0F8C48FAE7")]
    public class TestCompleteResultViewHost : ToolWindowPane
    {
        TestCompleteResultViewControl resultControl;
        /// <summary>
        /// The package singleton is passed to the base pane as its service provider.
        /// </summary>
        public TestCompleteResultViewHost() : base(TestCompletePackage.Instance)
        {
        }

        public override IWin32Window Window
        {
            get { return ResultControl; }
        }

        /// <summary>
        /// Creates the control the first time it is requested, either by the shell through Window
        /// or by code loading a result, and returns that same instance afterward.
        /// </summary>
        public TestCompleteResultViewControl ResultControl
        {
            get
            {
                if (resultControl == null)
                {
                    resultControl = new TestCompleteResultViewControl();
                }
                return resultControl;
            }
        }
    }
}
