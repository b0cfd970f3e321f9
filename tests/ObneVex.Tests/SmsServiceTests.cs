using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using ObneVex.Interfaces;
using ObneVex.Services;
using Xunit;

namespace ObneVex.Tests;

/// <summary>Against the SMS gateway stand-in that stubs/start.sh runs on 127.0.0.1:5080.</summary>
[Collection("database")]
public class SmsServiceTests
{
    private readonly TestDatabase _db;

    public SmsServiceTests(TestDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// The in-memory settings are added after the database configuration, so these two keys
    /// override its values.
    /// </summary>
    private SmsService With(bool enabled, string apiUrl) => new(
        new ConfigurationBuilder()
            .AddConfiguration(_db.Configuration)
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["AuthSettings:EnableSmsEmail"] = enabled.ToString(),
                ["SmsSettings:ApiUrl"] = apiUrl
            })
            .Build(),
        NullLogger<SmsService>.Instance);

    private static string UnusedPortUrl()
    {
        // Port 0 lets the OS pick a free loopback port, and stopping the listener leaves nothing
        // there to accept a request.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/sms";
    }

    [Fact]
    public async Task An_otp_sms_reaches_the_gateway()
    {
        using var scope = _db.NewScope();
        Assert.True(await scope.Get<ISmsService>().SendOtpSmsAsync("9876543210", "482913"));
    }

    [Fact]
    public async Task Nothing_is_sent_when_sms_is_switched_off()
    {
        // Nothing listens at this URL, so true means the service reported success without reaching
        // any gateway.
        Assert.True(await With(false, UnusedPortUrl()).SendPaymentReceivedSmsAsync("9876543210", 150m, "ORD-1"));
    }

    [Fact]
    public async Task A_refused_or_failed_send_gives_false()
    {
        // A running server at an unknown path comes first, then a closed port, so both refused and
        // failed sends are covered.
        Assert.False(await With(true, "http://127.0.0.1:5080/no-such-gateway").SendOtpSmsAsync("9876543210", "1"));
        Assert.False(await With(true, UnusedPortUrl()).SendOrderConfirmationSmsAsync("9876543210", "ORD-1", 150m, "9000000001"));
    }
}
