using LanShareAssistant.Domain;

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

    public interface IPathProbe
    {
        bool DirectoryExists(string path);
    }

    public enum VolumeMatchKind
    {
        Strong,
        Review,
        Conflict
    }
}
