/// <summary>
/// One file observation: machine id, path, SHA-256 hash and a string timestamp.
/// </summary>
public class FileEvent
{
    public string machine_guid { get; set; }
    public string file_path { get; set; }
    public string sha256 { get; set; }
    public string timestamp { get; set; }
}
