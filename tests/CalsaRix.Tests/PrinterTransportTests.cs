using System.Net;
using System.Net.Sockets;
using CalsaRix.Core;

namespace CalsaRix.Tests;

public class PrinterTransportTests
{
    [Fact]
    public async Task Network_printer_receives_exactly_the_receipt_bytes()
    {
        // Port 0 lets the system pick a free port, which is read back once the listener has
        // started.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var settings = new LocalSettings
        {
            PrinterMode = PrinterMode.Network, PrinterHost = "127.0.0.1",
            PrinterPort = ((IPEndPoint)listener.LocalEndpoint).Port,
        };
        var receipt = Receipts.Test(80, "127.0.0.1");

        var received = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var copy = new MemoryStream();
            // CopyToAsync ends only when the sender closes the connection, so SendAsync must close
            // it; WaitAsync limits the wait to 10 seconds.
            await client.GetStream().CopyToAsync(copy);
            return copy.ToArray();
        });
        await PrinterTransport.SendAsync(settings, receipt);

        Assert.Equal(receipt, await received.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Missing_or_unreachable_printer_says_what_is_wrong()
    {
        int closedPort;
        // The listener is stopped on leaving the block, so nothing listens on that port when the
        // printer is tried.
        using (var l = new TcpListener(IPAddress.Loopback, 0)) { l.Start(); closedPort = ((IPEndPoint)l.LocalEndpoint).Port; }

        async Task<string> Fails(LocalSettings s)
            => (await Assert.ThrowsAsync<InvalidOperationException>(() => PrinterTransport.SendAsync(s, [1, 2]))).Message;

        Assert.Equal("Keine Drucker-IP eingetragen.", await Fails(new LocalSettings { PrinterMode = PrinterMode.Network, PrinterHost = " " }));
        Assert.Equal("Kein Drucker ausgewählt.", await Fails(new LocalSettings { PrinterMode = PrinterMode.Windows }));
        // LocalSettings with no printer mode set counts as no receipt printer at all.
        Assert.StartsWith("Kein Bondrucker eingerichtet", await Fails(new LocalSettings()));
        Assert.StartsWith("Drucker 127.0.0.1 nicht erreichbar",
            await Fails(new LocalSettings { PrinterMode = PrinterMode.Network, PrinterHost = "127.0.0.1", PrinterPort = closedPort }));
    }
}
