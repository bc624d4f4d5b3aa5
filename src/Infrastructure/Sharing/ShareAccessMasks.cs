/*
 * Defines three public integer access-mask constants, one for each named share permission level.
 */
namespace LanShareAssistant.Infrastructure.Sharing
{
    public static class ShareAccessMasks
    {
        public const int Read = 1179817;
        public const int Change = 1245631;
        public const int FullControl = 2032127;
    }
}
