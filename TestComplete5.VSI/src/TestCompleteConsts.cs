using System;
using STUNDBLib;

namespace TestComplete5.VSI.Tests
{
	////////////////////////////////////////////////////////
	//
	// This code contains constants that is being used in TestComplete5 test type.
	//
	////////////////////////////////////////////////////////
	internal class TestCompleteConsts
	{
		/// <summary>
		/// The registry root that the package's DefaultRegistryRoot attribute names.
		/// </summary>
		public const string DefaultRegistryRoot = @"Software\Microsoft\VisualStudio\8.0";

		// Use it to distinguish among TestComplete5 test type and other test types
		// Test Type Guid identifies this particular test type -
		// This id if changed, will break all the tests in a test repository
		// that use this test type
		public const string TestTypeID = "D5DA8B75-91DC-420f-9FA6-C7DAF0B1C827";

		// Test Config Guid identifies the test configuration. This is a context object that wraps
		// all the test settings your test type needs for running tests.
		public const string TestConfigID = "7E2BBFE2-35B9-4cdc-B7A8-B8B841595293";

		// Optional Test Container Guid (Used with an Adapter)
		public const string TestContainerID = "EA7CE002-8086-4f0c-87A8-03513209B371";

		// This id identifies the tip
		public const string TipID = "152B5A5F-E2AE-4217-9F49-9A25F62F8971";

		// This id identifies the service of tipvsi
		public const string STestCompleteServiceID = "92F7079A-7807-4233-8AE1-2373496347EA";

		// extension for TestComplete 5 test files
		public const string TestFileExtension = ".tc5test";

		// file extension description
		public const string TestFileFilterName = "TestComplete 5 Test";

		// test editor viewer caption
		public const string TestEditorCaption = "TestComplete 5 Test";

		// open file extension
		public const string TestCompleteProjectFilter = "TestComplete 5 project (*.mds; *.pjs)|*.mds;*.pjs|All files (*.*)|*.*";

		/// <summary>
		/// Identifier of the export format passed to ExportLastResult. The viewer saves the
		/// exported bytes under an .mht file name.
		/// </summary>
		public const string ExportResultAdapter = "{C32B59B0-6AD4-4921-A545-021C7B76E526}";

		public const string TestCompleteProductName = "TestComplete";
		public const string TestExecuteProductName = "TestExecute";

		public static string GetProductName(TCClientApp clientApp)
		{
			// Any value other than TestComplete maps to TestExecute.
			if (clientApp == TCClientApp.TestComplete )
				return TestCompleteProductName;
			else
				return TestExecuteProductName;
		}

		/// <summary>
		/// Used as the ErrorMessage when the log reports one or more errors.
		/// </summary>
		public const string TestCompleteResultHasError = "Test results contain errors";
		/// <summary>
		/// {0} is replaced with the product name, e.g. "Cannot initialize TestExecute".
		/// </summary>
		public const string CannotInitializeProduct = "Cannot initialize {0}";
		
	}
}
