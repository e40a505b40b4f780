using System;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using TestComplete5.VSI.Properties;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TestTools.Common;
using Microsoft.VisualStudio.TestTools.Vsip;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TestTools.Tips.TuipPackage;

#region TestCompletePackage class
//************************************************************************

namespace TestComplete5.VSI.Tests
{ 
	/////////////////////////////////////////////////////////////////////////////
	/// <summary>
	///  TestCompletePackage will register the TestCompleteTest test type. 
	///  The TestComplete 5 TIP is linked to the TestCompleteTest test type 
	///  by specifying the TIP type in RegisterTestTypeAttribute. 
	/// 
	/// The test type is linked to a service implementing an instance 
	/// of the ITuip interface, using the ProvideServiceForTestType attribute. 
	/// 
	/// This package object is created when the user first selects 
	/// the TestComplete 5 test type or attempts to run a test 
	/// with the TestComplete 5 test type. 
	/// </summary>
	/////////////////////////////////////////////////////////////////////////////

	//////////////////////////////////////////////////////////
	// This attribute is used by regpkg to register this class as a package
	// The package guid identifies this package
	//////////////////////////////////////////////////////////
	[DefaultRegistryRoot(TestCompleteConsts.DefaultRegistryRoot)]
	[Guid("C126546F-56CF-420e-B16F-9A7E7B2079B7")] // Do not change the Guid value, other add-ons will need this value when extending your test type
	
	//////////////////////////////////////////////////////////
	// This attribute registers your tip as the tip for this type
	// The editor factory that creates the editor for this test type
	// The extensions for the test type
	// Images for the test type
	// And the resource ids of the test name and editor caption
	//////////////////////////////////////////////////////////
	[RegisterTestType(typeof(TestCompleteTest), typeof(TestCompleteTip), typeof(TestCompleteTestEditorFactory),
		100, new string[] { TestCompleteConsts.TestFileExtension},
		new int[]{TestCompleteResource.TestIcon},
		TestCompleteResource.TestName, TestCompleteResource.TestEditorCaption)]

	//////////////////////////////////////////////////////////
	// Defines additional registration requirements for your test type
	// Tool Window - tells the IDE that the test type has a result window
	//////////////////////////////////////////////////////////
	[ProvideToolWindow(typeof(TestCompleteResultViewHost), Orientation=ToolWindowOrientation.Left, Style=VsDockStyle.MDI)]
	[ProvideServiceForTestType(typeof(TestCompleteTest), typeof(STestCompleteTestService))]
	[ProvideLoadKey("standard", "5", "testcomplete", "FensaRex", TestCompleteResource.PackageLoadKey)]
	public class TestCompletePackage : Package
	{
		// Set in Initialize and read by TestCompleteTuip to find result windows. It stays null
		// until the IDE has initialized the package.
		private static TestCompletePackage instance;

	 
		//////////////////////////////////////////////////////////////////////
		// Constructor
		//////////////////////////////////////////////////////////////////////
		public TestCompletePackage() : base()
		{
		}

		//////////////////////////////////////////////////////////////////////
		// Initializes the package
		//////////////////////////////////////////////////////////////////////
		protected override void Initialize()
		{
			base.Initialize();
			// Must be assigned before the service can be requested, because the Tuip it creates
			// calls Instance.FindToolWindow.
			instance = this;

			// A missing IServiceContainer makes the next line throw NullReferenceException.
			IServiceContainer sc = this.GetService(typeof(IServiceContainer)) as IServiceContainer;
			ServiceCreatorCallback cb = new ServiceCreatorCallback(OnCreateService);
			// The callback defers creating TestCompleteTuip until the service is first asked for.
			// Passing true promotes the service to the parent container, so callers outside this
			// package can query it.
			sc.AddService(typeof(STestCompleteTestService), cb, true);

			TestCompleteTestEditorFactory editorFactory = new TestCompleteTestEditorFactory();
			// Needed for .tc5test files to open in an editor. The factory type here must be the
			// same one named in RegisterTestType.
			RegisterEditorFactory(editorFactory);
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		 
		//////////////////////////////////////////////////////////////////////
		// This method can be used to retrieve an instance of the TestCompletePackage
		//////////////////////////////////////////////////////////////////////
		public static TestCompletePackage Instance
		{
			// Returns null if read before Initialize has run.
			get
			{
				return instance;
			}
		}

		//////////////////////////////////////////////////////////////////////
		// This method is a service creator callback. It will return an object of the
		// appropriate type based upon the service guid
		//////////////////////////////////////////////////////////////////////
		private object OnCreateService(IServiceContainer container, Type serviceType)
		{
			// Only this service type is served; any other requested type gets null.
			if (serviceType == typeof(STestCompleteTestService))
			{
				// The package is passed as the Tuip's service provider, so the Tuip resolves
				// services through this package.
				return new TestCompleteTuip(this);
			}

			return null;
		}
	}
}
//************************************************************************
#endregion
