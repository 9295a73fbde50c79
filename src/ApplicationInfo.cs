/// <summary>
/// Data record for one installed application; every field, including the install date, is a string.
/// </summary>
public class ApplicationInfo
{
    public string name { get; set; }
    public string version { get; set; }
    public string publisher { get; set; }
    public string install_location { get; set; }
    public string install_date { get; set; }
}
