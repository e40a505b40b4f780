/*
 * Names the product a connector attaches to; tests store the member name in their XML.
 */
namespace TestComplete5.VSI.Tests
{
    enum TCClientApp
    {
        TestComplete = 0,
        TestExecute = 1
    }
}
