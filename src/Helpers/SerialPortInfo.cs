namespace cydetra.Helpers;

/// <summary>One serial port in the console's port list.</summary>
public class SerialPortInfo
{
    public string PortName { get; set; } = "";
    public string? Description { get; set; }
    public bool IsSystemcore { get; set; }

    public override string ToString() =>
        string.IsNullOrEmpty(Description) ? PortName : $"{PortName} - {Description}";
}
