/*
 * Saves a TestCompleteTest as XML and loads it back. The layout is a TestCompleteTest root with
 * ProjectFileName and ClientApplication attributes, holding a Configuration element with a Hash
 * attribute. Under it sits a Children element of Item elements, each carrying name, description,
 * moniker and enabled plus its own Children. Writing and reading recurse through containers and
 * items in turn, so nesting depth follows the configuration tree. Reading goes by position: each
 * level looks only at the first child node, and load errors yield a default test.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TestTools.Common;
using System.Xml.Schema;

namespace TestComplete5.VSI.Tests
{
    class TestCompleteXMLSerializer
    {
        /// <summary>
        /// These names are shared by the writer and the reader; renaming one stops files saved
        /// earlier from loading that part.
        /// </summary>
        const string rootTestElementName = "TestCompleteTest";
        const string projectFileNameAttrib = "ProjectFileName";
        const string clientAppNameAttrib = "ClientApplication";
        const string configTestElementName = "Configuration";
        const string configHashNameAttrib = "Hash";
        const string configItemElementName = "Item";
        const string configItemNameAttrib = "name";
        const string configItemDescriptionAttrib = "description";
        const string configItemEnabledAttrib = "enabled";
        const string configItemMonikerAttrib = "moniker";
        const string childrenElementName = "Children";
        
        /// <summary>
        /// Appends the root last. An XmlDocument allows only one root element, so the document
        /// passed in must be empty.
        /// </summary>
        static void SerializeTestData(XmlDocument document, TestCompleteTest tcTest)
        {
            // Root element
            XmlElement testRootElement = document.CreateElement(rootTestElementName);
            // Save own attributes
            XmlAttribute fileNameAttrib = document.CreateAttribute(projectFileNameAttrib);
            fileNameAttrib.Value = tcTest.TestCompleteProjectFile;
            testRootElement.Attributes.Append(fileNameAttrib);
            XmlAttribute clientAppAttrib = document.CreateAttribute(clientAppNameAttrib);
            // Enum.ToString writes the member name, such as TestExecute, which Enum.Parse reads
            // back.
            clientAppAttrib.Value = tcTest.ClientApp.ToString();
            testRootElement.Attributes.Append(clientAppAttrib);
            // Save configuration data
            XmlElement configElement = document.CreateElement(configTestElementName);
            XmlAttribute configHashAttrib = document.CreateAttribute(configHashNameAttrib);
            configHashAttrib.Value = tcTest.Configuration.ConfigHash;
            configElement.Attributes.Append(configHashAttrib);
            // Produces Configuration Hash="..." containing Children with one Item per test, each
            // Item nesting its own Children.
            SerializeTestContainer(configElement, tcTest.Configuration);
            testRootElement.AppendChild(configElement);

            document.AppendChild(testRootElement);
        }

        /// <summary>
        /// Enabled.ToString writes True or False, which bool.TryParse accepts when reading.
        /// </summary>
        static void SerializeTestConfigurationItem(XmlElement toElement, TestsConfigurationItem configItem)
        {
            XmlDocument document = toElement.OwnerDocument;
            XmlElement configItemElement = document.CreateElement(configItemElementName);

            XmlAttribute configItemNameAttribute = document.CreateAttribute(configItemNameAttrib);
            configItemNameAttribute.Value = configItem.Name;
            configItemElement.Attributes.Append(configItemNameAttribute);
            XmlAttribute configItemDescriptionAttribute = document.CreateAttribute(configItemDescriptionAttrib);
            configItemDescriptionAttribute.Value = configItem.Description;
            configItemElement.Attributes.Append(configItemDescriptionAttribute);
            XmlAttribute configItemMonikerAttribute = document.CreateAttribute(configItemMonikerAttrib);
            configItemMonikerAttribute.Value = configItem.Moniker;
            configItemElement.Attributes.Append(configItemMonikerAttribute);
            XmlAttribute configItemEnabledAttribute = document.CreateAttribute(configItemEnabledAttrib);
            configItemEnabledAttribute.Value = configItem.Enabled.ToString();
            configItemElement.Attributes.Append(configItemEnabledAttribute);
            SerializeTestContainer(configItemElement, configItem);
            toElement.AppendChild(configItemElement);
        }

        /// <summary>
        /// A Children element is written even when TestsCount is 0, so every container keeps the
        /// same shape.
        /// </summary>
        static void SerializeTestContainer(XmlElement toElement, TestContainer container)
        {
            XmlElement childsElement = toElement.OwnerDocument.CreateElement(childrenElementName);
            for(int i=0; i< container.TestsCount; i++)
            {
                SerializeTestConfigurationItem(childsElement, container[i]);
            }
            toElement.AppendChild(childsElement);
        }

        /// <summary>
        /// Only the first child node is examined; if it is not named Children, the container gets
        /// no tests.
        /// </summary>
        static void DeserializeTestContainer(XmlNode fromNode, TestContainer toContainer)
        {
            XmlNode childsNode = fromNode.ChildNodes[0];
            if (childsNode.Name == childrenElementName)
            {
                TestsConfigurationItem container;
                foreach (XmlNode childNode in childsNode.ChildNodes)
                {
                    container = DeserializeTestConfigurationItem(childNode);
                    if (container != null)
                    {
                        toContainer.AddTest(container);
                    }
                }
            }
        }

        /// <summary>
        /// A missing attribute leaves the item's default value; the item's children are read after
        /// its attributes.
        /// </summary>
        static TestsConfigurationItem DeserializeTestConfigurationItem(XmlNode fromNode)
        {
            TestsConfigurationItem container = new TestsConfigurationItem();
            XmlAttribute nameAttribute = null;
            nameAttribute = (XmlAttribute)fromNode.Attributes.GetNamedItem(configItemNameAttrib);
            if (nameAttribute != null)
            {
                container.Name = nameAttribute.Value;
            }
            nameAttribute = (XmlAttribute)fromNode.Attributes.GetNamedItem(configItemDescriptionAttrib);
            if (nameAttribute != null)
            {
                container.Description = nameAttribute.Value;
            }
            nameAttribute = (XmlAttribute)fromNode.Attributes.GetNamedItem(configItemMonikerAttrib);
            if (nameAttribute != null)
            {
                container.Moniker = nameAttribute.Value;
            }
            nameAttribute = (XmlAttribute)fromNode.Attributes.GetNamedItem(configItemEnabledAttrib);
            if (nameAttribute != null)
            {
                bool enabled = false;
                // An unparseable enabled value makes TryParse output false, so the item is loaded
                // as disabled.
                bool.TryParse(nameAttribute.Value, out enabled);
                container.Enabled = enabled;
            }
            DeserializeTestContainer(fromNode, container);
            return container;
        }

        /// <summary>
        /// Loading stays true while the parse runs and is reset in finally. An exception such as
        /// Enum.Parse meeting an unknown product name still propagates to the caller.
        /// </summary>
        static TestCompleteTest DeserializeTestData(XmlDocument document)
        {
            TestCompleteTest tcTest = new TestCompleteTest();
            // Try to load data
            if (document.HasChildNodes)
            {
                tcTest.Loading = true;
                try
                {
                    XmlAttribute temp = null;
                    // The root is expected as the document's first child; any other name leaves
                    // the test at its defaults.
                    XmlNode tcTestNode = document.ChildNodes[0];
                    // Root node
                    if (tcTestNode.Name == rootTestElementName)
                    {
                        // Parse attributtes
                        temp = (XmlAttribute)tcTestNode.Attributes.GetNamedItem(projectFileNameAttrib);
                        if (temp != null)
                        {
                            tcTest.TestCompleteProjectFile = temp.Value;
                        }
                        temp = (XmlAttribute)tcTestNode.Attributes.GetNamedItem(clientAppNameAttrib);
                        if (temp != null)
                        {
                            tcTest.ClientApp = (TCClientApp)Enum.Parse(typeof(TCClientApp), temp.Value);
                        }
                        // Parse configuration data
                        XmlNode configurationDataRoot = tcTestNode.ChildNodes[0];
                        if (configurationDataRoot.Name == configTestElementName)
                        {
                            temp = (XmlAttribute)configurationDataRoot.Attributes.GetNamedItem(configHashNameAttrib);
                            if (temp != null)
                            {
                                tcTest.Configuration.ConfigHash = temp.Value;
                            }
                            DeserializeTestContainer(configurationDataRoot, tcTest.Configuration);
                        }
                    }
                }
                finally
                {
                    tcTest.Loading = false;
                }
            }
            return tcTest;
        }

        /// <summary>
        /// Overwrites the file at location with the serialized test.
        /// </summary>
        public static void SerializeTest(TestCompleteTest tcTest, string location)
        {
            XmlDocument document = new XmlDocument();
            SerializeTestData(document, tcTest);
            document.Save(location);
        }

        public static TestCompleteTest DeserializeTest(string location)
        {
            XmlDocument document = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            document.XmlResolver = null;
            try
            {
                // A missing or malformed file is ignored. The document stays empty, so
                // DeserializeTestData returns a default test.
                document.Load(location);
            }
            catch { }
            return DeserializeTestData(document);
        }
    }
}
