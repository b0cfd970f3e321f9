/*
 * Covers the sales executive's side of ordering. The tests list approved doctors with their
 * document, licence and payment state, send and check an order OTP by mail, and place orders on a
 * doctor's behalf with an optional proof file. They also check the dashboard, city list and order
 * details, each limited to the executive's own customers. Customers are created through the
 * customer service and approved with division CARDIO. Every product costs 100 with a 10% discount,
 * so each unit comes to 90, the basis of the sums asserted.
 */
using System.Text;
using System.Text.RegularExpressions;
using DorveLia_DataAccess.Data;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObneVex.Interfaces;
using Xunit;

namespace ObneVex.Tests;

[Collection("database")]
public class SalesOrderTests
{
    private readonly TestDatabase _db;

    public SalesOrderTests(TestDatabase db)
    {
        _db = db;
    }

    private static string Tag() => Guid.NewGuid().ToString("N")[..8];
    private static string Mobile() => "6" + Random.Shared.Next(100000000, 999999999);
    /// <summary>
    /// Builds a small file whose bytes begin with the PDF header, base64-encoded as the upload DTO
    /// carries it.
    /// </summary>
    private static FileUploadDto Pdf() => new() { FileName = "doc.pdf", FileType = "application/pdf", FileData = Convert.ToBase64String("%PDF-1.4"u8.ToArray()) };

    /// <summary>A sales executive with the hierarchy addresses the approval mail goes to.</summary>
    private User Executive()
    {
        var tag = Tag();
        // All four hierarchy addresses are set because the order mail goes to or copies each of
        // them.
        var executive = new User
        {
            UserId = Guid.NewGuid(), UserRole = "SalesExecutive", FullName = $"TM {tag}", Email = $"tm{tag}@x.example", MobileNumber = Mobile(),
            RmEmailId = $"rm{tag}@x.example", ZmEmailId = $"zm{tag}@x.example", Marketing1EmailId = $"mk1{tag}@x.example", Marketing2EmailId = $"mk2{tag}@x.example",
            IsActive = true, ApprovalStatus = 1, CreatedAt = DateTime.UtcNow
        };
        _db.Seed(executive);
        return executive;
    }

    /// <summary>
    /// A null executiveId creates a customer with no executive, and approve false leaves it
    /// pending. licence sets the licence validity date, and agreement attaches the signed agreement
    /// file.
    /// </summary>
    private static async Task<CustomerResponseDto> CustomerAsync(IServiceScope scope, Guid? executiveId, string name, string city = "Pune", string state = "Maharashtra",
        string role = "Doctor", string type = "Doctor", bool approve = true, DateTime? licence = null, bool agreement = false)
    {
        var customers = scope.Get<ICustomerService>();
        var created = await customers.CreateCustomerAsync(new CreateCustomerDto
        {
            UserRole = role, CustomerType = type, FullName = $"{name} {Tag()}", Email = $"c{Tag()}@x.example", MobileNumber = Mobile(),
            BillingStreet = "1 Main Road", BillingCity = city, BillingState = state, BillingPincode = "411001", ShippingSameAsBilling = true,
            LicenseValidDate = licence, SignedAgreementFile = agreement ? Pdf() : null
        }, executiveId);
        Assert.True(created.Success, created.Message);
        // Approval sets the division that the doctor list reports back.
        if (approve) Assert.True((await customers.ApproveCustomerAsync(new ApproveCustomerDto { UserId = created.Customer!.UserId, Division = "CARDIO" }, Guid.NewGuid())).Success);
        return created.Customer!;
    }

    /// <summary>
    /// Priced at 100 less 10% under division code "card"; orders for it are numbered "CARD-" plus
    /// six digits, as the proof test asserts.
    /// </summary>
    private static async Task<ProductResponseDto> ProductAsync(IServiceScope scope) =>
        (await scope.Get<IProductService>().CreateProductAsync(new CreateProductDto { Name = $"Cefix {Tag()}", MOQ = 1, Price = 100m, DiscountPercentage = 10m, DivisionCode = "card", ProductCode = $"P{Tag()}" })).Product!;

    /// <summary>
    /// The item prices mirror the catalogue but are the client's values. The proof test changes
    /// them to show that the catalogue prices win.
    /// </summary>
    private static PlaceOrderOnBehalfDto Order(Guid customerId, ProductResponseDto product, int quantity, Guid? addressId = null) => new()
    {
        CustomerId = customerId, ShippingAddressId = addressId, PaymentMethod = "Credit", Notes = "Urgent", OrderFulFillBy = "CFA",
        OrderItems = { new SalesOrderItemDto { ProductId = product.ProductId, ProductName = product.Name, Quantity = quantity, Price = 100m, DiscountPercentage = 10m, DiscountedPrice = 90m, TotalPrice = 90m * quantity } }
    };

    /// <summary>
    /// A null stream and file name with size 0 place the order without a proof file.
    /// </summary>
    private static async Task<OrderResponseDto> PlaceAsync(IServiceScope scope, Guid executiveId, Guid customerId, ProductResponseDto product, int quantity)
    {
        var placed = await scope.Get<ISalesOrderService>().PlaceOrderOnBehalfAsync(executiveId, Order(customerId, product, quantity), null!, null!, 0);
        Assert.True(placed.Success, placed.Message);
        return placed.Order!;
    }

    /// <summary>
    /// Single works because ShippingSameAsBilling gave the customer exactly one address.
    /// </summary>
    private static async Task<Guid?> AddressAsync(IServiceScope scope, Guid customerId) =>
        (await scope.Get<IProfileService>().GetShippingAddressesAsync(customerId)).Addresses!.Single().AddressId;

    /// <summary>
    /// A new scope counts what is actually stored, unaffected by the test's tracked context.
    /// </summary>
    private int OrderCount(Guid customerId)
    {
        using var scope = _db.NewScope();
        return scope.Get<ApplicationDbContext>().Orders.Count(o => o.UserId == customerId);
    }

    [Fact]
    public async Task Approved_doctors_of_an_executive_are_listed_with_documents_licence_and_default_address()
    {
        var executive = Executive();
        using var scope = _db.NewScope();
        // Both the doctor and the pharmacy get a licence that ran out three days ago.
        var expired = DateTime.UtcNow.AddDays(-3);
        var doctor = await CustomerAsync(scope, executive.UserId, "A Doctor", licence: expired, agreement: true);
        var pharmacy = await CustomerAsync(scope, executive.UserId, "B Pharmacy", "Nagpur", type: "DoctorPharmacy", licence: expired, agreement: true);
        // A retailer, an unapproved doctor and another executive's doctor follow, and the list
        // must leave all three out.
        await CustomerAsync(scope, executive.UserId, "C Retailer", role: "Retailer", type: "Retailer");
        await CustomerAsync(scope, executive.UserId, "D Pending", approve: false);
        await CustomerAsync(scope, Executive().UserId, "E Other");

        var result = await scope.Get<ISalesOrderService>().GetApprovedDoctorsAsync(executive.UserId);
        Assert.True(result.Success, result.Message);
        // Only the doctor and the doctor-pharmacy remain, in this order.
        Assert.Equal(new[] { doctor.UserId, pharmacy.UserId }, result.Doctors!.Select(d => d.UserId));
        var (first, second) = (result.Doctors![0], result.Doctors[1]);
        // A doctor's licence never counts as expired; a pharmacy needs its drug licence file as well as the agreement.
        Assert.Equal((false, true, true, 0m, "CARDIO"), (first.IsDrugLicenceExpire, first.AllDocumentsAreUploadedOrNot, first.IsDoctorsFirstOrder, first.OutstandingPayment, first.Division));
        // The pharmacy's licence counts as expired, and without a drug licence file its documents
        // are incomplete.
        Assert.Equal((true, false), (second.IsDrugLicenceExpire, second.AllDocumentsAreUploadedOrNot));
        // The default address is the one made from the billing address.
        Assert.Equal(("1 Main Road", "Pune", true), (first.DefaultShippingAddress!.Street, first.DefaultShippingAddress.City, first.DefaultShippingAddress.IsDefault));
        Assert.Equal("Nagpur", second.DefaultShippingAddress!.City);
        Assert.Empty((await scope.Get<ISalesOrderService>().GetApprovedDoctorsAsync(Guid.NewGuid())).Doctors!);
    }

    [Fact]
    public async Task First_order_and_outstanding_payment_count_orders_not_rejected_and_not_paid()
    {
        var executive = Executive();
        using var scope = _db.NewScope();
        var product = await ProductAsync(scope);
        var orders = scope.Get<IOrderService>();
        var paying = await CustomerAsync(scope, executive.UserId, "A Paying");
        var rejected = await CustomerAsync(scope, executive.UserId, "B Rejected");
        // Three units, worth 270, are placed and then paid below; the one unit after them, worth
        // 90, stays unpaid.
        var paid = await PlaceAsync(scope, executive.UserId, paying.UserId, product, 3);
        await PlaceAsync(scope, executive.UserId, paying.UserId, product, 1);
        Assert.True((await orders.UpdatePaymentStatusAsync(paid.OrderId, "Completed", "PAY-1")).Success);
        var refused = await PlaceAsync(scope, executive.UserId, rejected.UserId, product, 2);
        // The second customer's only order is rejected.
        Assert.True((await orders.RejectOrderAsync(refused.OrderId, executive.UserId, "Out of area")).Success);

        var doctors = (await scope.Get<ISalesOrderService>().GetApprovedDoctorsAsync(executive.UserId)).Doctors!;
        // The paying customer has orders and owes 90 for the unpaid unit. The other still counts
        // as a first order with nothing owed, because its rejected order is ignored.
        Assert.Equal(new[] { (false, 90m), (true, 0m) }, doctors.Select(d => (d.IsDoctorsFirstOrder, d.OutstandingPayment)));
    }

    [Fact]
    public async Task Order_otp_is_mailed_to_an_approved_doctor_and_verified_once()
    {
        var executive = Executive();
        using var scope = _db.NewScope();
        var doctor = await CustomerAsync(scope, executive.UserId, "Dr Otp");
        var sales = scope.Get<ISalesOrderService>();

        var sent = await sales.SendOrderOtpAsync(doctor.UserId);
        Assert.True(sent.Success, sent.Message);
        // The mobile is masked as six asterisks plus its last four digits, and the code lasts 300
        // seconds.
        Assert.Equal(("******" + doctor.MobileNumber![^4..], 300), (sent.Response!.MaskedMobileNumber, sent.Response.ExpirySeconds));
        var mail = Assert.Single(ServerLogs.Mails(doctor.Email!), m => m["Subject"].StartsWith("Your Login OTP"));
        Assert.Equal(new[] { doctor.Email }, mail.Addresses("To"));
        Assert.Empty(mail.Addresses("Cc")); // the login code goes to the doctor alone
        // Reads the six digits just before the closing span tag in the HTML body.
        var code = Regex.Match(mail["Body"], @">(\d{6})</span>").Groups[1].Value;

        // The wrong code is chosen to differ from the real one; its failure leaves the real code
        // usable.
        var wrong = await sales.VerifyOrderOtpAsync(new VerifyOrderOtpDto { CustomerId = doctor.UserId, OtpCode = code == "123456" ? "654321" : "123456" });
        Assert.Equal((false, "Invalid or expired OTP"), (wrong.Success, wrong.Message));
        var verified = await sales.VerifyOrderOtpAsync(new VerifyOrderOtpDto { CustomerId = doctor.UserId, OtpCode = code });
        Assert.True(verified.Success, verified.Message);
        Assert.NotNull(verified.Response!.VerificationToken);
        // Reusing the code fails, so a code verifies only once.
        Assert.False((await sales.VerifyOrderOtpAsync(new VerifyOrderOtpDto { CustomerId = doctor.UserId, OtpCode = code })).Success);
    }

    [Fact]
    public async Task Order_otp_is_refused_to_customers_not_doctors_or_not_approved_and_an_expired_code_refused()
    {
        var executive = Executive();
        using var scope = _db.NewScope();
        var sales = scope.Get<ISalesOrderService>();
        var retailer = await CustomerAsync(scope, executive.UserId, "Retailer", role: "Retailer", type: "Retailer");
        var pending = await CustomerAsync(scope, executive.UserId, "Dr Pending", approve: false);
        Assert.Equal("Customer must be a Doctor", (await sales.SendOrderOtpAsync(retailer.UserId)).Message);
        Assert.Equal("Customer is not approved", (await sales.SendOrderOtpAsync(pending.UserId)).Message);
        Assert.Equal("Customer not found", (await sales.SendOrderOtpAsync(Guid.NewGuid())).Message);

        var doctor = await CustomerAsync(scope, executive.UserId, "Dr Late");
        Assert.True((await sales.SendOrderOtpAsync(doctor.UserId)).Success);
        string code;
        using (var other = _db.NewScope())
        {
            // A second scope reads the stored code directly so it can be expired.
            var users = other.Get<ApplicationDbContext>().Users.Where(u => u.UserId == doctor.UserId);
            code = users.Single().OtpCode!;
            // ExecuteUpdate writes straight to the database without loading entities, setting the
            // expiry one second in the past.
            users.ExecuteUpdate(u => u.SetProperty(x => x.OtpExpiresAt, DateTime.UtcNow.AddSeconds(-1)));
        }
        Assert.False((await sales.VerifyOrderOtpAsync(new VerifyOrderOtpDto { CustomerId = doctor.UserId, OtpCode = code })).Success);
    }

    [Fact]
    public async Task Order_on_behalf_is_saved_pending_with_its_proof_and_mailed_to_the_marketing_addresses()
    {
        var executive = Executive();
        using var scope = _db.NewScope();
        var doctor = await CustomerAsync(scope, executive.UserId, "Dr Order");
        var product = await ProductAsync(scope);
        var address = await AddressAsync(scope, doctor.UserId);
        var proof = "%PDF-1.4 signed order"u8.ToArray();

        var dto = Order(doctor.UserId, product, 3, address);
        // The prices the executive's screen showed before the catalogue changed: the order takes the catalogue's.
        (dto.OrderItems[0].Price, dto.OrderItems[0].DiscountedPrice, dto.OrderItems[0].TotalPrice) = (80m, 72m, 216m);

        // The upper-case ".PDF" extension is accepted.
        var placed = await scope.Get<ISalesOrderService>().PlaceOrderOnBehalfAsync(executive.UserId, dto, new MemoryStream(proof), "order.PDF", proof.Length);
        Assert.True(placed.Success, placed.Message);
        var order = placed.Order!;
        Assert.Matches(@"^CARD-\d{6}$", order.OrderNumber);
        // The catalogue prices apply: 3 × 100 = 300, less 10% makes a 30 discount and a 270 total,
        // all of it pending.
        Assert.Equal((270m, 30m, 0m, 270m, "Pending", "Pending", "Pending"),
            (order.TotalAmount, order.DiscountAmount, order.PaidAmount, order.PendingAmount, order.PaymentStatus, order.OrderStatus, order.ApprovalStatus));
        Assert.Equal((doctor.FullName, executive.FullName, address), (order.CustomerName, order.TMName, order.ShippingAddress!.AddressId));
        Assert.Equal((product.ProductCode, 100m, 90m), (Assert.Single(order.Items).ProductCode, order.Items[0].Price, order.Items[0].DiscountedPrice));

        using var check = _db.NewScope();
        var row = check.Get<ApplicationDbContext>().Orders.Single(o => o.OrderId == order.OrderId);
        // The stored row names the executive and role that placed the order.
        Assert.Equal((executive.UserId, "SalesExecutive"), (row.OrderedBy, row.OrderedByRole));
        // The proof path is a URL under FileUpload:BaseUrl. Its file name locates the saved copy
        // under FileUpload:Path, which holds exactly the uploaded bytes.
        Assert.StartsWith(_db.Configuration["FileUpload:BaseUrl"] + "/", row.ProofFilePath);
        var saved = Path.Combine(_db.Configuration["FileUpload:Path"]!, Path.GetFileName(row.ProofFilePath!));
        Assert.Equal(proof, File.ReadAllBytes(saved));
        // Deleted because the refusal test scans every file in this folder.
        File.Delete(saved);

        var mail = Assert.Single(ServerLogs.Mails(executive.Marketing1EmailId!), m => m["Subject"] == "Order Placed - Pending Approval");
        // The order mail goes to both marketing addresses and copies the orders address, the
        // executive, RM and ZM.
        Assert.Equal(new[] { executive.Marketing1EmailId, executive.Marketing2EmailId }, mail.Addresses("To"));
        Assert.Equal(new[] { "orders@obnevex.example", executive.Email, executive.RmEmailId, executive.ZmEmailId }, mail.Addresses("Cc"));
        Assert.Contains(order.OrderNumber, mail["Body"]);
    }

    [Fact]
    public async Task Order_on_behalf_refuses_a_wrong_or_large_file_an_unknown_product_another_customers_address_or_a_customer_without_executive()
    {
        var executive = Executive();
        using var scope = _db.NewScope();
        var sales = scope.Get<ISalesOrderService>();
        var doctor = await CustomerAsync(scope, executive.UserId, "Dr Refused");
        var stranger = await CustomerAsync(scope, executive.UserId, "Dr Stranger");
        var product = await ProductAsync(scope);
        // Converts the megabyte limit into bytes; for example, 5 becomes 5,242,880.
        var limit = int.Parse(_db.Configuration["FileUpload:MaxFileSizeInMB"]!) * 1024L * 1024L;
        var dto = Order(doctor.UserId, product, 1);

        Assert.Equal("File upload failed: Invalid file type. Allowed types: PDF, JPG, PNG, DOC, DOCX",
            (await sales.PlaceOrderOnBehalfAsync(executive.UserId, dto, new MemoryStream(new byte[8]), "proof.exe", 8)).Message);
        // Declaring one byte over the limit is refused even though the stream holds 8 bytes, so
        // the declared size is what gets checked.
        Assert.StartsWith("File upload failed: File size exceeds maximum allowed size",
            (await sales.PlaceOrderOnBehalfAsync(executive.UserId, dto, new MemoryStream(new byte[8]), "proof.pdf", limit + 1)).Message);
        var unknown = Guid.NewGuid();
        // The same DTO now points at a product that does not exist.
        dto.OrderItems[0].ProductId = unknown;
        // The tag makes these bytes unique, so the folder scan can recognise this proof.
        var proof = Encoding.UTF8.GetBytes("%PDF-1.4 refused " + Tag());
        Assert.Equal($"Product not found: {unknown}", (await sales.PlaceOrderOnBehalfAsync(executive.UserId, dto, new MemoryStream(proof), "proof.pdf", proof.Length)).Message);
        // The product failure leaves no copy of the proof behind. CreateDirectory returns the
        // folder, creating it first if it is missing.
        Assert.DoesNotContain(Directory.CreateDirectory(_db.Configuration["FileUpload:Path"]!).GetFiles(), f => File.ReadAllBytes(f.FullName).SequenceEqual(proof));
        // An address that belongs to another customer is refused.
        Assert.Equal("Invalid shipping address",
            (await sales.PlaceOrderOnBehalfAsync(executive.UserId, Order(doctor.UserId, product, 1, await AddressAsync(scope, stranger.UserId)), null!, null!, 0)).Message);
        Assert.Equal(0, OrderCount(doctor.UserId));
        // A customer created with no executive cannot be ordered for, and nothing gets stored.
        var walkIn = await CustomerAsync(scope, null, "Dr Walk-in");
        Assert.Equal("Sales Executive not found", (await sales.PlaceOrderOnBehalfAsync(executive.UserId, Order(walkIn.UserId, product, 1), null!, null!, 0)).Message);
        Assert.Equal(0, OrderCount(walkIn.UserId));
    }

    [Fact]
    public async Task Sales_dashboard_counts_the_executives_orders_and_lists_cities_of_a_state()
    {
        var executive = Executive();
        using var scope = _db.NewScope();
        var orders = scope.Get<IOrderService>();
        var product = await ProductAsync(scope);
        var pune = await CustomerAsync(scope, executive.UserId, "Dr Pune");
        var goa = await CustomerAsync(scope, executive.UserId, "Dr Goa", "Panaji", "Goa");
        await CustomerAsync(scope, executive.UserId, "Dr Nagpur", "Nagpur");
        // This customer belongs to another executive, so the order placed for it below is left out
        // of every count.
        var stranger = await CustomerAsync(scope, Executive().UserId, "Dr Mumbai", "Mumbai");
        await PlaceAsync(scope, executive.UserId, stranger.UserId, product, 5);

        // This order is 3 units, worth 270; it is approved, paid and delivered below.
        var delivered = await PlaceAsync(scope, executive.UserId, pune.UserId, product, 3);
        // One unit, worth 90, stays pending.
        await PlaceAsync(scope, executive.UserId, pune.UserId, product, 1);
        Assert.True((await orders.ApproveOrderAsync(delivered.OrderId, executive.UserId)).Success);
        Assert.True((await orders.UpdatePaymentStatusAsync(delivered.OrderId, "Completed")).Success);
        Assert.True((await orders.UpdateOrderStatusAsync(delivered.OrderId, "Delivered")).Success);
        // Two units, worth 180, are approved and so show as processing.
        var processing = await PlaceAsync(scope, executive.UserId, goa.UserId, product, 2);
        Assert.True((await orders.ApproveOrderAsync(processing.OrderId, executive.UserId)).Success);
        // Four units, worth 360, are rejected and drop out of every figure below.
        var rejected = await PlaceAsync(scope, executive.UserId, goa.UserId, product, 4);
        Assert.True((await orders.RejectOrderAsync(rejected.OrderId, executive.UserId, "Duplicate")).Success);

        var sales = scope.Get<ISalesOrderService>();
        var result = await sales.GetDashboardStatsAsync(executive.UserId);
        Assert.True(result.Success, result.Message);
        var d = result.Dashboard!;
        // Three orders remain. Received is 270 from the delivered order, and due is 90 + 180 =
        // 270. One order out of three is 33.3%.
        Assert.Equal((3, 1, 1, 270m, 270m, 33.3m, 33.3m), (d.TotalOrders, d.DeliveredOrders, d.PendingOrders, d.PaymentReceived, d.PaymentDue, d.DeliveryPercentage, d.PendingPercentage));
        Assert.Equal((1, 1, 0, 1), (d.OrderStatusSummary.Pending, d.OrderStatusSummary.Processing, d.OrderStatusSummary.Shipped, d.OrderStatusSummary.Delivered));
        // Revenue sums all three orders, 270 + 90 + 180 = 540, which averages 180.
        Assert.Equal((540m, 180m, 3), (d.MonthlyPerformance.Revenue, d.MonthlyPerformance.AverageOrderValue, d.MonthlyPerformance.OrderCount));
        Assert.Equal(new[] { "Goa", "Maharashtra" }, d.States);

        // The lower-case state still matches. Nagpur is listed although it has no orders, and
        // Mumbai, which belongs to another executive, is not.
        var cities = await sales.GetCitiesByStateAsync(executive.UserId, "maharashtra");
        Assert.True(cities.Success, cities.Message);
        Assert.Equal(new[] { "Nagpur", "Pune" }, cities.Cities!);
    }

    [Fact]
    public async Task Sales_dashboard_filters_by_state_city_and_order_date()
    {
        var executive = Executive();
        using var scope = _db.NewScope();
        var product = await ProductAsync(scope);
        var pune = await CustomerAsync(scope, executive.UserId, "Dr Pune");
        var nagpur = await CustomerAsync(scope, executive.UserId, "Dr Nagpur", "Nagpur");
        var goa = await CustomerAsync(scope, executive.UserId, "Dr Goa", "Panaji", "Goa");
        // The three orders are worth 90, 180 and 360.
        await PlaceAsync(scope, executive.UserId, pune.UserId, product, 1);
        await PlaceAsync(scope, executive.UserId, nagpur.UserId, product, 2);
        await PlaceAsync(scope, executive.UserId, goa.UserId, product, 4);

        async Task<(int, decimal)> Stats(OrderFilterDto filter)
        {
            var d = (await scope.Get<ISalesOrderService>().GetDashboardStatsAsync(executive.UserId, filter)).Dashboard!;
            // The state list is the same under every filter.
            Assert.Equal(new[] { "Goa", "Maharashtra" }, d.States);
            return (d.TotalOrders, d.PaymentDue);
        }
        var today = DateTime.UtcNow.Date;
        Assert.Equal((2, 270m), await Stats(new OrderFilterDto { State = "Maharashtra" }));
        Assert.Equal((1, 180m), await Stats(new OrderFilterDto { State = "Maharashtra", City = "Nagpur" }));
        // An end date of today still counts orders placed during today, so all three orders, 630
        // in total, are included.
        Assert.Equal((3, 630m), await Stats(new OrderFilterDto { StartDate = today, EndDate = today }));
        Assert.Equal((0, 0m), await Stats(new OrderFilterDto { EndDate = today.AddDays(-1) }));
        Assert.Equal((0, 0m), await Stats(new OrderFilterDto { StartDate = today.AddDays(1) }));
    }

    [Fact]
    public async Task Order_details_are_shown_to_the_customers_own_executive_only()
    {
        var executive = Executive();
        using var scope = _db.NewScope();
        var doctor = await CustomerAsync(scope, executive.UserId, "Dr Details");
        var product = await ProductAsync(scope);
        var placed = await scope.Get<ISalesOrderService>().PlaceOrderOnBehalfAsync(executive.UserId, Order(doctor.UserId, product, 2, await AddressAsync(scope, doctor.UserId)), null!, null!, 0);
        var sales = scope.Get<ISalesOrderService>();

        var details = await sales.GetOrderDetailsAsync(placed.Order!.OrderId, executive.UserId);
        Assert.True(details.Success, details.Message);
        var order = details.Order!;
        // The invoice file name is the order number plus ".pdf", and the notes from placing are
        // kept.
        Assert.Equal((doctor.FullName, executive.FullName, $"{order.OrderNumber}.pdf", "Pune", "Urgent"),
            (order.CustomerName, order.TMName, order.InvoiceFileName, order.ShippingAddress!.City, order.Notes));
        // 2 × 90 = 180.
        Assert.Equal((product.ProductId, 2, 180m), (order.Items[0].ProductId, order.Items[0].Quantity, order.Items[0].TotalPrice));

        var other = await sales.GetOrderDetailsAsync(order.OrderId, Executive().UserId);
        Assert.Equal((false, "Unauthorized: This order does not belong to any of your assigned customers."), (other.Success, other.Message));
        Assert.Equal("Order not found", (await sales.GetOrderDetailsAsync(Guid.NewGuid(), executive.UserId)).Message);
    }

    [Fact]
    public async Task Sales_customer_service_gives_the_dashboard_and_cities_of_sales_orders()
    {
        var executive = Executive();
        using var scope = _db.NewScope();
        var doctor = await CustomerAsync(scope, executive.UserId, "Dr Kochi", "Kochi", "Kerala");
        await PlaceAsync(scope, executive.UserId, doctor.UserId, await ProductAsync(scope), 1);
        var sales = scope.Get<ISalesCustomerService>();

        var dashboard = await sales.GetDashboardStatsAsync(executive.UserId, new OrderFilterDto { State = "Kerala" });
        // The one Kerala order is a single unit, so 90 is due.
        Assert.Equal((true, 1, 90m), (dashboard.Success, dashboard.Dashboard!.TotalOrders, dashboard.Dashboard.PaymentDue));
        Assert.Equal(new[] { "Kochi" }, (await sales.GetCitiesByStateAsync(executive.UserId, "Kerala")).Cities!);
    }
}
