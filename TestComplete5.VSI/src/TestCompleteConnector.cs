/*
 * Connects to a TestComplete or TestExecute COM server. It attaches to a running instance through
 * GetActiveObject or else starts one through CoCreateInstance, checks that the product is
 * registered, and caches its manager interfaces behind properties that throw EAQConnectorException
 * when an interface is missing. The constructors never throw when no server is reached, so callers
 * check Initialized first. A static counter shared by all connectors counts those holding a
 * server. Only the Dispose that brings it to zero releases its interfaces, and calls Quit if that
 * connector started the server. GetProjectConfig opens a project file and reads its test
 * configuration.
 */
using System;
using STUNDBLib;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace TestComplete5.VSI.Tests
{
    /// <summary>
    /// Thrown by the manager properties below when the matching interface was never obtained or has
    /// been released.
    /// </summary>
    public class EAQConnectorException : Exception
    {
        public EAQConnectorException(string message)
            : base(message)
        {
        }
    }
    
    class TestCompleteConnector : IDisposable
    {
        #region Constants
        /// <summary>
        /// COM class-context flags; they are ORed to 5, so CoCreateInstance may use an in-process
        /// or a local out-of-process server.
        /// </summary>
        private const int INPROC_SERVER = 1;
        private const int LOCAL_SERVER = 4;
        /// <summary>
        /// The ProgIDs are turned into CLSIDs by Type.GetTypeFromProgID; the default constructor
        /// tries TestComplete first, then TestExecute.
        /// </summary>
        private const string TestCompleteProgID = "TestComplete.TestCompleteApplication.5";
        private const string TestExecuteProgID = "TestExecute.TestExecuteApplication.5";
        /// <summary>
        /// The first IID is requested from CoCreateInstance; the second selects the project suite
        /// manager through get_Managers.
        /// </summary>
        private const string IID_TestComplete = "148F5A09-EB10-48f9-8229-44D9B6D62007";
        private const string IID_ProjectSuiteManager = "24B6FA0B-0143-461a-9758-AEB9E9A9428B";
        #endregion

        /// <summary>
        /// Shared by every instance. It is incremented once per connector that obtains a server and
        /// decremented once, either on the failed registration path or in Dispose.
        /// </summary>
        private static int comObjectRefCount = 0;
        /// <summary>
        /// True only when this connector launched the server itself; Quit is called only then, so
        /// an instance that was already running stays open.
        /// </summary>
        private bool needCallQuit = false;
        private bool disposed = false;
        private object comServer = null;
        private ITestCompleteCOMManager comManager = null;
        private IaqBaseManager baseManager = null;
        private ItcIntegration integrationManager = null;
        private ItcProjectSuiteManager projectSuiteManager = null;

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception, which InitializeComServer
        /// catches to detect failure.
        /// </summary>
        [DllImport("Ole32.dll", PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.IUnknown)]
        static extern object CoCreateInstance([In] ref Guid clsid, [MarshalAs(UnmanagedType.IUnknown)] object punkOuter, int context, [In] ref Guid iid);

        /// <summary>
        /// Returns the running instance registered for the CLSID; throws when none is running,
        /// which sends InitializeComServer to the create path.
        /// </summary>
        [DllImport("oleaut32.dll", PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.IUnknown)]
        static extern object GetActiveObject([In] ref Guid clsid, int reserved);    
        
        /// <summary>
        /// Falls back to TestExecute only when TestComplete is not registered, cannot be reached,
        /// or fails the registration check.
        /// </summary>
        public TestCompleteConnector()
        {
            bool serverInitialized = InitializeComServer(TestCompleteProgID);
            if (!serverInitialized)
            {
                serverInitialized = InitializeComServer(TestExecuteProgID);
            }
        }

        /// <summary>
        /// Tries only the requested product, with no fallback; any other enum value leaves the
        /// connector uninitialized.
        /// </summary>
        public TestCompleteConnector(TCClientApp product)
        {
            switch(product)
            {
                case TCClientApp.TestComplete:
                    InitializeComServer(TestCompleteProgID);
                    break;
                case TCClientApp.TestExecute:
                    InitializeComServer(TestExecuteProgID);
                    break;
            }
        }

        ~TestCompleteConnector()
        {
            Dispose(false);
        }

        /// <summary>
        /// Looks up the registration-info manager by a fixed class-id string, shows a message box
        /// when the product is not registered, and releases that manager before returning the
        /// result.
        /// </summary>
        private bool CheckRegistration(IaqBaseManager ABaseManager)
        {
            bool result;
            IaqRegistrationInfo regInfo = null;
            regInfo = ABaseManager.get_ManagersByString("{7851795C-2C1B-4F85-8B40-5BB7C058F3B8}") as IaqRegistrationInfo;
            result = regInfo.IsRegistered();
            if (!result)
            {
                MessageBox.Show("The product is not registered. Please register the product before using it.");
            }
            Marshal.ReleaseComObject(regInfo);
            regInfo = null;
            return result;
        }
        
        /// <summary>
        /// Returns false when the ProgID is unknown, when neither attaching nor creating succeeds,
        /// or when the registration check fails; on false, comServer is left null so Initialized
        /// reports false.
        /// </summary>
        private bool InitializeComServer(string ProgID)
        {
            Type serverTypeInfo = Type.GetTypeFromProgID(ProgID);
            if (serverTypeInfo == null)
            {
                return false;
            }
            // For a COM type obtained from a ProgID, Type.GUID is the CLSID passed to both
            // activation calls.
            Guid serverGuid = serverTypeInfo.GUID;
            Guid iidComManager = new Guid(IID_TestComplete);
            Guid iidProjectSuiteManager = new Guid(IID_ProjectSuiteManager);
            // Try to get active object (Product is running)
            try
            {
                // Attached to an instance someone else started, so it must not be quit here.
                comServer = GetActiveObject(ref serverGuid, 0);
                needCallQuit = false;
            }
            catch
            {
                // Server isn't running
                try
                {
                    // Try to start the server
                    comServer = CoCreateInstance(ref serverGuid, null, INPROC_SERVER | LOCAL_SERVER, ref iidComManager);
                    needCallQuit = true;
                }
                catch {}
            }
            // Get com server instance?
            if (comServer != null)
            {
                // Counted before the registration check; the failure path below releases the
                // objects and takes the count back.
                Interlocked.Increment(ref comObjectRefCount);
                // The cast performs a QueryInterface on the server object.
                comManager = (ITestCompleteCOMManager)comServer;
                baseManager = comManager.Manager;
                // On failure, the objects are released in reverse order of acquisition and Quit
                // runs only for a server this connector launched.
                if (!CheckRegistration(baseManager))
                {
                    Marshal.ReleaseComObject(baseManager);
                    baseManager = null;
                    if (needCallQuit)
                    {
                        comManager.Quit();
                    }
                    Marshal.ReleaseComObject(comManager);
                    comManager = null;
                    Marshal.ReleaseComObject(comServer);
                    comServer = null;
                    Interlocked.Decrement(ref comObjectRefCount);
                    return false;
                }
                // Reached only after registration passes. The as cast yields null if the manager
                // does not support the interface; the ProjectSuiteManager property then throws.
                integrationManager = comManager.Integration;
                projectSuiteManager = baseManager.get_Managers(iidProjectSuiteManager) as ItcProjectSuiteManager;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Example: two connectors raise the count to 2. The first Dispose drops it to 1 and
        /// returns without releasing anything, while the second drops it to 0 and releases
        /// integration, project suite and base managers, then Quit and release of comManager, then
        /// comServer.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Only a connector that obtained the server was counted.
            if (!disposed && comServer != null)
            {
                // Marked before returning early, so a second Dispose never decrements the shared
                // count again.
                disposed = true;
                if (Interlocked.Decrement(ref comObjectRefCount) > 0)
                {
                    return;
                }
                if (integrationManager != null)
                {
                    Marshal.ReleaseComObject(integrationManager);
                    integrationManager = null;
                }
                if (projectSuiteManager != null)
                {
                    Marshal.ReleaseComObject(projectSuiteManager);
                    projectSuiteManager = null;
                }
                if (baseManager != null)
                {
                    Marshal.ReleaseComObject(baseManager);
                    baseManager = null;
                }
                if (comManager != null)
                {
                    if (needCallQuit)
                    {
                        comManager.Quit();
                    }
                    Marshal.ReleaseComObject(comManager);
                    comManager = null;
                }
                if (comServer != null)
                {
                    Marshal.ReleaseComObject(comServer);
                    comServer = null;
                }
            }
            // Also set when no server was held, so later calls skip the block.
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because the counted release has already run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// True only after a successful InitializeComServer; the failure path and the release path
        /// both null comServer.
        /// </summary>
        internal bool Initialized 
        {
            get
            {
                return comServer != null;
            }
        }

        /// <summary>
        /// Each manager property throws instead of returning null, so callers need no null checks
        /// but must handle EAQConnectorException.
        /// </summary>
        internal ITestCompleteCOMManager ComManager
        {
            get
            {
                if (comManager == null)
                {
                    throw new EAQConnectorException("TestComplete unavaible");
                }
                return comManager;
            }
        }

        internal ItcIntegration IntegrationManager
        {
            get
            {
                if (integrationManager == null)
                {
                    throw new EAQConnectorException("TestComplete unavaible");
                }
                return integrationManager;
            }
        }

        internal ItcProjectSuiteManager ProjectSuiteManager
        {
            get
            {
                if (projectSuiteManager == null)
                {
                    throw new EAQConnectorException("TestComplete unavaible");
                }
                return projectSuiteManager;
            }
        }

        internal IaqBaseManager BaseManager
        {
            get
            {
                if (baseManager == null)
                {
                    throw new EAQConnectorException("TestComplete unavaible");
                }
                return baseManager;
            }
        }

        /// <summary>
        /// Returns false with ErrorString set for a missing file or a project that will not open;
        /// Config stays null then. Property access may still throw EAQConnectorException when the
        /// connector is uninitialized.
        /// </summary>
        internal bool GetProjectConfig(string TCProjectFile, ref ItcTestIntegrationConfig Config, ref string ErrorString)
        {
            Config = null;
            ErrorString = "";
            if (File.Exists(TCProjectFile))
            {
                if (ProjectSuiteManager.Open(TCProjectFile))
                {
                    // The test configuration is read from the integration manager after the open,
                    // since it is cast to the test-integration interface.
                    Config = ((ItcTestIntegrationManager)IntegrationManager).GetTestConfig();
                    return true;
                }
                else
                {
                    ErrorString = string.Format("Cannot open project {0}", TCProjectFile);
                    return false;
                }
            }
            else
            {
                ErrorString = string.Format("File not found {0}", TCProjectFile);
                return false;
            }
        }

		/// <summary>
		/// Lets a caller change whether the releasing Dispose quits the server.
		/// </summary>
		internal bool NeedCallQuit
		{
			get { return needCallQuit; }
			set { needCallQuit = value; }
		}
    }
}
