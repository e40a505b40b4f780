using System;
using System.Runtime.InteropServices;
using System.IO;
using STUNDBLib;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TestTools.Common;

using System.Diagnostics;
using Microsoft.VisualStudio.TestTools.Execution;
using Microsoft.VisualStudio.TestTools.TestAdapter;

namespace TestComplete5.VSI.Tests
{
	/////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// This class is the test adapter that will be used when executing a TestComplete5 test.
	/// </summary>
	/////////////////////////////////////////////////////////////////////////////
	internal sealed class TestCompleteTestAdapter : ITestAdapter
	{
		#region ITestAdapter Members
		/// <summary>
		/// Key for the connector in the run context. StopTestRun and AbortTestRun are called apart
		/// from Run and find the connector through this key.
		/// </summary>
		private const string ConnectorVariableName = "conector";

		private IRunContext m_runContext;
		private Guid m_runId;

		public TestCompleteTestAdapter() 
		{
		}

		public void Initialize(IRunContext runContext)
		{
			m_runContext = runContext;
			// Stays Guid.Empty when the context carries no test run.
			m_runId = Guid.Empty;
			if (m_runContext != null && m_runContext.RunConfig != null && m_runContext.RunConfig.TestRun !=null)
			{
				m_runId = m_runContext.RunConfig.TestRun.Id;
			}
		}

		public void ReceiveMessage(object obj)
		{
		}

		public void PreTestRunFinished(IRunContext runContext)
		{
		}


		/////////////////////////////////////////////////////
		/// <summary>
		/// Executes the test
		/// </summary>
		/////////////////////////////////////////////////////
		public void Run(ITestElement testElement, Microsoft.VisualStudio.TestTools.Execution.ITestContext testContext)
		{
            TestCompleteTest test = testElement as TestCompleteTest;
			TestCompleteResult result = new TestCompleteResult(
                new ComputerInfo(Environment.MachineName),
				m_runId,
				test);
			// Duration comes from the stopwatch, not from the gap between StartTime and EndTime.
			Stopwatch sw = new Stopwatch(); 

			try
			{
				result.StartTime = DateTime.UtcNow;
				sw.Start();

				using ( TestCompleteConnector tcConnector = new TestCompleteConnector(test.ClientApp))
				{
					// Stored before the Initialized check, so Stop and Abort can find the
					// connector; they check Initialized themselves.
					m_runContext.RunContextVariables.AddObject(ConnectorVariableName, tcConnector);

					if ( ! tcConnector.Initialized )
					{
						string errMsg = string.Format(TestCompleteConsts.CannotInitializeProduct, TestCompleteConsts.GetProductName(test.ClientApp));
						throw new ApplicationException( errMsg );
					}

					string projectPath = test.TestCompleteProjectFile;

					string oldTestHash = test.Configuration.ConfigHash;	

					TaqRunMode oldRunMode = tcConnector.BaseManager.RunMode;					
					// Forces an unattended run. The previous mode is restored before a missing or
					// unopened project is reported, and otherwise in the inner finally.
					tcConnector.BaseManager.RunMode = TaqRunMode.rmWithNoUserInteraction;

					if ( ! File.Exists(test.TestCompleteProjectFile) )
					{
						tcConnector.BaseManager.RunMode = oldRunMode;
						throw new ApplicationException( String.Format("File not found {0}", test.TestCompleteProjectFile));
					}

					if ( ! tcConnector.ProjectSuiteManager.Open(test.TestCompleteProjectFile) )
					{
						tcConnector.BaseManager.RunMode = oldRunMode;
						throw new ApplicationException( String.Format("Cannot open project {0}", test.TestCompleteProjectFile));
					}

					ItcTestIntegrationManager itim = (ItcTestIntegrationManager)tcConnector.IntegrationManager;
					ItcTestIntegrationConfig oldTestConfig = itim.GetTestConfig();
					// Two separate objects are fetched: the first is kept to restore the project
					// afterwards, the second is modified for this run.
					ItcTestIntegrationConfig curTestConfig = itim.GetTestConfig();
				
					try
					{
						// The saved test configuration was built against the project's configuration
						// hash. If the project has changed since, the run fails instead of applying
						// settings that no longer match.
						if ( test.Configuration.ConfigHash != oldTestConfig.GetConfigHash() )
						{
							throw new ApplicationException( String.Format("TestComplete project {0} changed.", projectPath));
						}

						test.Configuration.ApplyToConfig(curTestConfig);						
						
						// This test's settings are applied to the project only for this run; the
						// finally block puts the original configuration back.
						itim.SetTestConfig(curTestConfig);

						tcConnector.IntegrationManager.RunProjectSuite();
						// Polls once a second and has no timeout. The loop ends only when the
						// suite finishes or when Stop is called from StopTestRun or AbortTestRun.
						while ( tcConnector.IntegrationManager.IsRunning() )
						{
							System.Threading.Thread.Sleep(1000);
						}
					
						// export result to temp file
						string tempResultFile = System.IO.Path.GetTempFileName();
						// GetTempFileName creates an empty file, which is deleted so the export
						// writes to a fresh path.
						File.Delete(tempResultFile);
						itim.ExportLastResult(TestCompleteConsts.ExportResultAdapter, tempResultFile);
						// The setter copies the exported bytes into memory, which is why the temp
						// file can be deleted on the next line.
						result.ResultFileName = tempResultFile;
						File.Delete(tempResultFile);

						// analyze result
						string desc = "";
						int errCnt = 0;
						int warnCnt = 0;

						itim.GetLastLogDescription(out desc, out errCnt, out warnCnt);
						// Only errors fail the test. A log that has warnings but no errors gives
						// Completed.
						if ( errCnt > 0 )
						{
							result.ErrorMessage = TestCompleteConsts.TestCompleteResultHasError;
							result.Outcome = TestOutcome.Failed;
						} 
						else
						{
							result.Outcome = TestOutcome.Completed;
						}

					} finally
					{
						// Restores the project configuration and run mode first, then releases the
						// COM objects.
						itim.SetTestConfig(oldTestConfig);
						tcConnector.BaseManager.RunMode = oldRunMode;

						if (oldTestConfig != null )
						{
							// Releases the runtime callable wrapper now instead of waiting for
							// garbage collection.
							System.Runtime.InteropServices.Marshal.ReleaseComObject(oldTestConfig);
							oldTestConfig = null;
						}

						if (curTestConfig != null )
						{
							System.Runtime.InteropServices.Marshal.ReleaseComObject(curTestConfig);
							curTestConfig = null;
						}

						if ( itim != null )
						{
							System.Runtime.InteropServices.Marshal.ReleaseComObject(itim);
							itim = null;
						}
					}

				}

			} catch ( Exception e)
			{
				// Any exception, including a missing project or a connector that failed to
				// initialize, becomes a Failed result whose message appears in both ErrorMessage
				// and StdErr.
				result.Outcome = TestOutcome.Failed;
				result.ErrorMessage = e.Message;
				result.StdErr = e.Message;
			} 
			finally 
			{
				sw.Stop();
				// Timing is recorded even when the run failed.
				result.EndTime = DateTime.UtcNow;
				result.Duration = sw.Elapsed;
			}

			// A result is added for every run, whether it passed or failed.
			testContext.ResultSink.AddResult(result);
		}

        /// <summary>
        /// This is the Cleanup method that gets called after all the Run method on all the applicable tests have been executed.
        /// </summary>
        public void Cleanup()
        {
        }

        /// <summary>
        /// When a stop command is issued in any mode other than local run, this method is called.
        /// </summary>
        public void StopTestRun()
        {
			if ( m_runContext != null )
			{
                TestCompleteConnector tcConnector = (TestCompleteConnector) m_runContext.RunContextVariables.GetObject(ConnectorVariableName);
				if ( tcConnector != null && tcConnector.Initialized )
				{
					// Stop and Abort do the same thing: they ask the tool to stop, which ends the
					// polling loop in Run.
					tcConnector.IntegrationManager.Stop();
				}
		    }
        }

		/// <summary>
		/// When a stop command repeated twice or stop after n tests run method is called. 
		/// </summary>
		public void AbortTestRun()
		{
			if ( m_runContext != null )
			{
                TestCompleteConnector tcConnector = (TestCompleteConnector)m_runContext.RunContextVariables.GetObject(ConnectorVariableName);
				if ( tcConnector != null && tcConnector.Initialized )
				{
					tcConnector.IntegrationManager.Stop();
				}
		    }
		}

		/// <summary>
		/// When a Pause command is issued, this method is called.
		/// </summary>
		public void PauseTestRun()
		{

		}

		/// <summary>
		/// When a Resume command is issued, this method is called.
		/// </summary>
		public void ResumeTestRun()
		{

		}
		#endregion
    }
}
