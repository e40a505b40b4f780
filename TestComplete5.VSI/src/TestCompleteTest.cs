/*
 * A Visual Studio test element that points at a TestComplete project file, records which client
 * application runs it, and keeps a TestsConfiguration snapshot of that project's tests.
 * UpdateConfig refreshes the snapshot. It checks that the file exists, opens a
 * TestCompleteConnector for the chosen client and asks it for the project configuration.
 * IsConfigMismatch later compares the snapshot's hash with a live configuration. While Loading is
 * set, assigning TestCompleteProjectFile stores the path without contacting the product.
 */
using System;
using STUNDBLib;
using Microsoft.VisualStudio.TestTools.Common;
using Microsoft.VisualStudio.TestTools.Exceptions;

namespace TestComplete5.VSI.Tests
{
    /// <summary>
    /// Summary description for TestCompleteTest.
    /// </summary>
    /// 
    [Serializable]
    [System.Runtime.InteropServices.Guid(TestCompleteConsts.TestTypeID)]
    public class TestCompleteTest : TestElement
    {
        public TestCompleteTest()
            : base("TestComplete 4.0. Test", "")
        {
        }

        /// <summary>
        /// Copy constructor used by Clone. The configuration is copied through the
        /// TestsConfiguration copy constructor, which rebuilds every item, so changing enabled
        /// flags on the clone does not touch the original.
        /// </summary>
        public TestCompleteTest(TestCompleteTest copy)
            : base(copy)
        {
            m_id = copy.m_id;
            projectFile = copy.projectFile;
            clientApp = copy.clientApp;
            config = new TestsConfiguration(copy.config);
        }

        public override bool ReadOnly
        {
            get { return false; }
            // The value is fixed at false, so any attempt to set it throws EqtException.
            set
            {
                throw new EqtException("The ReadOnly property of the TestCompleteTest object cannot be changed.");
            }
        }

        public override TestType TestType
        {
            get { return GlobalTestType; }
        }

        /// <summary>
        /// Made from the same id as the class's Guid attribute, TestCompleteConsts.TestTypeID.
        /// </summary>
        public static readonly TestType GlobalTestType = new TestType(new Guid(TestCompleteConsts.TestTypeID));

        public override object Clone()
        {
            return new TestCompleteTest(this);
        }

  
        public override string Adapter
        {
            // Returns the assembly-qualified name of TestCompleteTestAdapter, which identifies the
            // adapter type together with its assembly.
            get { return typeof(TestCompleteTestAdapter).AssemblyQualifiedName; }
        }

        public override bool CanBeAggregated
        {
            get { return true; }
        }

        public override string ControllerPlugin
        {
            get { return null; }
        }

        internal string TestCompleteProjectFile
        {
            get { return projectFile; }
            // Setting the same path does nothing. Outside loading, a new path is kept only if
            // UpdateConfig can read its configuration, and on failure EqtException carries the
            // error text. During loading the path is stored as given and the configuration is left
            // untouched.
            set {
                if (projectFile != value)
                {
                    string error = "";
                    if (!loading)
                    {
                        if (UpdateConfig(value, ref error))
                            projectFile = value;
                        else
                            throw new EqtException(error);
                    }
                    else
                        projectFile = value;
                }
            }
        }

        internal TestsConfiguration Configuration
        {
            get { return config; }
        }
        internal TCClientApp ClientApp
        {
            get { return clientApp; }
            set { clientApp = value; }
        }


        internal bool IsConfigMismatch(ItcTestIntegrationConfig tcConfig)
        {
            // True when the hash of the given live configuration differs from the hash stored when
            // this test's configuration was last read.
            return (tcConfig.GetConfigHash() != config.ConfigHash);
        }

        /// <summary>
        /// Returns false with errorString set when the file is missing, when the connector for
        /// clientApp cannot initialize, or when GetProjectConfig fails. config and projectFile are
        /// both replaced only on success. The using block disposes the connector on every path.
        /// </summary>
        internal bool UpdateConfig(string newProjectfile, ref string errorString)
        {
            if (!System.IO.File.Exists(newProjectfile))
            {
                errorString = string.Format("File {0} not exists.", newProjectfile);
                return false;
            }
            using (TestCompleteConnector tcConnector = new TestCompleteConnector(clientApp))
            {
                if (!tcConnector.Initialized)
                {
                    errorString = string.Format(TestCompleteConsts.CannotInitializeProduct, TestCompleteConsts.GetProductName(clientApp));
                    return false;
                }
                ItcTestIntegrationConfig newConfig = null;
                if (tcConnector.GetProjectConfig(newProjectfile, ref newConfig, ref errorString ))
                {
                    config = new TestsConfiguration(newConfig);
                    projectFile = newProjectfile;
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Re-reads the configuration of the current project file, as the editor's Refresh button
        /// does.
        /// </summary>
        internal bool UpdateConfig(ref string errorString)
        {
            return UpdateConfig(TestCompleteProjectFile, ref errorString);
        }

        [PersistenceElementName("clientApp")]
        TCClientApp clientApp;

        [PersistenceElementName("TestComplete_Project_File")]
        private string projectFile = "";

        [PersistenceElementName("Configuration")]
        private TestsConfiguration config = new TestsConfiguration();

        /// <summary>
        /// Not persisted. The setter of TestCompleteProjectFile checks it to skip validation
        /// through TestCompleteConnector.
        /// </summary>
        [NonSerialized]
        private bool loading = false;

        internal bool Loading
        {
            get { return loading; }
            set
            {
                loading = value;
            }
        }
    }
}
