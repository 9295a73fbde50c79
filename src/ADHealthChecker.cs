/*
 * Probes a domain controller three ways: a DNS lookup, a TCP connect to port 389 and a TCP connect
 * to port 88. It folds the answers into one result whose status is "Healthy" only when all three
 * succeed. The probes are awaited one after another, so a host that answers none takes about nine
 * seconds.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

/// <summary>
/// Checks that the domain controller resolves and answers LDAP and Kerberos.
/// </summary>
public class ADHealthChecker
{
    public async Task<ADResult> RunAsync(ADConfig config)
    {
        var host = config.domain_controller;
        using var ldap = new TcpClient();
        using var kerberos = new TcpClient();
        var result = new ADResult
        {
            domain = config.domain, domain_controller = host,
            dns_resolved = await Within3Seconds(() => Dns.GetHostAddressesAsync(host)),
            ldap_reachable = await Within3Seconds(() => ldap.ConnectAsync(host, 389)),
            kerberos_reachable = await Within3Seconds(() => kerberos.ConnectAsync(host, 88)),
            checked_at = DateTime.UtcNow.ToString("o")
        };
        result.status = result.dns_resolved && result.ldap_reachable && result.kerberos_reachable ? "Healthy" : "Unhealthy";
        return result;
    }

    private static async Task<bool> Within3Seconds(Func<Task> attempt)
    {
        try
        {
            var task = attempt();
            // True only if the attempt finishes before the three-second delay and without fault;
            // on a timeout the attempt is left running and false comes back.
            return await Task.WhenAny(task, Task.Delay(3000)) == task && task.Status == TaskStatus.RanToCompletion;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
