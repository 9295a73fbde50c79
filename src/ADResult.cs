/// <summary>
/// One directory health check, "Healthy" only when all three answer.
/// </summary>
public class ADResult
{
    public string domain { get; set; }
    public string domain_controller { get; set; }
    public bool dns_resolved { get; set; }
    public bool ldap_reachable { get; set; }
    public bool kerberos_reachable { get; set; }
    public string status { get; set; }
    public string checked_at { get; set; }
}
