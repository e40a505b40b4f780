using System;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.TestTools.Common;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TestTools.Vsip;
using Microsoft.VisualStudio.TestTools.Tips.TuipPackage;

#region TestCompleteTest Tip class
//************************************************************************

namespace TestComplete5.VSI.Tests
{
	/////////////////////////////////////////////////////////////////////////////////
    //// <summary>
    //// This class defines the actual implementation of the TestComplete5 VSIP tip. 
    //// </summary>
	/////////////////////////////////////////////////////////////////////////////////
	[Guid(TestCompleteConsts.TipID)]
	public class TestCompleteTip : ITip
	{
		/// <summary>
		/// Set from the constructor and only cleared in Dispose; no other member reads it.
		/// </summary>
		private ITmi tmi;

		///////////////////////////////////////////////////////
		/// <summary>
		/// The is constructor for the TestCompleteTip.
		/// </summary>
		/////////////////////////////////////////////////////// 
		public TestCompleteTip(ITmi tmiInstance)
		{ 
			tmi = tmiInstance;
		}

    	///////////////////////////////////////////////////////
		/// <summary>
		///  This method is called before removing an instance of a test run.
		/// </summary>
		///////////////////////////////////////////////////////
		 public void BeforeRemoveTestRun(Guid runId){}

		///////////////////////////////////////////////////////
		/// <summary>
		///  This method returns the type TestCompleteTest.
		/// </summary>
		/////////////////////////////////////////////////////// 
		public TestType TestType
		{
			get
			{
				return TestCompleteTest.GlobalTestType;
			}
		}

		///////////////////////////////////////////////////////
		/// <summary>
		///  This method loads the collection of ITestElements
		///	 from a given file location.
		/// </summary>
		/////////////////////////////////////////////////////// 
        public ICollection Load(string strLocation, ProjectData projectData, IWarningHandler warningHandler)
		{
            // A test file holds one test; a file that can't be read gives a default test.
            object[] tests = new object[] { TestCompleteXMLSerializer.DeserializeTest(strLocation) };

            ArrayList loadTest = new ArrayList(tests.Length);
            for (int i = 0; i < tests.Length; i++)
            {
                ITestElement te = (ITestElement)tests[i];
                // Every element from one file gets the same name, e.g. "C:\Tests\Login.tc5test"
                // gives "Login" for each of them.
                te.Name = Path.GetFileNameWithoutExtension(strLocation); // we use the filename as the test name
                // Storage and ProjectData tie each element back to its file and project, which is
                // what lets the IDE save it to the same location later.
                te.Storage = strLocation;
                te.ProjectData = projectData;
                loadTest.Add(tests[i]);
            }

            return loadTest;   
		}
    
		///////////////////////////////////////////////////////
		/// <summary>
		///  This method saves the collection of 
		///  ITestElements to a given file location
		/// </summary>
		/////////////////////////////////////////////////////// 
		public void Save(ITestElement[] rgTests, string strLocation, ProjectData projectData)
		{
            // A test file holds one test: the first of those stored at this location.
            TestCompleteXMLSerializer.SerializeTest((TestCompleteTest)rgTests[0], strLocation);
		}

		///////////////////////////////////////////////////////
		/// <summary>
		///  This method returns the result received from the wire
		///  as the merged result.
		/// </summary>
		/////////////////////////////////////////////////////// 
		public TestResult MergeResults(TestResult inMemory, TestResultMessage fromTheWire)
		{
			// The in-memory result is discarded and the wire result wins. The cast throws
			// InvalidCastException if the message is not a TestResult.
			return (TestResult) fromTheWire;
		}

		///////////////////////////////////////////////////////
		/// <summary>
		///  Do any thing you need here when unloaded for this file.
		/// </summary>
		/////////////////////////////////////////////////////// 
		public void Unload(string location, IWarningHandler warningHandler) { }

		///////////////////////////////////////////////////////
		/// <summary>
		///  Do any thing you need here when Visual Studio resets
		/// </summary>
		/////////////////////////////////////////////////////// 
		public void Reset() { }

		///////////////////////////////////////////////////////
		/// <summary>
		/// Implement IDisposable
		/// </summary>
		/////////////////////////////////////////////////////// 
		public void Dispose()
		{
			// Only drops the reference; the tmi object itself is not disposed here.
			tmi = null;
		}
	}
}

//************************************************************************
#endregion
