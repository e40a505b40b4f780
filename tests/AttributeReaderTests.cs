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
            string[] fixtures = reader.GetTestFixtures().Split('\n');
            Assert.Equal(new[] { "Tests.Fixtures.InheritedFixture", "Tests.Fixtures.PlainFixture", "" }, Sorted(fixtures));
            reader.Detach();
            Assert.Equal("", reader.GetTestFixtures());
        }

        static string[] Sorted(string[] lines)
        {
            System.Array.Sort(lines, (a, b) => a == "" ? 1 : b == "" ? -1 : string.CompareOrdinal(a, b));
            return lines;
        }

        [Fact]
        public void AnAssemblyWithoutFixturesGivesEmptyText()
        {
            IaqAttributeReader reader = new AttributeReader();
            string error;
            Assert.True(reader.AttachToAssembly(typeof(UserClassLib.CWorker).Assembly.Location, out error));
            Assert.Equal("", reader.GetTestFixtures());
        }

        [Fact]
        public void ABadPathGivesFalseAndTheMessage()
        {
            IaqAttributeReader reader = new AttributeReader();
            string error;
            Assert.False(reader.AttachToAssembly(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "no such assembly.dll"), out error));
            Assert.NotEqual("", error);
            Assert.Equal("", reader.GetTestFixtures());
        }
    }
}
