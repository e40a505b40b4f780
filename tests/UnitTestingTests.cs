/*
 * Checks that UnitTesting.AddClasses queues types in call order across calls, and that
 * ReadClsToUnitTesting appends them to the list and empties the queue, so a second read adds
 * nothing.
 */
using System.Collections;
using TestComplete;
using Xunit;

namespace Tests
{
    public class UnitTestingTests
    {
        [Fact]
        public void QueuedTypesAreHandedOverOnce()
        {
            UnitTesting.AddClasses(new[] { typeof(string), typeof(int) });
            UnitTesting.AddClasses(new[] { typeof(UnitTestingTests) });
            ArrayList first = new ArrayList();
            UnitTesting.ReadClsToUnitTesting(first);
            Assert.Equal(new object[] { typeof(string), typeof(int), typeof(UnitTestingTests) }, first.ToArray());

            ArrayList second = new ArrayList();
            UnitTesting.ReadClsToUnitTesting(second);
            Assert.Empty(second);
        }
    }
}
