/*
 * Internal outcome states; Passed is zero, so it is the default value.
 */
namespace CDM
{
    internal enum DCStatus
    {
        Passed = 0,
        Failed,
        Aborted,
        Unknown,
    };
}
