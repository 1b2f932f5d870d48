namespace ZenriZa.HyperV.Agent;

/// <summary>
/// One configured storage profile: where a VM's instance files, system and data disks live, where
/// its golden images are found, and the sellable capacity of those roots.
/// </summary>
public sealed class StorageProfileDefinition
{
    public string StorageProfileId { get; set; } = "default";
    public string InstanceRoot { get; set; } = string.Empty;
    public string ImageRoot { get; set; } = string.Empty;
    public string SystemVhdRoot { get; set; } = string.Empty;
    public string DataVhdRoot { get; set; } = string.Empty;
    /// <summary>
    /// Empty means template manifests are looked up beside the images in ImageRoot.
    /// </summary>
    public string ManifestRoot { get; set; } = string.Empty;
    public StorageCapacityDefinition Capacity { get; set; } = new();
}

/// <summary>
/// A null quota leaves that disk class unlimited. The physical reserve of a volume is the larger of
/// MinimumPhysicalFreeGB and MinimumPhysicalFreePercent of its size; provisioning also needs
/// ProvisioningHeadroomGB above that reserve.
/// </summary>
public sealed class StorageCapacityDefinition
{
    public bool Enabled { get; set; }
    public long? SystemDiskQuotaGB { get; set; }
    public long? DataDiskQuotaGB { get; set; }
    public long MinimumPhysicalFreeGB { get; set; } = 50;
    public int MinimumPhysicalFreePercent { get; set; } = 10;
    public long ProvisioningHeadroomGB { get; set; } = 20;

    public void Validate(string storageProfileId)
    {
        if (SystemDiskQuotaGB is < 1 || DataDiskQuotaGB is < 0)
        {
            throw new InvalidOperationException(
                $"StorageProfile {storageProfileId} Capacity quotas must be positive when configured.");
        }
        if (MinimumPhysicalFreeGB < 0 || ProvisioningHeadroomGB < 0
            || MinimumPhysicalFreePercent is < 0 or > 90)
        {
            throw new InvalidOperationException(
                $"StorageProfile {storageProfileId} Capacity reserve values are out of range.");
        }
    }
}
