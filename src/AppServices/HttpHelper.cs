namespace LantaNia.AppServices;

using LantaNia.AppModel;

/// <summary>
/// Requests to the office's servers over one shared client. Replies come back as text; a request
/// that fails returns the exception's message instead, and callers judge the text.
/// </summary>
public static class HttpHelper
{
    private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Posts to AppConfigModel.UrlApi + path; timeoutTicks of 0 or less means the default 30 s.
    /// </summary>
    public static async Task<string> HttpPostRequest(string path, HttpContent content, long timeoutTicks = 0)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutTicks > 0 ? TimeSpan.FromTicks(timeoutTicks) : DefaultTimeout);
            using var response = await Client.PostAsync(AppConfigModel.UrlApi + path, content, cts.Token);
            return await response.Content.ReadAsStringAsync(cts.Token);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Gets baseUrl + path + query (the query starts with "?").
    /// </summary>
    public static async Task<string> HttpGetRequest(string baseUrl, string path, string query)
    {
        try
        {
            using var cts = new CancellationTokenSource(DefaultTimeout);
            using var response = await Client.GetAsync(baseUrl + path + query, cts.Token);
            return await response.Content.ReadAsStringAsync(cts.Token);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}
