/*
 * Tree-shaped snapshot of a TestComplete project's tests, read through ItcTestIntegrationConfig.
 * TestContainer holds an ordered list of child items. TestsConfiguration is the root and also
 * keeps the configuration hash, and each TestsConfigurationItem adds a name, moniker, description
 * and Enabled flag and nests further items. The copy constructors and Clone copy the whole tree
 * item by item. ApplyToConfig walks the tree depth first and writes each item's Enabled flag back
 * to the matching test in a live configuration.
 */
using System;
using STUNDBLib;
using System.Collections.Generic;
using Microsoft.VisualStudio.TestTools.Common;
using System.Resources;
using TestComplete5.VSI.Tests;

namespace TestComplete5.VSI.Tests
{
    [Serializable]
    [System.Runtime.InteropServices.Guid(TestCompleteConsts.TestContainerID)]
    class TestContainer
    {
        protected List<TestsConfigurationItem> tests = new List<TestsConfigurationItem>();

        public TestContainer()
        {
        }

        /// <summary>
        /// Copies each child with the TestsConfigurationItem copy constructor, which in turn copies
        /// its own children, so the new container shares no items with the source.
        /// </summary>
        public TestContainer(TestContainer from)
        {
            foreach(TestsConfigurationItem fromTest in from.tests)
            {
                this.AddTest(new TestsConfigurationItem(fromTest));
            }
        }

        internal void AddTest(TestsConfigurationItem item)
        {
            tests.Add(item);
        }

        /// <summary>
        /// Depth-first search by moniker: each top-level child is checked, then its descendants,
        /// before moving to the next child, so the first match in that order wins. Returns null
        /// when nothing matches.
        /// </summary>
        internal TestsConfigurationItem FindTestItemByMoniker(string testMoniker)
        {
            foreach (TestsConfigurationItem child in tests)
            {
                if (child.Moniker == testMoniker)
                    return child;
                TestsConfigurationItem retItem = null;
                if (child.FindChildByMoniker(testMoniker, ref retItem))
                    return retItem;
            }
            return null;
        }

        internal void Clear()
        {
            tests.Clear();
        }

        /// <summary>
        /// Looks only at top-level items, so an enabled item nested under a disabled parent is not
        /// counted.
        /// </summary>
        public bool HasActiveTest()
        {
            for (int i = 0; i < tests.Count; i++)
            {
                if (this[i].Enabled)
                    return true;
            }
            return false;
        }

        public int TestsCount
        {
            get{return tests.Count;}
        }

        public TestsConfigurationItem this[int index]
        {
            get{return tests[index];}
        }

        /// <summary>
        /// Each item writes its own flag and then recurses, so parents are applied before their
        /// children.
        /// </summary>
        public virtual void ApplyToConfig(ItcTestIntegrationConfig toConfig)
        {
            foreach (TestsConfigurationItem test in tests)
                test.ApplyToConfig(toConfig);
        }

    }

    [Serializable]
    [System.Runtime.InteropServices.Guid(TestCompleteConsts.TestConfigID)]
    class TestsConfiguration : TestContainer, ICloneable
    {
        [PersistenceElementName("ConfigHash")]
        private string configHash = "";

        /// <summary>
        /// Captures the live configuration's hash together with one item per top-level test, each
        /// built recursively with its children.
        /// </summary>
        public TestsConfiguration(ItcTestIntegrationConfig tcConfig)
        {
            configHash = tcConfig.GetConfigHash();
            
            for(int i = 0; i < tcConfig.GetTestCount(); i++)
            {
                this.AddTest(new TestsConfigurationItem(tcConfig.GetTest(i)));
            }
        }

        public TestsConfiguration(TestsConfiguration copy)
            : base(copy)
        {
            configHash = copy.configHash;
        }

        public TestsConfiguration()
        {}

        public object Clone()
        {
            return new TestsConfiguration(this);
        }

        public string ConfigHash
        {
            get{return configHash;}
            set{configHash = value;}
        }

        public override void ApplyToConfig(ItcTestIntegrationConfig toConfig)
        {
            base.ApplyToConfig(toConfig);
        }
    }

    [Serializable]
    class TestsConfigurationItem : TestContainer, ICloneable
    {
        public TestsConfigurationItem()
        {}

        public TestsConfigurationItem(TestsConfigurationItem copy)
            : base(copy)
        {
            name = copy.name;
            description = copy.description;
            moniker = copy.moniker;
            enabled = copy.enabled;
        }
        
        /// <summary>
        /// Builds an item and, recursively, its whole subtree from a test reported by the live
        /// configuration, keeping the order of its children.
        /// </summary>
        public TestsConfigurationItem(ItcIntegrationTest tcTest)
        {
            name = "";
            moniker = "";
            description = "";
            name = tcTest.Name;
            moniker = tcTest.Moniker;
            description = tcTest.Description;
            enabled = tcTest.Enabled;
            for(int i = 0; i < tcTest.ChildCount; i++)
            {
                this.AddTest(new TestsConfigurationItem(tcTest.get_Child(i)));
            }
        }

        public object Clone()
        {
            return new TestsConfigurationItem(this);
        }

        [PersistenceElementName("TestName")]
        private string name = "";

        [PersistenceElementName("TestMoniker")]
        private string moniker = "";

        [PersistenceElementName("TestDescription")]
        private string description = "";
        
        [PersistenceElementName("TestEnabled")]
        private bool enabled;

        internal string Name
        {
            get { return name; }
            set { name = value; }
        }

        internal string Description
        {
            get { return description; }
            set { description = value; }
        }

        internal string Moniker
        {
            get { return moniker; }
            set { moniker = value; }
        }

        internal bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        /// <summary>
        /// Searches descendants depth first and returns the first item whose moniker matches
        /// through item. item is assigned only on a match, so it is left unchanged when false is
        /// returned.
        /// </summary>
        internal bool FindChildByMoniker(string testMoniker, ref TestsConfigurationItem item)
        {
            foreach (TestsConfigurationItem child in tests)
            {
                if (child.moniker == testMoniker)
                {
                    item = child;
                    return true;
                }
                else if (child.FindChildByMoniker(testMoniker, ref item))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Finds this item's counterpart in the target configuration by moniker and copies the
        /// Enabled flag to it before recursing into the children.
        /// </summary>
        public override void ApplyToConfig(ItcTestIntegrationConfig toConfig)
        {
            ItcIntegrationTest test = toConfig.GetTestByMoniker(moniker);
            test.Enabled = enabled;
            base.ApplyToConfig(toConfig);
        }
    }
}
