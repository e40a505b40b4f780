/*
 * Severities that ExecuteSolution maps to MSBuild message, warning and error calls.
 */
namespace TC5
{
    public enum TCLogItemType
    {
        itMessage,
        itWarning,
        itError,
    }
}
