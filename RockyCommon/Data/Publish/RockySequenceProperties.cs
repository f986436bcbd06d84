/*
 * Declares sequence-level properties; with no access modifier, they are all private to the class.
 */
namespace RockyCommon.Data.Publish
{
    public class RockySequenceProperties
    {
        string Guid { get; set; }
        string DeviceName { get; set; }
        string ManufacturerName { get; set; }
        string FirmwareRevision { get; set; }
        string SoftwareRevision { get; set; }
        string PatientId { get; set; }
    }
}
