/*
 * WinForms user control holding a docked WebBrowser that displays a TestComplete result.
 * LoadResult keeps a Clone() of the result and points the browser at its result file name. The
 * control is created and exposed by the result tool window host.
 */
using System;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms;
using Microsoft.VisualStudio.TestTools.Common;

namespace TestComplete5.VSI.Tests
{
    public class TestCompleteResultViewControl : System.Windows.Forms.UserControl
    {
        private System.Windows.Forms.WebBrowser resultBrowser;
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        TestCompleteResult m_result;
        internal TestCompleteResultViewControl()
        {
            //
            // Required for Windows.Forms Class Composition Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// The service provider is the package singleton, not a per-control site.
        /// </summary>
        protected IServiceProvider VSServiceProvider
        {
            get { return TestCompletePackage.Instance; }
        }

        internal TestCompleteResult Result
        {
            get { return m_result; }
        }

        /// <summary>
        /// Throws on null before storing anything, so Result keeps its previous value.
        /// </summary>
        internal void LoadResult(TestCompleteResult result)
        {
            if (result == null) throw new ArgumentNullException("result");
            m_result = (TestCompleteResult)result.Clone();
            string fileName = m_result.ResultFileName;
            // Backslashes are doubled before building the Uri; for example, C:\r\a.htm becomes
            // C:\\r\\a.htm.
            resultBrowser.Url = new System.Uri(fileName.Replace("\\", "\\\\"));
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.resultBrowser = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // webBrowser
            // 
            this.resultBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.resultBrowser.Location = new System.Drawing.Point(0, 0);
            this.resultBrowser.Name = "webBrowser";
            this.resultBrowser.Size = new System.Drawing.Size(292, 266);
            this.resultBrowser.TabIndex = 0;
            // 
            // TestCompleteResultViewControl
            // 
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.Controls.Add(this.resultBrowser);
            this.Name = "TestComplete Results";
            this.ResumeLayout(false);
        }
        #endregion
        /// <summary>
        /// Disposes the designer container only on an explicit Dispose, not during finalization.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
