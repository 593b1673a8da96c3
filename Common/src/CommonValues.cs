/*
 * Holds the shared text for reporting an unhandled exception.
 */
namespace Common
{
    public static class CommonValues
    {
        public const string UNHANDLED_EXCEPTION_MSG = "An unhandled exception has occurred";
    }
}
