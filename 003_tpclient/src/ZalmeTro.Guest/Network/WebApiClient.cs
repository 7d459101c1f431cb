using System.Text;
using Newtonsoft.Json;

namespace ZalmeTro.Guest.Network
{
    /// <summary>
    /// Client of the product web API (sign-in) under AppConstants.WebApiBaseUrl.
    /// </summary>
    public sealed class WebApiClient : IDisposable
    {
        private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
        private readonly string _baseUrl;

        public WebApiClient(string baseUrl)
        {
            _baseUrl = baseUrl.TrimEnd('/');
        }

        public async Task<WebApiLoginResult?> LoginAsync(string loginId, string password)
        {
            var body = JsonConvert.SerializeObject(new { loginId, password });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(_baseUrl + "/api/user/login.php", content).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<WebApiLoginResult>(text);
        }

        public void Dispose() => _httpClient.Dispose();
    }

    public sealed class WebApiLoginResult
    {
        [JsonProperty("success")] public bool Success { get; set; }
        [JsonProperty("message")] public string? Message { get; set; }
        [JsonProperty("token")] public string? Token { get; set; }
        [JsonProperty("user")] public WebApiUser? User { get; set; }
    }

    public sealed class WebApiUser
    {
        [JsonProperty("loginId")] public string? LoginId { get; set; }
    }
}
