/// <summary>
/// The directory the server assigns to this machine.
/// </summary>
public class ADConfig
{
    public string domain { get; set; }
    public string domain_controller { get; set; }
}
