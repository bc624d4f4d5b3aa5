/*
 * Defines enums for a device's recovery status and for how strongly a volume matched.
 */
namespace LanShareAssistant.Application.Devices
{
    public enum DeviceRecoveryStatus
    {
        Online,
        Offline,
        NeedsReview,
        NeedsRepairConfirmation,
        Error
    }

    public enum VolumeMatchKind
    {
        Strong,
        Review,
        Conflict
    }
}
