/// <summary>
/// A single IP and MAC address pair, both strings that default to empty.
/// </summary>
public class Network
{
    public string ip_address { get; set; } = "";
    public string mac_address { get; set; } = "";
}
