using NUnit.Framework;

// Test data for the AttributeReaderTests: NUnit fixtures that AttributeReader must list.
namespace Tests.Fixtures
{
    [TestFixture]
    public class PlainFixture { }

    public class InheritedFixture : PlainFixture { }

    public class NoFixture { }
}
