/*
 * Holds one disk's details as text fields and combines two partial descriptions of it. Merge
 * builds a copy in which each blank field is filled from the other record, using Pick to choose
 * the first non-blank candidate.
 */
namespace RigCheck;

internal sealed record DiskInfo(
    string DisplayName,
    string SerialNumber,
    string Size,
    string InterfaceType,
    string MediaType,
    string Partitions,
    string BytesPerSector,
    string ScsiBus,
    string ScsiTargetId,
    string BusType,
    string SpindleSpeed,
    string HealthStatus,
    string OperationalStatus,
    string FirmwareVersion,
    string LogicalSectorSize,
    string PhysicalSectorSize,
    string FriendlyName)
{
    /// <summary>
    /// Values from this record win, other only fills blanks, and neither input is changed.
    /// DisplayName falls back to this record's FriendlyName before either of other's names, so a
    /// disk known only by a friendly name still gets a display name.
    /// </summary>
    public DiskInfo Merge(DiskInfo other)
    {
        return this with
        {
            DisplayName = Pick(DisplayName, FriendlyName, other.DisplayName, other.FriendlyName),
            SerialNumber = Pick(SerialNumber, other.SerialNumber),
            Size = Pick(Size, other.Size),
            InterfaceType = Pick(InterfaceType, other.InterfaceType),
            MediaType = Pick(MediaType, other.MediaType),
            Partitions = Pick(Partitions, other.Partitions),
            BytesPerSector = Pick(BytesPerSector, other.BytesPerSector),
            ScsiBus = Pick(ScsiBus, other.ScsiBus),
            ScsiTargetId = Pick(ScsiTargetId, other.ScsiTargetId),
            BusType = Pick(BusType, other.BusType),
            SpindleSpeed = Pick(SpindleSpeed, other.SpindleSpeed),
            HealthStatus = Pick(HealthStatus, other.HealthStatus),
            OperationalStatus = Pick(OperationalStatus, other.OperationalStatus),
            FirmwareVersion = Pick(FirmwareVersion, other.FirmwareVersion),
            LogicalSectorSize = Pick(LogicalSectorSize, other.LogicalSectorSize),
            PhysicalSectorSize = Pick(PhysicalSectorSize, other.PhysicalSectorSize),
            FriendlyName = Pick(FriendlyName, other.FriendlyName)
        };
    }

    /// <summary>
    /// Null, empty and whitespace-only values all count as blank: Pick(" ", "SSD") gives "SSD", and
    /// all-blank input gives string.Empty, so merged fields are never null.
    /// </summary>
    private static string Pick(params string[] values)
    {
        return values.FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }
}
