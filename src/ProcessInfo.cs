/// <summary>
/// Snapshot of one running process: machine id, process and parent ids, names, path, command line,
/// user, SHA-256 hash and start time. It also holds risk fields: three booleans, a signer name, one
/// risk_flags string and a free-text process type.
/// </summary>
public class ProcessInfo
{
    public string machine_guid { get; set; }

    public int pid { get; set; }
    public int parent_pid { get; set; }

    public string name { get; set; }
    public string normalized_name { get; set; }
    public string path { get; set; }
    public string command_line { get; set; }

    public string user { get; set; }

    public string sha256 { get; set; }

    public string start_time { get; set; }

    // Risk / classification
    public bool suspicious_path { get; set; }
    public bool is_admin { get; set; }
    public bool is_signed { get; set; }
    public string signer { get; set; }
    public string risk_flags { get; set; }

    public string process_type { get; set; }
}
