/*
 * Names log-output categories; Unknown is the zero default, and Invalid is the last member, after
 * Debug.
 */
namespace CDM
{
    public enum CDMOutLogOption
    {
        Unknown = 0,
        Other,
        Results,
        Subtests,
        Actions,
        Warnings,
        Status,
        DeviceErrors,
        ServiceErrors,
        SettingData,
        Statistics,
        HardwareConfiguration,
        SoftwareConfiguration,
        References,
        Debug,
        Invalid,
    }
}
