/// <summary>
/// Operating system version and architecture strings, both defaulting to empty.
/// </summary>
public class OSInfo
{
    public string os_version { get; set; } = "";
    public string architecture { get; set; } = "";
}
