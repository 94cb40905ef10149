using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using CalsaRix.Core;

namespace CalsaRix.Tests;

public class ApiClientTests
{
    /// <summary>Answers every request with the given function and keeps what was sent.</summary>
    sealed class Handler(Func<JsonObject, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<(string Url, string? Token, JsonObject Body)> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Every request is read as a JSON object body, so every call under test must send one.
            var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!.AsObject();
            // When the header is absent, TryGetValues leaves token null and Sent records null; the
            // login test relies on this.
            request.Headers.TryGetValues("X-Woods-Token", out var token);
            Sent.Add((request.RequestUri!.ToString(), token?.Single(), body));
            return answer(body);
        }
    }

    static HttpResponseMessage Reply(HttpStatusCode code, string text)
        => new(code) { Content = new StringContent(text, Encoding.UTF8, "application/json") };

    static ApiClient Client(Handler h) => new("http://backend.test/", "1.2.3", h);

    [Fact]
    public async Task Login_sends_action_version_and_fields_then_the_token_header()
    {
        // Login gets a token and every other action gets a me answer, so the second request shows
        // whether the token from login is sent.
        var h = new Handler(b => Reply(HttpStatusCode.OK, (string)b["action"]! == "login"
            ? """{"ok":true,"token":"t-1","user":{"id":"7","name":"Küche","email":"k@x","role":"kitchen"},"config":{"features":{"print":false}}}"""
            : """{"ok":true,"user":{"id":"7","role":"kitchen"},"config":{}}"""));
        using var api = Client(h);

        var login = await api.LoginAsync("k@x", "geheim", "PC-1");
        await api.MeAsync();

        Assert.True(login.User.IsKitchen);
        Assert.False(login.Config.Features.Print);
        var (url, token, body) = h.Sent[0];
        Assert.Equal("http://backend.test/api/app.php", url);
        Assert.Null(token);
        Assert.Equal("login", (string)body["action"]!);
        Assert.Equal("1.2.3", (string)body["version"]!);
        Assert.Equal(("k@x", "geheim", "PC-1"), ((string)body["email"]!, (string)body["password"]!, (string)body["device"]!));
        Assert.Equal("me", (string)h.Sent[1].Body["action"]!);
        Assert.Equal("t-1", h.Sent[1].Token);
    }

    [Fact]
    public async Task Orders_of_a_day_read_allergen_codes_given_as_strings_and_numbers()
    {
        // Allergens mix a string, a number and an object. The expected Codes "A, 7, 3" show that
        // the object is skipped and the additives follow. The total arrives as the string "23.50".
        var h = new Handler(_ => Reply(HttpStatusCode.OK, """
            {"ok":true,"date":"2026-12-24","unpaidOtherDays":2,"orders":[{"id":"o1","nr":"1042","status":"new",
             "payment":"transfer","paid":false,"total":"23.50","customer":{"first":"Anna","last":"Berg","phone":"0171"},
             "items":[{"name":"Schnitzel","qty":2,"price":9.5,"allergens":["A",7,{"x":1}],"additives":[3]}]}]}
            """));
        using var api = Client(h);

        var r = await api.OrdersAsync(new DateOnly(2026, 12, 24));

        Assert.Equal("2026-12-24", (string)h.Sent[0].Body["day"]!);
        Assert.Equal(2, r.UnpaidOtherDays);
        var o = Assert.Single(r.Orders);
        Assert.Equal("A, 7, 3", o.Items[0].Codes);
        // 2 × 9.50 = 19.
        Assert.Equal(19m, o.Items[0].LineTotal);
        var row = new OrderRow(o);
        Assert.Equal("Anna Berg", row.Customer);
        Assert.Equal("Überweisung · offen", row.Payment);
        Assert.Equal("Neu – wartet auf Annahme", row.Group);
        Assert.Equal("23,50 €", row.Total);
    }

    [Fact]
    public async Task Changing_an_order_sends_only_the_given_fields()
    {
        var h = new Handler(_ => Reply(HttpStatusCode.OK,
            """{"ok":true,"order":{"id":"o1","status":"preparing"},"mail":"Der Kunde wurde per E-Mail informiert."}"""));
        using var api = Client(h);

        var r = await api.UpdateOrderAsync("o1", status: "preparing");

        var body = h.Sent[0].Body;
        Assert.Equal("order_update", (string)body["action"]!);
        Assert.Equal("preparing", (string)body["status"]!);
        // Arguments that are left out must not appear as keys at all, not even with null.
        Assert.False(body.ContainsKey("paid") || body.ContainsKey("pos") || body.ContainsKey("note"));
        Assert.Equal("preparing", r.Order.Status);
        Assert.StartsWith("Der Kunde", r.Mail);
    }

    [Fact]
    public async Task Reservations_are_listed_and_confirmed()
    {
        // The answer {"mail":true} to the status change becomes the bool returned by
        // SetReservationStatusAsync.
        var h = new Handler(b => Reply(HttpStatusCode.OK, (string)b["action"]! == "reservations"
            ? """{"ok":true,"date":"2026-12-24","reservations":[{"id":"r1","first":"Paul","last":"Kern","persons":4,"phone":"030","email":"p@k.de","status":"pending"}]}"""
            : """{"ok":true,"mail":true}"""));
        using var api = Client(h);

        var list = await api.ReservationsAsync(new DateOnly(2026, 12, 24));
        var mailed = await api.SetReservationStatusAsync("r1", "confirmed");

        var row = new ReservationRow(Assert.Single(list.Reservations));
        Assert.Equal(("Paul Kern", "4 Pers.", "030 · p@k.de"), (row.Name, row.Persons, row.Contact));
        Assert.True(row.CanConfirm);
        Assert.True(mailed);
        Assert.Equal(("r1", "confirmed"), ((string)h.Sent[1].Body["id"]!, (string)h.Sent[1].Body["status"]!));
    }

    [Fact]
    public async Task Polled_pending_items_become_the_notification_texts()
    {
        // Today's date is used so that both notifications read "Heute". The $$$ raw string keeps
        // the JSON braces literal and inserts only {{{today}}}.
        var today = Fmt.Ymd(Fmt.Today);
        using var api = Client(new Handler(_ => Reply(HttpStatusCode.OK, $$$"""
            {"ok":true,"since":"2026-12-10T12:00:00Z","newOrders":[{"id":"o1","nr":"1042"}],"pending":{
             "orders":[{"id":"o1","nr":"1042","method":"delivery","date":"{{{today}}}","time":"18:30","payment":"transfer","total":23.5,
                        "customer":{"first":"Anna","last":"Berg","phone":"0171"}}],
             "reservations":[{"id":"r1","date":"{{{today}}}","time":"19:00","persons":4,"first":"Paul","last":"Kern","note":"Fenster"}]}}
            """)));

        var poll = await api.PollAsync("");

        Assert.Equal("2026-12-10T12:00:00Z", poll.Since);
        var order = NotifItem.From(Assert.Single(poll.Pending.Orders));
        Assert.Equal(("o:o1", "Neue Bestellung 1042", "Anna Berg · 0171"), (order.Key, order.Title, order.Line1));
        Assert.Equal("Lieferung Heute 18:30 Uhr · 23,50 € · Überweisung", order.Line2);
        var res = NotifItem.From(Assert.Single(poll.Pending.Reservations));
        Assert.Equal(("r:r1", "Neue Reservierung · 4 Pers.", "Heute 19:00 Uhr · „Fenster“"), (res.Key, res.Title, res.Line2));
        Assert.Equal("Bestätigen", res.ActionLabel);
    }

    [Fact]
    public async Task An_error_answer_becomes_an_ApiException_and_login_true_ends_the_session()
    {
        // Only order gets a 404. Everything else, login included, gets a 401 with login:true and
        // adminBlocked:true.
        var h = new Handler(b => (string)b["action"]! switch
        {
            "order" => Reply(HttpStatusCode.NotFound, """{"ok":false,"error":"Bestellung nicht gefunden."}"""),
            _ => Reply(HttpStatusCode.Unauthorized, """{"ok":false,"error":"Sitzung abgelaufen.","login":true,"adminBlocked":true}"""),
        });
        using var api = Client(h);
        var expired = new List<string?>();
        api.SessionExpired += (_, reason) => expired.Add(reason);

        var notFound = await Assert.ThrowsAsync<ApiException>(() => api.OrderAsync("x"));
        var wrongLogin = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("a", "b", "c"));
        Assert.Empty(expired);                                     // a failed login is no expired session
        // The same 401 on a normal call must raise SessionExpired exactly once, with the error
        // text as the reason.
        var over = await Assert.ThrowsAsync<ApiException>(() => api.KitchenAsync());

        Assert.Equal(("Bestellung nicht gefunden.", 404, false), (notFound.Message, notFound.Status, notFound.IsNetwork));
        Assert.True(wrongLogin.Login);
        Assert.Equal(("Sitzung abgelaufen.", 401, true, true), (over.Message, over.Status, over.Login, over.Blocked));
        Assert.Equal(["Sitzung abgelaufen."], expired);
    }

    [Fact]
    public async Task A_body_that_is_not_json_tells_maintenance_from_other_failures()
    {
        // The handler reads code when it answers, so changing code between the two calls changes
        // the status. A 503 without JSON means maintenance; a 500 gets the general text.
        var code = HttpStatusCode.ServiceUnavailable;
        using var api = Client(new Handler(_ => new HttpResponseMessage(code) { Content = new StringContent("<html>") }));

        var maint = await Assert.ThrowsAsync<ApiException>(() => api.MeAsync());
        code = HttpStatusCode.InternalServerError;
        var other = await Assert.ThrowsAsync<ApiException>(() => api.MeAsync());

        Assert.Equal(("Der Server ist gerade nicht erreichbar (Wartung).", 503), (maint.Message, maint.Status));
        Assert.Equal(("Unerwartete Antwort vom Server (500).", 500), (other.Message, other.Status));
    }

    [Fact]
    public async Task An_unreachable_server_is_a_network_error()
    {
        // The handler throws whatever fail holds at call time. A TaskCanceledException has to be
        // reported as a timeout, not as a missing connection.
        Exception fail = new HttpRequestException("refused");
        using var api = Client(new Handler(_ => throw fail));

        var offline = await Assert.ThrowsAsync<ApiException>(() => api.PollAsync(""));
        fail = new TaskCanceledException();
        var timeout = await Assert.ThrowsAsync<ApiException>(() => api.PollAsync(""));

        Assert.True(offline.IsNetwork);
        Assert.StartsWith("Keine Verbindung", offline.Message);
        Assert.True(timeout.IsNetwork);
        Assert.Contains("Zeitüberschreitung", timeout.Message);
    }
}
