// STAND-IN for the restaurant's web backend (<server>/api/app.php), which cannot be had here.
// It is not the real server: it does only what CalsaRix's ApiClient and Updater call, on its own data.
// At start it copies seed.json to state.json (day offsets → real dates, "created" in minutes ago → time
// stamps), reads state.json on every request and writes it back after every change.
// The printing add-on (features.print) is a purchase and is always off here.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalsaRix.Core;

var app = WebApplication.CreateBuilder(args).Build();
var root = app.Environment.ContentRootPath;
var statePath = Path.Combine(root, "state.json");
var json = new JsonSerializerOptions(ApiClient.Json) { WriteIndented = true };
var tokens = new Dictionary<string, string>();          // token → user id
var gate = new object();

File.WriteAllText(statePath, Seed(File.ReadAllText(Path.Combine(root, "seed.json"))));

app.MapGet("/updates/{file}", (string file) =>
{
    var path = Path.Combine(root, "updates", Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path) : Results.NotFound();
});

app.MapPost("/api/app.php", async (HttpRequest request) =>
{
    JsonObject body;
    try { body = (await JsonNode.ParseAsync(request.Body))!.AsObject(); }
    catch (Exception) { return Fail(400, "Ungültige Anfrage."); }
    var token = request.Headers["X-Woods-Token"].ToString();
    lock (gate) return Handle(body, token);
});

app.Run();

IResult Handle(JsonObject body, string token)
{
    var action = Str(body, "action");
    var state = JsonSerializer.Deserialize<State>(File.ReadAllText(statePath), json)!;

    if (action == "login")
    {
        var user = state.Users.FirstOrDefault(u => u.Email.Equals(Str(body, "email"), StringComparison.OrdinalIgnoreCase)
                                                   && u.Password == Str(body, "password"));
        if (user == null) return Fail(401, "E-Mail oder Passwort ist falsch.");
        var newToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        tokens[newToken] = user.Id;
        return Ok(new { token = newToken, user = user.ToUser(), config = Config(state) });
    }

    var me = tokens.TryGetValue(token, out var uid) ? state.Users.FirstOrDefault(u => u.Id == uid) : null;
    if (me == null) return Results.Json(new { ok = false, error = "Sitzung abgelaufen. Bitte neu anmelden.", login = true }, ApiClient.Json, statusCode: 401);

    var day = Str(body, "day");
    var order = state.Orders.FirstOrDefault(o => o.Id == Str(body, "id"));
    switch (action)
    {
        case "logout":
            tokens.Remove(token);
            return Ok(new { });
        case "me":
            return Ok(new { user = me.ToUser(), config = Config(state) });
        case "password":
            if (Str(body, "oldPw") != me.Password) return Fail(400, "Das alte Passwort ist falsch.");
            if (Str(body, "newPw").Length < 10) return Fail(400, "Das neue Passwort muss mindestens 10 Zeichen haben.");
            me.Password = Str(body, "newPw");
            foreach (var t in tokens.Where(t => t.Value == me.Id && t.Key != token).ToList()) tokens.Remove(t.Key);
            return Save(state, new { });
        case "poll":
            var since = Fmt.Iso(Str(body, "since"));
            return Ok(new
            {
                maintenance = false,
                since = Now(),
                newOrders = state.Orders.Where(o => since != null && Fmt.Iso(o.Created) > since)
                                        .Select(o => new OrderRef { Id = o.Id, Nr = o.Nr }),
                pending = new Pending
                {
                    Orders = state.Orders.Where(o => o.Status == "new").ToList(),
                    Reservations = state.Reservations.Where(r => r.Status == "pending").ToList(),
                },
                serverTime = Now(),
            });
        case "orders":
            return Ok(new
            {
                date = day,
                orders = state.Orders.Where(o => o.Date == day).OrderBy(o => o.Time),
                unpaidOtherDays = state.Orders.Count(o => o.Date != day && o.TransferOpen),
            });
        case "order":
            return order == null ? Fail(404, "Bestellung nicht gefunden.") : Ok(new { order });
        case "order_update":
        {
            if (order == null) return Fail(404, "Bestellung nicht gefunden.");
            var status = body["status"]?.GetValue<string>();
            if (status != null && !Fmt.OrderStatuses.Any(s => s.Key == status))
                return Fail(400, "Unbekannter Status.");
            var mail = "";
            if (status != null && status != order.Status && status is "preparing" or "cancelled")
                mail = status == "preparing"
                    ? "Der Kunde wurde per E-Mail über die Annahme informiert."
                    : "Der Kunde wurde per E-Mail über die Stornierung informiert.";
            if (body["paid"]?.GetValue<bool>() is { } paid)
            {
                if (paid && !order.Paid && order.Payment == "transfer") mail = "Der Kunde wurde per E-Mail über den Zahlungseingang informiert.";
                order.Paid = paid;
            }
            order.Status = status ?? order.Status;
            order.Pos = body["pos"]?.GetValue<bool>() ?? order.Pos;
            order.Note = body["note"]?.GetValue<string>() ?? order.Note;
            order.Changed = Now();
            return Save(state, new { order, mail });
        }
        case "reservations":
            return Ok(new { date = day, reservations = state.Reservations.Where(r => r.Date == day).OrderBy(r => r.Time) });
        case "res_status":
        {
            var res = state.Reservations.FirstOrDefault(r => r.Id == Str(body, "id"));
            var status = Str(body, "status");
            if (res == null) return Fail(404, "Reservierung nicht gefunden.");
            if (!Fmt.ReservationStatuses.Any(s => s.Key == status)) return Fail(400, "Unbekannter Status.");
            var mail = status != res.Status && status != "pending" && res.Email.Length > 0;
            res.Status = status;
            return Save(state, new { mail });
        }
        case "res_create":
        {
            var item = body["item"]?.Deserialize<NewReservation>(json) ?? new NewReservation();
            if (!DateOnly.TryParseExact(item.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                return Fail(400, "Ungültiges Datum.");
            if (!TimeOnly.TryParseExact(item.Time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                return Fail(400, "Ungültige Uhrzeit.");
            if (item.First.Trim().Length == 0) return Fail(400, "Bitte einen Vornamen angeben.");
            if (item.Persons < 1 || item.Persons > state.MaxPersons)
                return Fail(400, $"Reservierungen sind für 1 bis {state.MaxPersons} Personen möglich.");
            var created = new Reservation
            {
                Id = "r" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant(),
                Date = item.Date, Time = item.Time, Persons = item.Persons, First = item.First.Trim(), Last = item.Last,
                Email = item.Email, Phone = item.Phone, Note = item.Note, Status = "confirmed", Created = Now(),
            };
            state.Reservations.Add(created);
            return Save(state, new { item = created });
        }
        case "kitchen":
            return Ok(new
            {
                orders = state.Orders.Where(o => o.Status is "preparing" or "ready" && Fmt.ParseYmd(o.Date) >= Fmt.Today)
                                     .OrderBy(o => o.Date).ThenBy(o => o.Time).Select(Receipts.ToKitchen),
                serverTime = Now(),
            });
        case "kitchen_status":
        {
            var status = Str(body, "status");
            if (order == null) return Fail(404, "Bestellung nicht gefunden.");
            if (status is not ("preparing" or "ready")) return Fail(400, "Unbekannter Status.");
            order.Status = status;
            order.Changed = Now();
            return Save(state, new { });
        }
        default:
            return Fail(400, "Unbekannte Aktion: " + action);
    }
}

IResult Ok(object payload)
{
    var result = JsonSerializer.SerializeToNode(payload, json)!.AsObject();
    result["ok"] = true;
    return Results.Text(result.ToJsonString(), "application/json");
}

IResult Save(State state, object payload)
{
    File.WriteAllText(statePath, JsonSerializer.Serialize(state, json));
    return Ok(payload);
}

IResult Fail(int status, string error) => Results.Json(new { ok = false, error }, ApiClient.Json, statusCode: status);

object Config(State state) => new ServerConfig
{
    ApiVersion = 1, ServerTime = Now(), Business = state.Business, Features = new Features { Print = false },
};

static string Str(JsonObject body, string key) => body[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

static string Now() => Stamp(DateTimeOffset.UtcNow);

static string Stamp(DateTimeOffset t) => t.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

// Day offsets (0 = today) become dates, "created" minutes ago becomes a UTC time stamp.
static string Seed(string text)
{
    var seed = JsonNode.Parse(text)!.AsObject();
    foreach (var list in new[] { "orders", "reservations" })
        foreach (var item in seed[list]!.AsArray().Select(n => n!.AsObject()))
        {
            item["date"] = Fmt.Ymd(Fmt.Today.AddDays(item["date"]!.GetValue<int>()));
            item["created"] = Stamp(DateTimeOffset.UtcNow.AddMinutes(-item["created"]!.GetValue<int>()));
        }
    return seed.ToJsonString();
}

sealed class State
{
    public int MaxPersons { get; set; } = 12;
    public List<Account> Users { get; set; } = [];
    public Business Business { get; set; } = new();
    public List<Order> Orders { get; set; } = [];
    public List<Reservation> Reservations { get; set; } = [];
}

sealed class Account
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Role { get; set; } = "staff";
    public string Password { get; set; } = "";

    public User ToUser() => new() { Id = Id, Name = Name, Email = Email, Role = Role };
}
