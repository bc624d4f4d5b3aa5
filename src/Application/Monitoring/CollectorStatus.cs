/*
 * Defines three outcomes for a monitoring collector: success, failure, or unavailable.
 */
namespace LanShareAssistant.Application.Monitoring
{
    public enum CollectorStatus
    {
        Success,
        Failed,
        Unavailable
    }
}
