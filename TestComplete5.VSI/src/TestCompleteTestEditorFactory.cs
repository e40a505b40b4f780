using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TestTools.Tips.TuipPackage;
using Microsoft.VisualStudio.TestTools.Vsip;

namespace TestComplete5.VSI.Tests
{
    /////////////////////////////////////////////////////////////
    /// <summary>
    ///  This class defines the implementation of the TestCompleteTestEditorFactory,
    /// which creates the editor window pane for TestCompleteTest files and
    /// supplies the caption that appears on TestCompleteTest Editor.
    /// </summary>
	/////////////////////////////////////////////////////////
	[Guid("5B44F481-7575-4938-A523-A25EEAD21A0D")]
	internal class TestCompleteTestEditorFactory : EditorFactory
	{
		/////////////////////////////////////////////
		/// <summary>
		/// This property is used by EditorFactory to get the caption of the editor.
		/// </summary>
		/// <remarks>
		/// It is used to set the document name, as well as the editor caption 
		/// if it's different than the name.
		/// </remarks>
		/////////////////////////////////////////////
		protected override string EditorCaption
		{
			get { return TestCompleteConsts.TestEditorCaption; } 
		}


		/////////////////////////////////////////////
		/// <summary>
		/// This property is used by EditorFactory to get the guid of the 
		/// command UI
		/// </summary>
		/////////////////////////////////////////////
		protected override Guid GuidCmdUI
		{			   
			// Guid.Empty means no command UI context is associated with the editor.
			get { return Guid.Empty; }
		}

		///////////////////////////////////////////////////////////////
		/// <summary>
		/// Creates an instance of the TestCompleteTestEditorControl
		/// </summary>
		/// <returns>Instance of a TuipEditorWindowPane object.</returns>
		/////////////////////////////////////////////////////////////// 
		protected override WindowPane CreateEditor(string monikerDocument)
		{
			// The control and the pane use the same VSServiceProvider.
			TestCompleteTestEditorControl ctrl = new TestCompleteTestEditorControl(VSServiceProvider);
            // The pane is identified by this factory's Guid attribute, so changing that Guid also
            // changes which editor the pane reports.
            return new TuipEditorWindowPane(typeof(TestCompleteTestEditorFactory).GUID, ctrl, VSServiceProvider);
		}
	}
}
