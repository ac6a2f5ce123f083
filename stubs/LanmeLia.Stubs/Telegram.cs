// Stands in for the Telegram Bot API (Core's Telegram.SendAsync, pointed here by
// LANMELIA_TELEGRAM_API = {base}/telegram): POST bot{token}/sendMessage checks the token's form,
// the chat and the text, and records each message — in memory and one JSON line each in
// telegram/messages.jsonl — so a test or a person can read what the program sent
// (GET /telegram/stub/messages, a stand-in-only call).
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanmeLia.Stubs;

public static class TelegramServer
{
    public sealed record Message(long MessageId, string Bot, string ChatId, string Text, DateTime At);

    private static IResult Error(int code, string description) =>
        Results.Json(new { ok = false, error_code = code, description }, statusCode: code);

    public static void Map(WebApplication app, StubOptions o)
    {
        var file = Path.Combine(o.Data, "telegram", "messages.jsonl");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var sent = new List<Message>();

        app.MapPost("/telegram/bot{token}/sendMessage", async (string token, HttpRequest r) =>
        {
            // A bot token is "<bot id>:<secret>"; anything else is refused as Telegram does.
            if (!Regex.IsMatch(token, @"^\d+:[A-Za-z0-9_-]+$")) return Error(401, "Unauthorized");
            JsonElement body;
            try { body = await JsonSerializer.DeserializeAsync<JsonElement>(r.Body); }
            catch (JsonException) { return Error(400, "Bad Request: the body is not JSON"); }
            string Field(string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v)
                ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : ""
                : "";
            var chat = Field("chat_id");
            var text = Field("text");
            if (chat.Length == 0) return Error(400, "Bad Request: chat not found");
            if (text.Trim().Length == 0) return Error(400, "Bad Request: message text is empty");
            Message m;
            lock (sent)
            {
                m = new Message(sent.Count + 1, token[..token.IndexOf(':')], chat, text, DateTime.UtcNow);
                sent.Add(m);
                File.AppendAllText(file, JsonSerializer.Serialize(m) + "\n");
            }
            return Results.Json(new { ok = true, result = new { message_id = m.MessageId, chat = new { id = chat }, date = new DateTimeOffset(m.At).ToUnixTimeSeconds(), text } });
        });

        app.MapGet("/telegram/stub/messages", (string? chat_id) =>
        {
            lock (sent) return Results.Json(sent.Where(m => chat_id == null || m.ChatId == chat_id).ToList());
        });
    }
}
