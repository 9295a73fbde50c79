/// <summary>
/// Bundles the OS, hardware and network records, each created at construction rather than left
/// null.
/// </summary>
public class Inventory
{
    public OSInfo os { get; set; } = new OSInfo();
    public Hardware hardware { get; set; } = new Hardware();
    public Network network { get; set; } = new Network();
}
