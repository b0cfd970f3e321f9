/*
 * Drives the payment service through a doctor's whole payment cycle against the shared test
 * database. Each test seeds a sales executive directly, creates and approves a doctor through the
 * customer service, and places a cash-on-delivery order. It then prepares a payment request and
 * feeds back a gateway answer that GatewayResponse encrypts with the configured working key.
 * Stored rows are read back in fresh scopes, and sent SMS and mail are checked through ServerLogs.
 * Random tags and mobile numbers keep each test's rows apart, and ServiceWith builds a service
 * variant with one setting replaced.
 */
using System.Net;
using DorveLia_DataAccess.Data;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ObneVex.Infrastructure;
using ObneVex.Interfaces;
using ObneVex.Services;
using Xunit;

namespace ObneVex.Tests;

/// <summary>
/// xUnit runs the classes of one collection one after another and gives each the same TestDatabase
/// fixture, so these tests share one database and keep their rows apart with random tags instead of
/// cleaning up.
/// </summary>
[Collection("database")]
public class PaymentTests
{
    private readonly TestDatabase _db;
    private readonly string _workingKey;

    public PaymentTests(TestDatabase db)
    {
        _db = db;
        // This is the key GatewayResponse encrypts with and the tests decrypt requests, refund
        // answers and checksums with. The last test replaces this setting and the gateway query
        // then fails, so the service depends on it too.
        _workingKey = db.Configuration["CcAvenueSettings:WorkingKey"]!;
    }

    /// <summary>
    /// Builds "6" plus a number from 100000000 up to 999999998, because the upper bound is
    /// exclusive. The result is ten digits such as 6123456789, and being random it does not trip
    /// the unique-mobile rule across tests.
    /// </summary>
    private static string Mobile() => "6" + Random.Shared.Next(100000000, 999999999);
    /// <summary>
    /// Takes the first eight hex characters of a GUID in "N" format, which has no hyphens, and
    /// folds them into names, emails, the customer code and the tracking and bank reference values.
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N")[..8];

    private User SeedSalesExecutive(string tag)
    {
        // Seeded straight into the database rather than through a service. Marketing1EmailId is
        // the address the order-placed mail is later looked up by.
        var executive = new User
        {
            UserId = Guid.NewGuid(), UserRole = "SalesExecutive", FullName = $"TM {tag}", Email = $"tm{tag}@x.example",
            MobileNumber = Mobile(), Marketing1EmailId = $"mkt{tag}@x.example", IsActive = true, ApprovalStatus = 1, CreatedAt = DateTime.UtcNow
        };
        _db.Seed(executive);
        return executive;
    }

    /// <summary>An approved doctor made as the program makes one, created by a sales executive; the agreement is the one document a doctor needs.</summary>
    private static async Task<CustomerResponseDto> CreateDoctorAsync(IServiceScope scope, User executive, string tag, bool withAgreement)
    {
        var customers = scope.Get<ICustomerService>();
        // The executive's id is passed as creator, which is what puts the doctor in that
        // executive's customer list in the first test. ShippingSameAsBilling yields exactly one
        // shipping address, which PlaceCodOrderAsync picks with Single.
        var created = await customers.CreateCustomerAsync(new CreateCustomerDto
        {
            UserRole = "Doctor", CustomerType = "Doctor", FullName = $"Dr {tag}", Email = $"dr{tag}@x.example", MobileNumber = Mobile(),
            CustomerCode = $"C{tag}", BillingStreet = "1 MG Road", BillingCity = "Pune", BillingState = "Maharashtra", BillingPincode = "411001",
            ShippingSameAsBilling = true,
            SignedAgreementFile = withAgreement ? new FileUploadDto { FileName = "agreement.pdf", FileType = "application/pdf", FileData = Convert.ToBase64String("%PDF-1.4"u8.ToArray()) } : null
        }, executive.UserId);
        Assert.True(created.Success, created.Message);
        Assert.True((await customers.ApproveCustomerAsync(new ApproveCustomerDto { UserId = created.Customer!.UserId }, Guid.NewGuid())).Success);
        // Re-read after approval so the returned customer carries its shipping addresses, mobile
        // number and email, which later assertions compare against.
        return (await customers.GetCustomerByIdAsync(created.Customer.UserId)).Customer!;
    }

    /// <summary>The doctor's own cash-on-delivery order: approved at once, payment pending.</summary>
    private static async Task<OrderResponseDto> PlaceCodOrderAsync(IServiceScope scope, CustomerResponseDto doctor, decimal price)
    {
        // Each call creates its own product at the given price. With the quantity of 2 below, the
        // order total is twice the price: 150 gives the 300 the success test pays, and 100 gives
        // 200.
        var product = (await scope.Get<IProductService>().CreateProductAsync(new CreateProductDto { Name = "Cefix", MOQ = 1, Price = price, DivisionCode = "pay" })).Product!;
        await scope.Get<ICartService>().AddToCartAsync(doctor.UserId, new AddToCartDto { ProductId = product.ProductId, Quantity = 2 });
        var placed = await scope.Get<IOrderService>().PlaceOrderAsync(doctor.UserId,
            new PlaceOrderDto { ShippingAddressId = doctor.ShippingAddresses!.Single().AddressId!.Value, PaymentMethod = "CashOnDelivery" });
        Assert.True(placed.Success, placed.Message);
        // A cash-on-delivery order from the doctor starts approved with its payment pending, and
        // that pending payment is what the checkout and payment tests act on.
        Assert.Equal(("Approved", "Pending"), (placed.Order!.ApprovalStatus, placed.Order.PaymentStatus));
        return placed.Order;
    }

    /// <summary>The gateway's answer to a prepared request, encrypted with the working key as the gateway sends it.</summary>
    private string GatewayResponse(string orderId, string status, decimal amount, Guid userId, string tag, string failureMessage = "") =>
        CcAvenueCrypto.Encrypt($"order_id={orderId}&tracking_id=T{tag}&bank_ref_no=B{tag}&order_status={status}&failure_message={failureMessage}&amount={amount:0.00}&merchant_param1={userId}&payment_mode=Net Banking", _workingKey);

    /// <summary>
    /// Single requires exactly one transaction for the user, so this is read after the test's one
    /// PreparePaymentRequestAsync call; GatewayResponse must echo this id back.
    /// </summary>
    private static string PreparedOrderId(IServiceScope scope, Guid userId) =>
        scope.Get<ApplicationDbContext>().PaymentTransactions.Single(t => t.UserId == userId).CcAvenueOrderId;

    /// <summary>The customer's orders as stored, read in a scope of their own.</summary>
    private List<Order> Orders(Guid userId)
    {
        // A separate scope gives a new context, so the query reads current rows instead of
        // entities the test's own context already tracks with older values.
        using var scope = _db.NewScope();
        return scope.Get<ApplicationDbContext>().Orders.Where(o => o.UserId == userId).OrderBy(o => o.CreatedAt).ToList();
    }

    /// <summary>The service as the registration builds it, with some settings changed.</summary>
    private CcAvenuePaymentService ServiceWith(IServiceScope scope, string key, string value)
    {
        // Later sources win in ConfigurationBuilder, so the in-memory entry overrides only the
        // named key and every other setting stays as in the test configuration.
        var configuration = new ConfigurationBuilder().AddConfiguration(_db.Configuration)
            .AddInMemoryCollection(new Dictionary<string, string?> { [key] = value }).Build();
        // ActivatorUtilities fills the constructor from the scope's services but uses the supplied
        // configuration for the IConfiguration parameter.
        return ActivatorUtilities.CreateInstance<CcAvenuePaymentService>(scope.ServiceProvider, configuration);
    }

    [Fact]
    public async Task Checkout_url_needs_pending_payments_and_uses_the_request_host_else_the_redirect_url()
    {
        var tag = Tag();
        var executive = SeedSalesExecutive(tag);
        using var scope = _db.NewScope();
        var payments = scope.Get<ICcAvenuePaymentService>();
        var doctor = await CreateDoctorAsync(scope, executive, tag, withAgreement: true);

        // Before any order the doctor has nothing to pay, so no URL is produced.
        Assert.Equal((false, "No pending payments found for this customer.", (string?)null), await payments.GetCheckoutUrlAsync(doctor.UserId));

        await PlaceCodOrderAsync(scope, doctor, 100m);
        var path = $"/api/payment/initiate/{doctor.UserId}";
        // With no HTTP request in the scope, the base comes from the configured redirect URL, and
        // the path ends in the doctor's id.
        Assert.Equal("http://127.0.0.1:5000" + path, (await payments.GetCheckoutUrlAsync(doctor.UserId)).CheckoutUrl);
        // The redirect URL's trailing "/api/payment/response" is dropped, but its scheme, port and
        // "/portal" path base are kept.
        var withPathBase = await ServiceWith(scope, "CcAvenueSettings:RedirectUrl", "https://pay.example:8443/portal/api/payment/response").GetCheckoutUrlAsync(doctor.UserId);
        Assert.Equal("https://pay.example:8443/portal" + path, withPathBase.CheckoutUrl);

        var listed = Assert.Single((await scope.Get<ICustomerService>().GetCustomerListByRoleWithStatsAsync("Doctor", executive.UserId)).Customers!);
        // The customer list carries the same URL and a pending payment of 200, which is two units
        // at 100.
        Assert.Equal((200m, "http://127.0.0.1:5000" + path), (listed.PendingPayment, listed.CheckoutUrl));

        var accessor = scope.Get<IHttpContextAccessor>();
        accessor.HttpContext = new DefaultHttpContext { Request = { Scheme = "https", Host = new HostString("portal.example"), PathBase = "/app" } };
        try
        {
            var fromRequest = await payments.GetCheckoutUrlAsync(doctor.UserId);
            Assert.Equal((true, "Checkout URL generated successfully.", "https://portal.example/app" + path), fromRequest);
        }
        finally
        {
            // Cleared in finally so a failed assertion cannot leave the fake request behind for
            // later calls through the same accessor.
            accessor.HttpContext = null;
        }
    }

    [Fact]
    public async Task Payment_request_is_recorded_pending_and_carries_the_customer_and_amount_encrypted()
    {
        var tag = Tag();
        var executive = SeedSalesExecutive(tag);
        using var scope = _db.NewScope();
        var payments = scope.Get<ICcAvenuePaymentService>();
        var doctor = await CreateDoctorAsync(scope, executive, tag, withAgreement: true);

        // No order exists here, so the amount is taken as given. The access code and checkout URL
        // come back straight from settings.
        var (encRequest, accessCode, baseUrl) = await payments.PreparePaymentRequestAsync(doctor.UserId, 1234.5m);
        Assert.Equal((_db.Configuration["CcAvenueSettings:AccessCode"], _db.Configuration["CcAvenueSettings:CheckoutUrl"]), (accessCode, baseUrl));

        // The request decrypts to an ampersand-joined query string. Each pair is split at its
        // first "=" only and then URL-decoded.
        var fields = CcAvenueCrypto.Decrypt(encRequest, _workingKey).Split('&').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => WebUtility.UrlDecode(p[1]));
        var row = scope.Get<ApplicationDbContext>().PaymentTransactions.Single(t => t.UserId == doctor.UserId);
        // The request is recorded as a pending transaction whose gateway order id equals the
        // order_id sent.
        Assert.Equal(("Pending", 1234.5m, row.CcAvenueOrderId), (row.PaymentStatus, row.Amount, fields["order_id"]));
        // The order id begins with "PAY_", the first eight characters of the user id and an
        // underscore.
        Assert.StartsWith($"PAY_{doctor.UserId.ToString()[..8]}_", row.CcAvenueOrderId);
        // 1234.5 is sent with two decimals as "1234.50". merchant_param1 carries the user id,
        // which the gateway answer later reports back.
        Assert.Equal(("1000001", "1234.50", "INR", doctor.UserId.ToString()), (fields["merchant_id"], fields["amount"], fields["currency"], fields["merchant_param1"]));
        Assert.Equal(($"Dr {tag}", "1 MG Road", "Pune", "411001", doctor.MobileNumber, doctor.Email),
            (fields["billing_name"], fields["billing_address"], fields["billing_city"], fields["billing_zip"], fields["billing_tel"], fields["billing_email"]));
        Assert.Equal(_db.Configuration["CcAvenueSettings:RedirectUrl"], fields["redirect_url"]);

        // ThrowsAsync matches the exact type, so an unknown user must make the call throw a plain
        // Exception, not a subclass.
        await Assert.ThrowsAsync<Exception>(() => payments.PreparePaymentRequestAsync(Guid.NewGuid(), 1m));
    }

    [Fact]
    public async Task Successful_payment_completes_and_delivers_the_orders_and_generates_the_next_order()
    {
        var tag = Tag();
        var executive = SeedSalesExecutive(tag);
        using var scope = _db.NewScope();
        var payments = scope.Get<ICcAvenuePaymentService>();
        var doctor = await CreateDoctorAsync(scope, executive, tag, withAgreement: true);
        // 150 times 2 makes 300 pending, and exactly 300 is paid below.
        var order = await PlaceCodOrderAsync(scope, doctor, 150m);
        await payments.PreparePaymentRequestAsync(doctor.UserId, 300m);
        var payOrderId = PreparedOrderId(scope, doctor.UserId);

        var result = await payments.ProcessPaymentResponseAsync(GatewayResponse(payOrderId, "Success", 300m, doctor.UserId, tag));

        Assert.True(result.Success, result.Message);
        // One order was covered, so UsedOrderNumbers is just its number, and a follow-up order is
        // generated because the agreement was uploaded.
        Assert.Equal(("Payment successful.", $"New order generated for Order #{order.OrderNumber}.", order.OrderNumber),
            (result.Message, result.OrderGenerationStatus, result.UsedOrderNumbers));
        // The gateway's tracking_id becomes PaymentId, bank_ref_no the bank reference, and
        // payment_mode the payment method.
        Assert.Equal(("Completed", $"T{tag}", $"B{tag}", "Net Banking"),
            (result.Transaction!.PaymentStatus, result.Transaction.PaymentId, result.Transaction.CcAvenueBankRefNo, result.Transaction.PaymentMethod));

        var orders = Orders(doctor.UserId);
        Assert.Equal(2, orders.Count);
        var paid = orders.Single(o => o.OrderId == order.OrderId);
        // The paid order is marked delivered and fully paid, and it keeps the gateway order id and
        // tracking id.
        Assert.Equal(("Completed", "Delivered", 300m, 0m, "Net Banking", payOrderId, $"T{tag}"),
            (paid.PaymentStatus, paid.OrderStatus, paid.PaidAmount, paid.PendingAmount, paid.PaymentMethod, paid.CcAvenueOrderId, paid.PaymentId));
        Assert.NotNull(paid.DeliveryDate);
        var next = orders.Single(o => o.OrderId != order.OrderId);
        Assert.StartsWith("PAY-", next.OrderNumber);
        Assert.Equal((true, "Pending", "Pending", "Pending", 300m, 300m, paid.CartDetails),
            (next.IsOrderAutoGenerated, next.ApprovalStatus, next.PaymentStatus, next.OrderStatus, next.TotalAmount, next.PendingAmount, next.CartDetails));

        Assert.Contains($"SMS to {doctor.MobileNumber}: Payment of Rs. 300.00 received for order {order.OrderNumber}. Thank you.", ServerLogs.Sms(doctor.MobileNumber!));
        // The marketing address is also copied on the customer's added and approved mails.
        var mail = Assert.Single(ServerLogs.Mails($"mkt{tag}@x.example", atLeast: 3), m => m.Addresses("To").Contains($"mkt{tag}@x.example"));
        Assert.Equal("Order Placed - Pending Approval", mail["Subject"]);

        // The same answer delivered again pays nothing that was ordered since.
        var later = await PlaceCodOrderAsync(scope, doctor, 150m);
        var again = await payments.ProcessPaymentResponseAsync(GatewayResponse(payOrderId, "Success", 300m, doctor.UserId, tag));
        // The replay still reports success, only with this message, because the transaction is
        // already completed.
        Assert.Equal((true, "Payment already processed."), (again.Success, again.Message));
        Assert.Equal("Pending", Orders(doctor.UserId).Single(o => o.OrderId == later.OrderId).PaymentStatus);
    }

    [Fact]
    public async Task Successful_payment_without_the_documents_alerts_instead_of_generating_an_order()
    {
        var tag = Tag();
        var executive = SeedSalesExecutive(tag);
        using var scope = _db.NewScope();
        var payments = scope.Get<ICcAvenuePaymentService>();
        // Without the agreement file the doctor lacks the documents the follow-up order needs.
        var doctor = await CreateDoctorAsync(scope, executive, tag, withAgreement: false);
        var order = await PlaceCodOrderAsync(scope, doctor, 50m);
        await payments.PreparePaymentRequestAsync(doctor.UserId, 100m);

        var result = await payments.ProcessPaymentResponseAsync(GatewayResponse(PreparedOrderId(scope, doctor.UserId), "Success", 100m, doctor.UserId, tag));

        Assert.True(result.Success, result.Message);
        // The payment itself succeeds; only the next order is skipped, and the reason is reported
        // with the paid order's number.
        Assert.Equal($"Auto-order not generated for Order #{order.OrderNumber}: Required documents are missing.", result.OrderGenerationStatus);
        var paid = Assert.Single(Orders(doctor.UserId));
        Assert.Equal(("Completed", "Delivered"), (paid.PaymentStatus, paid.OrderStatus));
        // Instead an alert goes to the fixed orders address, with the customer code C{tag} in its
        // subject.
        var alert = Assert.Single(ServerLogs.Mails($"Auto Order Generation Failed - C{tag}"));
        Assert.Equal(new[] { "orders@obnevex.example" }, alert.Addresses("To"));
    }

    [Fact]
    public async Task Short_failed_unknown_or_unreadable_responses_leave_the_orders_unpaid()
    {
        var tag = Tag();
        var executive = SeedSalesExecutive(tag);
        using var scope = _db.NewScope();
        var payments = scope.Get<ICcAvenuePaymentService>();
        var doctor = await CreateDoctorAsync(scope, executive, tag, withAgreement: true);
        var order = await PlaceCodOrderAsync(scope, doctor, 100m);
        await payments.PreparePaymentRequestAsync(doctor.UserId, 200m);
        var payOrderId = PreparedOrderId(scope, doctor.UserId);

        // 199.99 is 0.01 short of the 200 pending, so nothing is paid, yet the order numbers
        // considered are still reported.
        var shortPaid = await payments.ProcessPaymentResponseAsync(GatewayResponse(payOrderId, "Success", 199.99m, doctor.UserId, tag));
        Assert.Equal((false, "Paid amount does not cover the pending orders.", order.OrderNumber), (shortPaid.Success, shortPaid.Message, shortPaid.UsedOrderNumbers));

        // This answer reuses the same gateway order id. It is not reported as already processed,
        // which shows the short payment left the transaction open. The gateway's failure_message
        // becomes the result message.
        var failed = await payments.ProcessPaymentResponseAsync(GatewayResponse(payOrderId, "Failure", 200m, doctor.UserId, tag, "Card declined"));
        Assert.Equal((false, "Card declined", "Failure"), (failed.Success, failed.Message, failed.Transaction!.PaymentStatus));

        var unknown = await payments.ProcessPaymentResponseAsync(GatewayResponse("PAY_unknown", "Success", 200m, doctor.UserId, tag));
        Assert.Equal((false, "Transaction record not found.", (PaymentTransaction?)null), (unknown.Success, unknown.Message, unknown.Transaction));
        // Text that is not hex cannot be decrypted; the error comes back as a failed result
        // instead of being thrown.
        var unreadable = await payments.ProcessPaymentResponseAsync("not-hex");
        Assert.False(unreadable.Success);
        Assert.StartsWith("Error processing payment:", unreadable.Message);

        var unpaid = Assert.Single(Orders(doctor.UserId));
        // After all four answers the order is exactly as placed: payment pending, status
        // Processing, and 200 still due.
        Assert.Equal(("Pending", "Processing", 200m), (unpaid.PaymentStatus, unpaid.OrderStatus, unpaid.PendingAmount));
        Assert.DoesNotContain(ServerLogs.Sms(doctor.MobileNumber!, atLeast: 0), l => l.Contains("Payment of"));
    }

    [Fact]
    public async Task Gateway_queries_decrypt_its_answers_and_the_refund_answer_is_returned_as_sent()
    {
        // A fresh order id with no transaction behind it, which the gateway in this setup answers
        // as unpaid.
        var orderId = $"PAY_{Tag()}";
        using var scope = _db.NewScope();
        var payments = scope.Get<ICcAvenuePaymentService>();
        var unpaid = $"{{\"order_no\":\"{orderId}\",\"order_status\":\"Unpaid\",\"order_amt\":0}}";

        // The status query returns the decrypted answer text unchanged.
        Assert.Equal((true, unpaid, "Status retrieved successfully"), await payments.QueryTransactionStatusAsync(orderId));
        var details = await payments.GetOrderDetailsAsync(orderId);
        Assert.Equal((true, (object?)unpaid, "Details retrieved successfully"), (details.Success, details.Details, details.Message));
        Assert.Equal((true, unpaid, (string?)null), await payments.OrderStatusTrackerAsync(orderId, "T1"));

        // Unlike the queries, the refund answer is returned raw, as the status and the encrypted
        // response.
        var refund = await payments.InitiateRefundAsync(orderId, "T1", 200m, "duplicate payment");
        Assert.True(refund.Success, refund.PossibleErrorDetails);
        Assert.StartsWith("status=0&enc_response=", refund.Response);
        Assert.Contains("\"refund_status\":1", CcAvenueCrypto.Decrypt(refund.Response["status=0&enc_response=".Length..], _workingKey));

        // The fields are joined as key=value pairs in insertion order and encrypted with the
        // working key.
        var checksum = await payments.GenerateChecksumAsync(new Dictionary<string, string> { ["order_id"] = orderId, ["amount"] = "200.00" });
        Assert.Equal($"order_id={orderId}&amount=200.00", CcAvenueCrypto.Decrypt(checksum, _workingKey));

        var wrongKey = ServiceWith(scope, "CcAvenueSettings:WorkingKey", "not-the-working-key");
        // With another working key the gateway answers BadRequest, so the status stays "Unknown"
        // and the message names the HTTP status.
        Assert.Equal((false, "Unknown", "API failed with status BadRequest"), await wrongKey.QueryTransactionStatusAsync(orderId));
    }
}
