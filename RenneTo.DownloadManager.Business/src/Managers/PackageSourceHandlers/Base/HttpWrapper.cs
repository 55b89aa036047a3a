/*
 * Fetches a URL's body as text through one static HttpClient shared by all calls; a non-success
 * status throws HttpRequestException.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace RenneTo.DownloadManager.Business.Managers.PackageSourceHandlers.Base
{
    public static class HttpWrapper
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        public static async Task<string> GetString(string url)
        {
            return await _httpClient.GetStringAsync(url);
        }
    }
}
