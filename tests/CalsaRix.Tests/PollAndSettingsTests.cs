using System.Net;
using System.Net.Http;
using System.Text;
using CalsaRix.Core;

namespace CalsaRix.Tests;

public class PollAndSettingsTests
{
    sealed class Reply(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }

    [Fact]
    public async Task Polled_pending_items_become_the_notification_texts()
    {
        var today = Fmt.Ymd(Fmt.Today);
        using var api = new ApiClient("http://backend.test", "1.0.0", new Reply($$$"""
            {"ok":true,"since":"2026-12-10T12:00:00Z","newOrders":[{"id":"o1","nr":"1042"}],"pending":{
             "orders":[{"id":"o1","nr":"1042","method":"delivery","date":"{{{today}}}","time":"18:30","payment":"transfer","total":23.5,
                        "customer":{"first":"Anna","last":"Berg","phone":"0171"}}],
             "reservations":[{"id":"r1","date":"{{{today}}}","time":"19:00","persons":4,"first":"Paul","last":"Kern","note":"Fenster"}]}}
            """));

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
    public void Settings_are_kept_per_PC_and_a_broken_file_starts_fresh()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);   // AppInfo.DataDir lives below it on Linux
        try
        {
            new LocalSettings { ServerUrl = " http://127.0.0.1:5080/ ", PrinterMode = PrinterMode.Network, HiddenNotifications = ["o:1"] }.Save();
            var loaded = LocalSettings.Load();
            Assert.Equal(("http://127.0.0.1:5080", PrinterMode.Network, "o:1"),
                (loaded.Server, loaded.PrinterMode, loaded.HiddenNotifications.Single()));

            File.WriteAllText(Path.Combine(AppInfo.DataDir, "settings.json"), "{kaputt");
            var fresh = LocalSettings.Load();
            Assert.Equal((AppInfo.DefaultServer, 80, true), (fresh.Server, fresh.PaperWidthMm, fresh.Sound));
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null); }
    }
}
