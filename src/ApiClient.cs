using System.Threading.Tasks;

/// <summary>
/// Sends directory health results to the server.
/// </summary>
public class ApiClient
{
    public Task SendADResultAsync(string machine_guid, ADResult result) =>
        CheckinClient.Post($"api/ad-result/{machine_guid}", result);
}
