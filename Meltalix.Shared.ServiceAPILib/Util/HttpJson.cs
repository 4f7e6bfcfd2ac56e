using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace Meltalix.Shared.ServiceAPILib.Util;

/// <summary>
/// GET of a JSON body with HTTP basic auth, as the VSS server and the NVRs answer.
/// </summary>
internal static class HttpJson
{
    public static async Task<T> GetJsonAsync<T>(this HttpClient client, string url, string user, string password)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
        using var response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
    }
}
