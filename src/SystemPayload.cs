/*
 * Check-in payload combining host identity, an inventory, a process list and untyped application
 * entries. It also carries an optional AD result, which stays null unless the caller sets it.
 */
using System.Collections.Generic;

public class SystemPayload
{
    public string hostname { get; set; } = "";
    public string machine_guid { get; set; } = "";
    public string user { get; set; } = "";
    public string timestamp { get; set; } = "";

    public Inventory inventory { get; set; } = new Inventory();

    public List<ProcessInfo> processes { get; set; } = new();

    public List<object> applications { get; set; } = new();

    public ADResult? ADStatus { get; set; }
    public string Hostname { get; set; }

   
}
