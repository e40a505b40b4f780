/*
 * Loads an assembly from a file path and lists the full names of its types that carry the NUnit
 * TestFixture attribute, as one newline-separated string. The loaded assembly is held in one
 * field, so AttachToAssembly must succeed before GetTestFixtures returns anything, and Detach
 * clears that field. The class exposes no class interface of its own and is reached through
 * IaqAttributeReader.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;

namespace tcAttributeReader
{
    [ClassInterface(ClassInterfaceType.None), Guid("9F17282F-7C62-40a9-B651-E5465E80E571")]
    public class AttributeReader : IaqAttributeReader
    {
        private Assembly assembly = null;

        public AttributeReader()
        {
        }

        public bool AttachToAssembly(string fileName, out string ErrorMessage)
        {
            ErrorMessage = "";
            try
            {
                // If loading throws, the field keeps any assembly from an earlier attach.
                this.assembly = Assembly.LoadFile(fileName);
                return true;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                return false;
            }
        }

        public string GetTestFixtures()
        {
            if (this.assembly != null)
            {
                string temp = "";

                // GetTypes throws ReflectionTypeLoadException if any type fails to load; the types
                // that did load are still listed, the others come back as null.
                Type[] t;
                try
                {
                    t = this.assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    t = e.Types;
                }

                foreach (Type type in t)
                {
                    if (type == null) continue;
                    // Passing true also searches base classes for the attribute.
                    object[] attributes = type.GetCustomAttributes((typeof(NUnit.Framework.TestFixtureAttribute)), true);

                    if (attributes != null && attributes.Length > 0)
                    {
                        // Each name ends with a newline, so two fixtures give "A.B\nC.D\n".
                        temp += type.FullName + "\n";
                    }
                }
                return temp;
            }
            // An unattached reader gives the same empty result as an assembly without fixtures.
            return "";
        }

        public void Detach()
        {
            this.assembly = null;
        }
    }
}
