/*
 * Defines a three-level access enum and a matching three-value share right enum.
 */
namespace LanShareAssistant.Domain
{
    public enum AccessLevel
    {
        None,
        ReadOnly,
        ReadWrite
    }

    public enum ShareRight
    {
        None,
        Read,
        Change
    }
}
