/*
 * Posts a text message to a Telegram chat through the bot HTTP API and returns whether it
 * succeeded. Exceptions, including the 15-second timeout, are logged and turned into false.
 */
using System.Net.Http.Json;

namespace LanmeLia.Core.Services;

public static class Telegram
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Used when LANMELIA_TELEGRAM_API is unset or empty; a trailing slash is trimmed either way.
    /// </summary>
    static string ApiBase =>
        (Environment.GetEnvironmentVariable("LANMELIA_TELEGRAM_API") is { Length: > 0 } v ? v : "https://api.telegram.org").TrimEnd('/');

    public static async Task<bool> SendAsync(string botToken, string chatId, string text)
    {
        if (string.IsNullOrWhiteSpace(botToken) || string.IsNullOrWhiteSpace(chatId)) return false;
        try
        {
            // The bot token goes in the URL path, while chat_id and text are sent as a JSON body.
            // A non-success status returns false without logging.
            var res = await Http.PostAsJsonAsync($"{ApiBase}/bot{botToken}/sendMessage", new { chat_id = chatId, text });
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex) { AppLog.Warn(L.T("Telegram send failed: " + ex.Message, "Gửi Telegram thất bại: " + ex.Message), "alert"); return false; }
    }
}
