using System;
using System.Collections;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml.Schema;
using System.Collections.Generic;
using TestComplete5.VSI.Properties;
using Microsoft.VisualStudio.TestTools.Vsip;
using Microsoft.VisualStudio.TestTools.Common;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using DevExpress.XtraTreeList.Nodes;
using Microsoft.VisualStudio.OLE.Interop;
using System.Globalization;

namespace TestComplete5.VSI.Tests
{
	public class TestCompleteTuip : BaseTuip, STestCompleteTestService
	{
		/// <summary>
		/// Static, so every Tuip instance shares it. It maps a result Id to a tool-window instance
		/// id, which makes reopening the same result reuse the same window.
		/// </summary>
		private static Hashtable resultWindowMapping = new Hashtable();
		/// <summary>
		/// Ids only ever grow: the first window is 0, the next 1, and so on. A removed mapping does
		/// not return its number, so reopening a closed result gets a new id.
		/// </summary>
		private static int idNext = 0; 
		
		/////////////////////////////////////////////////////
		/// <summary>
		/// Initializes a new instance of the TestCompleteTuip class.
		/// </summary>
		/// <param name="serviceProvider"> The service provider who owns the 
		///                                 service container.
		/// </param>
		/////////////////////////////////////////////////////
		public TestCompleteTuip(System.IServiceProvider serviceProvider) : base(serviceProvider)
		{
		}

		/////////////////////////////////////////////////////
		/// <summary>
		/// Implementation of BaseTuip.InvokeEditor
		/// This method opens the test file in its editor.
		/// </summary>
		/// <param name="uiBlob">The UIBlob with the project item of the test.</param>
		/// <param name="test">The test</param>
		/////////////////////////////////////////////////////
		public override void InvokeEditor(UIBlob uiBlob, ITestElement test)
        {
			// open filename in VS
			IVsProject3 vsobj = uiBlob.VSHierarchy as IVsProject3;
			IVsWindowFrame wf;
			Guid logicalViewEditor = System.Guid.Empty;
			// An empty logical-view Guid asks for the item's primary view.
			vsobj.OpenItem(uiBlob.ItemId, ref logicalViewEditor, IntPtr.Zero, out wf );
        }

		/////////////////////////////////////////////////////
		/// <summary>
		/// Implementation of BaseTuip.InvokeResultViewer
		/// This method anchors a new TestCompleteResultViewHost tool window
		/// for the TestComplete5 test type. 
		/// </summary>
		/////////////////////////////////////////////////////
		public override void InvokeResultViewer(TestResultMessage result)
		{
			TestCompleteResult tcResult = result as TestCompleteResult;
			// Results of any other type are ignored.
			if ( tcResult == null ) return;

			// A result with no saved log has ResultFileName "", for which File.Exists returns
			// false, so no window is opened.
			if ( ! File.Exists(tcResult.ResultFileName) ) return;

			int id;
			if ( resultWindowMapping.ContainsKey(result.Id) )
			{
				// The Hashtable stores the id as a boxed int. It is read back through its string
				// form with the invariant culture.
				id = int.Parse(resultWindowMapping[result.Id].ToString(), CultureInfo.InvariantCulture);
			} else
			{
				id = idNext++;
			}
			
			// Passing true creates the window when none exists yet for this id.
			ToolWindowPane pane = TestCompletePackage.Instance.FindToolWindow(typeof(TestCompleteResultViewHost), id, true);

			TestCompleteResultViewHost defaultHost = pane as TestCompleteResultViewHost;
			defaultHost.ResultControl.LoadResult(tcResult);
			((IVsWindowFrame)defaultHost.Frame).SetProperty((int)__VSFPROPID.VSFPROPID_Caption, tcResult.Test.Name);
			((IVsWindowFrame)defaultHost.Frame).Show();
			
			// The mapping is recorded only after the window is shown; if loading throws first, the
			// id is used up but not stored.
			if ( !resultWindowMapping.ContainsKey(result.Id) )
			{
				resultWindowMapping.Add(result.Id, id);
			}
		}

		/////////////////////////////////////////////////////
		/// <summary>
		/// Implementation of BaseTuip.CloseResultViewer
		/// This method forgets the tool window mapped to the result.
		/// </summary>
		/////////////////////////////////////////////////////
		public override void CloseResultViewer(TestResultMessage result)
		{
			// Only forgets the mapping; the tool window itself is not closed here.
			resultWindowMapping.Remove(result.Id);
		}

		/////////////////////////////////////////////////////
		/// <summary>
		/// No custom run configuration editor is provided.
		/// </summary>
		/////////////////////////////////////////////////////
		public override IRunConfigurationCustomEditor RunConfigurationEditor
		{
			get{return null;}
		}
	}
}
