/*
 * Wraps every call to the shop's JSON endpoint. The convenience wrappers build an anonymous
 * payload and hand it to CallAsync, which goes through SendAsync. SendAsync merges action and
 * version into the serialized object, adds the token header when a token is set, posts the
 * request, and turns transport failures, non-JSON bodies and ok:false answers into ApiException. A
 * successful reply is deserialized with the shared Json options into the wrapper's result type.
 * Token is shared state: LoginAsync sets it from the login reply and LogoutAsync clears it, so
 * calls that need a session depend on a prior login.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CalsaRix.Core;

/// <summary>
/// Talks to api/app.php, the JSON endpoint. Every request is a POST with {action, version} plus the
/// action's own fields and an X-Woods-Token header.
///
/// Every endpoint answers {ok:true,...} or {ok:false,error,...}. A non-JSON body means the server is
/// down or being updated, and login:true means "session over".
/// </summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Shared with LocalSettings, which copies it for the settings file. Case-insensitive names and
    /// AllowReadingFromString let a field sent as "12" still bind to an int property. Dropping
    /// nulls on write is what lets UpdateOrderAsync send only the fields it was given.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _http;
    private readonly string _endpoint;

    public string? Token { get; set; }
    public string Server { get; }

    /// <summary>The server ended the session; the argument is the reason it gave.</summary>
    public event EventHandler<string?>? SessionExpired;

    public ApiClient(string server, string appVersion, HttpMessageHandler? handler = null)
    {
        Server = server.TrimEnd('/');
        _endpoint = Server + "/api/app.php";
        // An injected handler replaces the default network stack; the HttpClient takes it over for
        // its lifetime.
        _http = handler != null ? new HttpClient(handler) : new HttpClient();
        // A request running past 20 seconds surfaces as a TaskCanceledException, which SendAsync
        // maps to the timeout message.
        _http.Timeout = TimeSpan.FromSeconds(20);
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("CalsaRix", appVersion));
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        AppVersion = appVersion;
    }

    public string AppVersion { get; }

    // ---------------- plumbing ----------------

    public async Task<T> CallAsync<T>(string action, object? data = null, CancellationToken ct = default)
    {
        var json = await SendAsync(action, data, ct).ConfigureAwait(false);
        // A reply that deserializes to null is reported as an empty answer with status 500,
        // flagged as neither a session nor a block error.
        return json.Deserialize<T>(Json) ?? throw new ApiException("Leere Antwort vom Server.", 500, false, false);
    }

    public Task CallAsync(string action, object? data = null, CancellationToken ct = default)
        => SendAsync(action, data, ct);

    private async Task<JsonObject> SendAsync(string action, object? data, CancellationToken ct)
    {
        // Anything that doesn't serialize to a JSON object, such as a string or an array, is
        // replaced by an empty object. action and version are written afterwards, so they
        // overwrite same-named fields from data.
        var body = data == null
                ? new JsonObject()
                : JsonSerializer.SerializeToNode(data, Json) as JsonObject ?? [];
        body["action"] = action;
        body["version"] = AppVersion;

        using var req = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = new StringContent(body.ToJsonString(Json), Encoding.UTF8, "application/json")
        };
        // Before login or after logout there is no token, so the header is left out.
        if (!string.IsNullOrEmpty(Token))
            req.Headers.Add("X-Woods-Token", Token);

        HttpResponseMessage res;
        try
        {
            res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation while the caller's token is not cancelled means the HttpClient
            // timeout fired. Real caller cancellation is not caught and propagates unchanged.
            throw new ApiException("Der Server antwortet nicht (Zeitüberschreitung).", 0, false, false);
        }
        catch (HttpRequestException)
        {
            // DNS failures, refused connections and similar transport errors all become one
            // message with status 0.
            throw new ApiException("Keine Verbindung zum Server. Bitte Internet prüfen.", 0, false, false);
        }

        using (res)
        {
            var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonObject? json = null;
            // A body that isn't JSON, or is JSON but not an object (an array or a number), leaves
            // json null.
            try { json = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }

            if (json == null)
            {
                // 503 gets the maintenance message. Any other status is echoed in the text, e.g.
                // an HTML error page with 502 gives "Unerwartete Antwort vom Server (502).".
                throw new ApiException(
                    res.StatusCode == HttpStatusCode.ServiceUnavailable
                        ? "Der Server ist gerade nicht erreichbar (Wartung)."
                        : $"Unerwartete Antwort vom Server ({(int)res.StatusCode}).",
                    (int)res.StatusCode, false, false);
            }

            // Only an explicit ok:true counts as success; a missing ok falls through to the error
            // path.
            if (json["ok"]?.GetValue<bool>() == true) return json;

            // Without an error string the status forms the message, e.g. "Fehler (403).".
            var msg = json["error"]?.GetValue<string>() ?? $"Fehler ({(int)res.StatusCode}).";
            var login = json["login"]?.GetValue<bool>() == true;
            var blocked = json["adminBlocked"]?.GetValue<bool>() == true;
            // A rejected login may also carry login:true, so the event is skipped for the login
            // action itself. Handlers run synchronously, before the exception is thrown.
            if (login && action != "login") SessionExpired?.Invoke(this, msg);
            throw new ApiException(msg, (int)res.StatusCode, login, blocked);
        }
    }

    // ---------------- convenience wrappers ----------------

    public async Task<LoginResult> LoginAsync(string email, string password, string device)
    {
        var r = await CallAsync<LoginResult>("login", new { email, password, device })
            .ConfigureAwait(false);
        // The token is replaced only after a successful reply. A failed login throws before this
        // line and leaves any earlier token in place.
        Token = r.Token;
        return r;
    }

    public async Task LogoutAsync()
    {
        try { await CallAsync("logout").ConfigureAwait(false); }
        catch (ApiException) { /* a dead session can't be closed server-side anyway */ }
        // Also runs after an ApiException from the server call, so the client ends up without a
        // token even when the logout request failed.
        Token = null;
    }

    public Task<MeResult> MeAsync() => CallAsync<MeResult>("me");

    public Task<PollResult> PollAsync(string since) => CallAsync<PollResult>("poll", new { since });

    /// <summary>
    /// The day goes out in the server's yyyy-MM-dd form via Fmt.Ymd.
    /// </summary>
    public Task<OrdersResult> OrdersAsync(DateOnly day)
        => CallAsync<OrdersResult>("orders", new { day = Fmt.Ymd(day) });

    /// <summary>
    /// The reply nests the order under an order key; OrderWrap unwraps it.
    /// </summary>
    public async Task<Order> OrderAsync(string id)
        => (await CallAsync<OrderWrap>("order", new { id }).ConfigureAwait(false)).Order;

    /// <summary>Null fields are not sent, so only the given ones get written.</summary>
    public Task<OrderUpdateResult> UpdateOrderAsync(string id, string? status = null, bool? paid = null,
                                                    bool? pos = null, string? note = null)
        => CallAsync<OrderUpdateResult>("order_update", new { id, status, paid, pos, note });

    public Task<ReservationsResult> ReservationsAsync(DateOnly day)
        => CallAsync<ReservationsResult>("reservations", new { day = Fmt.Ymd(day) });

    /// <returns>whether the customer was mailed about it</returns>
    public async Task<bool> SetReservationStatusAsync(string id, string status)
        => (await CallAsync<MailFlag>("res_status", new { id, status }).ConfigureAwait(false)).Mail;

    /// <summary>
    /// The stored reservation comes back under the reply's item key and is unwrapped through
    /// ResWrap.
    /// </summary>
    public async Task<Reservation> CreateReservationAsync(NewReservation item)
        => (await CallAsync<ResWrap>("res_create", new { item }).ConfigureAwait(false)).Item;

    public Task<KitchenResult> KitchenAsync() => CallAsync<KitchenResult>("kitchen");

    public Task SetKitchenStatusAsync(string id, string status)
        => CallAsync("kitchen_status", new { id, status });

    public Task ChangePasswordAsync(string oldPw, string newPw)
        => CallAsync("password", new { oldPw, newPw });

    // ---------------- wrapper objects the server sometimes nests results in ----------------

    private sealed class OrderWrap { public Order Order { get; set; } = new(); }
    private sealed class ResWrap { public Reservation Item { get; set; } = new(); }
    private sealed class MailFlag { public bool Mail { get; set; } }

    /// <summary>
    /// Disposing the HttpClient also disposes an injected handler, since it was passed without a
    /// dispose flag.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
