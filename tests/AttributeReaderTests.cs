/*
 * Tests AttributeReader through its IaqAttributeReader interface: attach to an assembly by path,
 * read the fixture list as text, then detach. AttachToAssembly must come first; GetTestFixtures
 * gives one type name per line, each ending in '\n', and gives "" after Detach, after a failed
 * attach, or when no type is a fixture. One test runs the reader in its own AppDomain, whose base
 * folder holds no xunit, so types built on xunit cannot be loaded there; the fixtures must still
 * be listed.
 */
using System;
using System.IO;
using tcAttributeReader;
using Xunit;

namespace Tests
{
    public class AttributeReaderTests
    {
        [Fact]
        public void ListsTheFixturesOfAnAssembly()
        {
            IaqAttributeReader reader = new AttributeReader();
            string error;
            Assert.True(reader.AttachToAssembly(typeof(AttributeReaderTests).Assembly.Location, out error));
            Assert.Equal("", error);
            // Every name ends in '\n', so Split leaves an empty last entry, and the expected
            // arrays end with "".
            string[] fixtures = reader.GetTestFixtures().Split('\n');
            // InheritedFixture carries no attribute of its own and is listed through its base
            // PlainFixture; NoFixture is not listed.
            Assert.Equal(new[] { "Tests.Fixtures.InheritedFixture", "Tests.Fixtures.PlainFixture", "" }, Sorted(fixtures));
            reader.Detach();
            Assert.Equal("", reader.GetTestFixtures());
        }

        static string[] Sorted(string[] lines)
        {
            // The reader's order is not asserted, so names are sorted ordinally and the empty
            // entry is forced last. For example, { "", "B", "A" } becomes { "A", "B", "" }.
            System.Array.Sort(lines, (a, b) => a == "" ? 1 : b == "" ? -1 : string.CompareOrdinal(a, b));
            return lines;
        }

        [Fact]
        public void FixturesAreListedWhenSomeTypesCannotBeLoaded()
        {
            // As in the tool's process, the reader's folder lacks the test assembly's references
            // (xunit), so the types built on them cannot be loaded.
            string folder = Path.Combine(Path.GetTempPath(), "reader-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string name in new[] { "tcAttributeReader.dll", "nunit.framework.dll", "Tests.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(folder, name));
            // ApplicationBase makes the new domain probe only the temporary folder, which holds
            // the three copied DLLs and no xunit.
            AppDomain domain = AppDomain.CreateDomain("tool", null, new AppDomainSetup { ApplicationBase = folder });
            domain.SetData("path", Path.Combine(folder, "Tests.dll"));
            // DoCallBack runs the static method inside the new domain. The path goes in and the
            // result comes out as domain data strings.
            domain.DoCallBack(ReadFixturesInThisDomain);
            string fixtures = (string)domain.GetData("fixtures");
            // The domain is unloaded before the folder is deleted, so the copied DLLs are no
            // longer in use.
            AppDomain.Unload(domain);
            Directory.Delete(folder, true);
            Assert.Equal(new[] { "Tests.Fixtures.InheritedFixture", "Tests.Fixtures.PlainFixture", "" }, Sorted(fixtures.Split('\n')));
        }

        static void ReadFixturesInThisDomain()
        {
            IaqAttributeReader reader = new AttributeReader();
            string error;
            reader.AttachToAssembly((string)AppDomain.CurrentDomain.GetData("path"), out error);
            AppDomain.CurrentDomain.SetData("fixtures", reader.GetTestFixtures());
        }

        [Fact]
        public void AnAssemblyWithoutFixturesGivesEmptyText()
        {
            IaqAttributeReader reader = new AttributeReader();
            string error;
            // UserClassLib has no fixtures, so the text is "" with no trailing newline.
            Assert.True(reader.AttachToAssembly(typeof(UserClassLib.CWorker).Assembly.Location, out error));
            Assert.Equal("", reader.GetTestFixtures());
        }

        [Fact]
        public void ABadPathGivesFalseAndTheMessage()
        {
            IaqAttributeReader reader = new AttributeReader();
            string error;
            // A missing file makes AttachToAssembly return false with a non-empty message and
            // leaves the fixture list empty.
            Assert.False(reader.AttachToAssembly(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "no such assembly.dll"), out error));
            Assert.NotEqual("", error);
            Assert.Equal("", reader.GetTestFixtures());
        }
    }
}
