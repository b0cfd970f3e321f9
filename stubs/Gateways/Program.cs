// Stand-in: a plain local replacement of two outside services, for development and tests, on
// http://127.0.0.1:5080. It prints what it is sent and answers as the library's callers expect.
//   POST /sms                       the SMS gateway: { "mobileNumber": ..., "message": ... }
//   POST /apis/servlet/DoWebTrans   the payment gateway API: every order it is asked about is
//                                   unpaid, and every refund is refused.
using System.Security.Cryptography;
using System.Text.Json;
using Gateways;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();
var workingKey = app.Configuration["CcAvenueSettings:WorkingKey"]
    ?? throw new InvalidOperationException("CcAvenueSettings:WorkingKey is not set");

app.MapPost("/sms", (SmsMessage sms) =>
{
    if (string.IsNullOrWhiteSpace(sms.MobileNumber) || string.IsNullOrWhiteSpace(sms.Message))
    {
        return Results.BadRequest("mobileNumber and message are required");
    }
    Console.WriteLine($"SMS to {sms.MobileNumber}: {sms.Message.ReplaceLineEndings(" ")}");
    return Results.Ok();
});

app.MapPost("/apis/servlet/DoWebTrans", async (HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
    string command = form["command"].ToString();

    string plain;
    try
    {
        plain = GatewayCipher.Decrypt(form["enc_request"].ToString(), workingKey);
    }
    catch (Exception ex) when (ex is FormatException or CryptographicException)
    {
        Console.WriteLine($"Payment API {command}: enc_request does not decrypt");
        return Refuse("enc_request does not decrypt with the working key");
    }
    Console.WriteLine($"Payment API {command}: {plain}");

    object? reply = command switch
    {
        "queryTransStatus" or "getOrderDetails" => Unpaid(Field(plain, "order_no")),
        "orderStatusTracker" => Unpaid(plain.Split('|').ElementAtOrDefault(1)),
        "initiateRefund" when Field(plain, "order_id") is { Length: > 0 } orderId =>
            new { refund_status = 1, reason = "Refund refused: the order is not paid", order_id = orderId },
        _ => null,
    };
    if (reply == null)
    {
        return Refuse($"unknown command or no order named: {command}");
    }
    return Results.Text($"status=0&enc_response={GatewayCipher.Encrypt(JsonSerializer.Serialize(reply), workingKey)}");
});

app.Run();

// The value of name in a key=value&key=value text, or null.
static string? Field(string text, string name) =>
    text.Split('&').Select(part => part.Split('=', 2)).FirstOrDefault(kv => kv[0] == name && kv.Length == 2)?[1];

static object? Unpaid(string? orderNo) =>
    string.IsNullOrEmpty(orderNo) ? null : new { order_no = orderNo, order_status = "Unpaid", order_amt = 0 };

static IResult Refuse(string error) =>
    Results.Text($"status=1&enc_response={Uri.EscapeDataString(error)}", statusCode: StatusCodes.Status400BadRequest);

record SmsMessage(string? MobileNumber, string? Message);
