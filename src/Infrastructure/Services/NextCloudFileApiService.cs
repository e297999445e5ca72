/*
 * Filters a list of links down to those found among the configured account's share URLs, which are
 * fetched in one synchronous OCS request with basic authentication; a non-success status or
 * unexpected JSON throws instead of returning a list.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Braritor.DownloadPortal.Infrastructure.Services.Interfaces;

namespace Braritor.DownloadPortal.Infrastructure.Services
{
    /// <summary>
    /// Reads the account's shares through NextCloud's OCS share API.
    /// </summary>
    public class NextCloudFileApiService : INextCloudFileApiService
    {
        /// <summary>
        /// Static, so every instance shares one client and its pooled connections.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly NextCloudConfiguration _config;

        public NextCloudFileApiService(NextCloudConfiguration config)
        {
            _config = config;
        }

        public List<string> GetValidLinks(List<string> links)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, _config.Url.TrimEnd('/') + "/ocs/v2.php/apps/files_sharing/api/v1/shares?format=json");
            request.Headers.Add("OCS-APIRequest", "true");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_config.UserName}:{_config.Password}")));
            using var response = _httpClient.Send(request);
            response.EnsureSuccessStatusCode();

            using var json = JsonDocument.Parse(response.Content.ReadAsStream());
            // A share without a url property throws; matching uses the set's ordinal comparer, so
            // it is exact and case-sensitive, and a trailing slash makes a link miss.
            var sharedUrls = json.RootElement.GetProperty("ocs").GetProperty("data").EnumerateArray()
                .Select(share => share.GetProperty("url").GetString()).ToHashSet();
            // Input order and duplicate links are kept.
            return links.Where(link => sharedUrls.Contains(link)).ToList();
        }
    }
}
