/*
 * Stored identity of a disk volume, kept as several identifiers plus its last mount path and drive
 * letter.
 */
using System.Runtime.Serialization;

namespace LanShareAssistant.Domain
{
    [DataContractAttribute]
    public sealed class VolumeIdentity
    {
        [DataMemberAttribute(Order = 1)] public string VolumeGuid { get; set; }
        [DataMemberAttribute(Order = 2)] public string VolumeSerial { get; set; }
        [DataMemberAttribute(Order = 3)] public string FileSystem { get; set; }
        [DataMemberAttribute(Order = 4)] public string Label { get; set; }
        [DataMemberAttribute(Order = 5)] public long Capacity { get; set; }
        [DataMemberAttribute(Order = 6)] public string StableMountPath { get; set; }
        [DataMemberAttribute(Order = 7)] public string LastKnownDriveLetter { get; set; }
    }

    /// <summary>
    /// Not a data contract, so it is not persisted: it pairs a stored identity with where the
    /// volume is mounted now and whether it is ready.
    /// </summary>
    public sealed class VolumeState
    {
        public VolumeIdentity Identity { get; set; }
        public string CurrentDriveLetter { get; set; }
        public string CurrentMountPath { get; set; }
        public bool IsReady { get; set; }
        public bool IsRemovable { get; set; }
    }
}
