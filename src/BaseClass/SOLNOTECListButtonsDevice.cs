namespace SOLNOTEC.BaseClass;

/// <summary>
/// A device whose buttons the host shows as a list.
/// </summary>
public class SOLNOTECListButtonsDevice
{
    public string Name { get; set; } = string.Empty;
}
