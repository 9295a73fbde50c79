/// <summary>
/// One connection observation: process id and name, remote IP and port, protocol, timestamp and
/// machine id.
/// </summary>
public class NetworkEvent
{
    public string machine_guid { get; set; }
    public int pid { get; set; }
    public string process_name { get; set; }
    public string remote_ip { get; set; }
    public int remote_port { get; set; }
    public string protocol { get; set; }
    public string timestamp { get; set; }
}
