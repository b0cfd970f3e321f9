/*
 * Runs the order services end to end against the shared test database, FTP server, and mail and
 * SMS logs. Each test builds its own executive, products and approved customer through SetupAsync
 * and CustomerAsync. Orders are placed either from the customer's cart, which approves them at
 * once, or on the customer's behalf by the executive, which leaves them pending. The tests then
 * drive approval, rejection, payment, CSV imports and quantity updates through IOrderService,
 * checking totals, statuses, uploaded CSV rows, texts and mails. One DI scope per test instance is
 * opened in the constructor and released in Dispose, and every helper draws its services from it.
 */
using System.Text;
using DorveLia_DataAccess.Data;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObneVex.Interfaces;
using Xunit;

namespace ObneVex.Tests;

/// <summary>
/// The database collection hands in the shared TestDatabase fixture, and xUnit keeps tests in one
/// collection from running in parallel.
/// </summary>
[Collection("database")]
public sealed class OrderTests : IDisposable
{
    private readonly TestDatabase _db;
    private readonly IServiceScope _scope;
    private readonly IOrderService _orders;

    public OrderTests(TestDatabase db)
    {
        _db = db;
        // xUnit builds a new instance for each test, so each test gets its own scope and context;
        // Dispose releases it afterwards.
        _scope = db.NewScope();
        _orders = _scope.Get<IOrderService>();
    }

    public void Dispose() => _scope.Dispose();

    /// <summary>
    /// Holds just what the tests need of a customer. The email and mobile are what the mail and SMS
    /// logs are searched by, and the code appears in CSV rows and failure-mail subjects. The
    /// address is its one shipping address.
    /// </summary>
    private sealed record Customer(Guid Id, string Email, string Mobile, string Code, Guid AddressId);

    /// <summary>
    /// A leading 7 and nine random digits give a ten-digit number. Next excludes its upper bound,
    /// so the random part runs from 100000000 to 999999998.
    /// </summary>
    private static string Mobile() => "7" + Random.Shared.Next(100000000, 999999999);
    /// <summary>
    /// The first eight hex characters of a new GUID keep names, emails and codes distinct between
    /// tests sharing the database.
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// A small PDF-like upload. The quantity test compares a stored proof back against
    /// Pdf().FileData, so it must produce the same data on every call.
    /// </summary>
    private static FileUploadDto Pdf() => new() { FileName = "doc.pdf", FileType = "application/pdf", FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes("%PDF-1.4 doc")) };
    private static Stream Csv(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

    /// <summary>A sales executive, a customer, Zinc (50) and Cefix (MOQ 5, at most 50, 100 less 10% = 90) with a division code
    /// of its own: order numbers, and so their files on the shared FTP server, are this test's alone.</summary>
    private async Task<(User Executive, ProductResponseDto Cefix, ProductResponseDto Zinc, Customer Customer)> SetupAsync()
    {
        var tag = Tag();
        var executive = new User
        {
            UserId = Guid.NewGuid(), UserRole = "SalesExecutive", FullName = $"Ravi {tag}", Email = $"se{tag}@mail.example", MobileNumber = Mobile(),
            RmEmailId = $"rm{tag}@mail.example", Marketing1EmailId = $"mk{tag}@mail.example", IsActive = true, CreatedAt = DateTime.UtcNow
        };
        _db.Seed(executive);
        var products = _scope.Get<IProductService>();
        // Codes are upper-cased. Cefix's division code becomes the prefix of its order numbers,
        // while Zinc has no division code and leaves that CSV column empty.
        tag = tag.ToUpperInvariant();
        var cefix = await products.CreateProductAsync(new CreateProductDto { Name = "Cefix", ProductCode = "CF" + tag, DivisionCode = "T" + tag, MOQ = 5, MaxOrderQty = 50, Price = 100m, DiscountPercentage = 10m });
        // Zinc has MOQ 1 and no discount, so its discounted price stays null and its lines use the
        // plain price of 50.
        var zinc = await products.CreateProductAsync(new CreateProductDto { Name = "Zinc", ProductCode = "ZN" + tag, MOQ = 1, Price = 50m });
        return (executive, cefix.Product!, zinc.Product!, await CustomerAsync(executive));
    }

    /// <summary>A customer made and approved as the program does, its one address from ShippingSameAsBilling.</summary>
    private async Task<Customer> CustomerAsync(User executive, string type = "Doctor", bool agreement = true, bool drugLicence = false, DateTime? licenceValid = null)
    {
        var tag = Tag();
        var customers = _scope.Get<ICustomerService>();
        var dto = new CreateCustomerDto
        {
            UserRole = type == "Doctor" ? "Doctor" : "Retailer", CustomerType = type, FullName = $"Dr {tag}", Email = $"c{tag}@mail.example", MobileNumber = Mobile(),
            CustomerCode = "C" + tag, CfaCode = "CFA9", BillingStreet = "4 Lake Road", BillingCity = "Pune", BillingState = "Maharashtra", BillingPincode = "411001",
            ShippingSameAsBilling = true, LicenseValidDate = licenceValid, SignedAgreementFile = agreement ? Pdf() : null, DrugLicenseFile = drugLicence ? Pdf() : null
        };
        // The creating executive's id ties the customer to that executive. Later tests see the
        // executive's name as TMName and the executive's email among the copies.
        var id = (await customers.CreateCustomerAsync(dto, executive.UserId)).Customer!.UserId;
        // Approval uses a random approver id. The assertion stops setup at once if approval fails,
        // instead of later tests failing obscurely.
        Assert.True((await customers.ApproveCustomerAsync(new ApproveCustomerDto { UserId = id }, Guid.NewGuid())).Success);
        // Assert.Single both fetches the address and checks that ShippingSameAsBilling produced
        // exactly one.
        var address = Assert.Single((await _scope.Get<IProfileService>().GetShippingAddressesAsync(id)).Addresses!);
        return new Customer(id, dto.Email, dto.MobileNumber, dto.CustomerCode, address.AddressId!.Value);
    }

    /// <summary>
    /// Adds the lines to the customer's cart one by one, then places the order from it. A null
    /// paymentId chooses CashOnDelivery; any other value chooses Online with that id, which
    /// ThreeOrdersAsync uses to get an order paid at once. The note is read back in the id lookup
    /// test.
    /// </summary>
    private async Task<OrderResponseDto> FromCartAsync(Customer customer, string? paymentId, params (ProductResponseDto Product, int Quantity)[] lines)
    {
        foreach (var (product, quantity) in lines)
            await _scope.Get<ICartService>().AddToCartAsync(customer.Id, new AddToCartDto { ProductId = product.ProductId, Quantity = quantity });
        var placed = await _orders.PlaceOrderAsync(customer.Id,
            new PlaceOrderDto { ShippingAddressId = customer.AddressId, PaymentMethod = paymentId == null ? "CashOnDelivery" : "Online", PaymentId = paymentId, Notes = "Ring twice" });
        // Passing the message makes a refused order show its reason in the test failure.
        Assert.True(placed.Success, placed.Message);
        return placed.Order!;
    }

    /// <summary>
    /// Builds one line as the executive submits it, totalled at the discounted price when there is
    /// one. For example, Cefix 10 gives 90 × 10 = 900 and Zinc 3 gives 50 × 3 = 150. Lines default
    /// to CNF; Self lines are moved to CNF in the repeat order that follows payment.
    /// </summary>
    private static SalesOrderItemDto Line(ProductResponseDto product, int quantity, string selfCnf = "CNF") => new()
    {
        ProductId = product.ProductId, ProductName = product.Name, Quantity = quantity, Price = product.Price, DiscountPercentage = product.DiscountPercentage,
        DiscountedPrice = product.DiscountedPrice, TotalPrice = (product.DiscountedPrice ?? product.Price) * quantity, OrderBySelfCnf = selfCnf
    };

    /// <summary>A pending order, placed by the customer's sales executive.</summary>
    private async Task<OrderResponseDto> SalesOrderAsync(User executive, Customer customer, params SalesOrderItemDto[] lines)
    {
        // Every such order is on Credit and ships to the customer's single address.
        var dto = new PlaceOrderOnBehalfDto { CustomerId = customer.Id, ShippingAddressId = customer.AddressId, PaymentMethod = "Credit" };
        dto.OrderItems.AddRange(lines);
        var placed = await _scope.Get<ISalesOrderService>().PlaceOrderOnBehalfAsync(executive.UserId, dto, null!, null!, 0);
        Assert.True(placed.Success, placed.Message);
        return placed.Order!;
    }

    /// <summary>
    /// The list is taken as non-null, and several tests rely on it coming newest first.
    /// </summary>
    private async Task<List<OrderResponseDto>> OrdersOfAsync(Customer customer) => (await _orders.GetUserOrdersAsync(customer.Id)).Orders!;

    private async Task<string[]> OrderCsvAsync(string orderNumber)
    {
        // Each order's CSV lands in /Orders as Order_ followed by its number.
        var bytes = await _scope.Get<IFtpService>().DownloadFileAsync($"Order_{orderNumber}.csv", "/Orders");
        // TrimEnd drops the trailing line break so Split yields no empty last row. The split uses
        // Environment.NewLine, so the file must use this machine's line ending.
        return Encoding.UTF8.GetString(bytes!).TrimEnd().Split(Environment.NewLine);
    }

    [Fact]
    public async Task Order_from_the_cart_is_approved_uploaded_as_csv_mailed_and_the_cart_cleared()
    {
        var (executive, cefix, zinc, customer) = await SetupAsync();

        // Cefix 5 at 90 is 450 and Zinc 2 at 50 is 100, a total of 550. The discount is 5 × 10 =
        // 50, and nothing is paid yet, so all 550 is pending.
        var order = await FromCartAsync(customer, null, (cefix, 5), (zinc, 2));

        Assert.StartsWith(cefix.DivisionCode + "-", order.OrderNumber);
        Assert.Equal((550m, 50m, 0m, 550m), (order.TotalAmount, order.DiscountAmount, order.PaidAmount, order.PendingAmount));
        // A cart order is approved on placing and goes straight to Processing. TMName is the
        // executive who created the customer.
        Assert.Equal(("Approved", "Processing", "Pending", executive.FullName), (order.ApprovalStatus, order.OrderStatus, order.PaymentStatus, order.TMName));
        Assert.Equal(new[] { (5, 90m, 450m), (2, (decimal?)null, 100m) }, order.Items.Select(i => (i.Quantity, i.DiscountedPrice, i.TotalPrice)));
        // The cart is emptied once the order exists.
        Assert.Equal(0, (await _scope.Get<ICartService>().GetCartItemCountAsync(customer.Id)).Count);

        // CSV rows carry the list price (100 rather than 90) and the Cefix division code. Zinc has
        // no division code, and the batch and inventory columns stay empty.
        Assert.Equal(new[]
        {
            "_id|division_code|customer_code|customer_id|cfa_code|product_code|product_name|FINAL_ORDER_QTY|product_price|batch_no|tm_inventory",
            $"{order.OrderNumber}|{cefix.DivisionCode}|{customer.Code}|{customer.Id}|CFA9|{cefix.ProductCode}|Cefix|5|100||",
            $"{order.OrderNumber}||{customer.Code}|{customer.Id}|CFA9|{zinc.ProductCode}|Zinc|2|50||"
        }, await OrderCsvAsync(order.OrderNumber));

        // Exactly one mail has this subject prefix. It goes to the customer, with the orders
        // mailbox and the executive copied.
        var mail = Assert.Single(ServerLogs.Mails($"Order Placed - {order.OrderNumber} - "));
        Assert.Equal(customer.Email, mail["To"]);
        Assert.Contains("orders@obnevex.example", mail.Addresses("Cc"));
        Assert.Contains(executive.Email, mail.Addresses("Cc"));
    }

    [Fact]
    public async Task Order_is_refused_for_an_empty_cart_or_another_users_address()
    {
        var (executive, cefix, _, customer) = await SetupAsync();
        var stranger = await CustomerAsync(executive);
        PlaceOrderDto To(Customer owner) => new() { ShippingAddressId = owner.AddressId, PaymentMethod = "CashOnDelivery" };

        // An empty cart is refused even with the customer's own address.
        Assert.Equal("Cart is empty", (await _orders.PlaceOrderAsync(customer.Id, To(customer))).Message);
        await _scope.Get<ICartService>().AddToCartAsync(customer.Id, new AddToCartDto { ProductId = cefix.ProductId, Quantity = 5 });
        // Once the cart has a line, another customer's address is refused. The cart keeps its line
        // and no order is written.
        Assert.Equal("Invalid shipping address", (await _orders.PlaceOrderAsync(customer.Id, To(stranger))).Message);
        Assert.Equal(1, (await _scope.Get<ICartService>().GetCartItemCountAsync(customer.Id)).Count);
        Assert.Empty(await OrdersOfAsync(customer));
    }

    [Fact]
    public async Task Orders_are_read_by_id_number_and_user_by_their_owner_only()
    {
        var (executive, cefix, zinc, customer) = await SetupAsync();
        var first = await FromCartAsync(customer, null, (cefix, 5));
        // Cefix 10 at 90 plus Zinc 1 at 50 gives 950, and this sales order stays Pending.
        var second = await SalesOrderAsync(executive, customer, Line(cefix, 10), Line(zinc, 1));

        var byId = (await _orders.GetOrderByIdAsync(first.OrderId, customer.Id)).Order!;
        Assert.Equal((first.OrderNumber, 450m, "Ring twice", executive.FullName), (byId.OrderNumber, byId.TotalAmount, byId.Notes, byId.TMName));
        var byNumber = (await _orders.GetOrderByNumberAsync(second.OrderNumber, customer.Id)).Order!;
        Assert.Equal((second.OrderId, 950m, "Pending", "4 Lake Road"), (byNumber.OrderId, byNumber.TotalAmount, byNumber.ApprovalStatus, byNumber.ShippingAddress!.Street));

        // Only the owner may read an order. The executive's id is refused for the id lookup, a
        // random id for the number lookup, and an unknown number reads as not found.
        Assert.Equal("Unauthorized access to order", (await _orders.GetOrderByIdAsync(first.OrderId, executive.UserId)).Message);
        Assert.Equal("Unauthorized access to order", (await _orders.GetOrderByNumberAsync(first.OrderNumber, Guid.NewGuid())).Message);
        Assert.Equal("Order not found", (await _orders.GetOrderByNumberAsync("NONE-1", customer.Id)).Message);
        // Newest first: the sales order comes before the cart order.
        Assert.Equal(new[] { second.OrderId, first.OrderId }, (await OrdersOfAsync(customer)).Select(o => o.OrderId));
    }

    [Fact]
    public async Task Pending_orders_are_listed_by_executive_and_old_ones_by_age()
    {
        var (executive, cefix, _, customer) = await SetupAsync();
        // The cart order is approved at once, so it never appears among pending approvals.
        await FromCartAsync(customer, null, (cefix, 5));
        var old = await SalesOrderAsync(executive, customer, Line(cefix, 5));
        var fresh = await SalesOrderAsync(executive, customer, Line(cefix, 10));
        // Backdates the older order in the database by three days and thirty minutes, which is
        // 72.5 hours.
        await _scope.Get<ApplicationDbContext>().Orders.Where(o => o.OrderId == old.OrderId)
            .ExecuteUpdateAsync(s => s.SetProperty(o => o.CreatedAt, DateTime.UtcNow.AddDays(-3).AddMinutes(-30)));

        // A fresh scope reads through a new context. It sees the bulk update rather than entities
        // the test's own context may already track.
        using var reader = _db.NewScope();
        var orders = reader.Get<IOrderService>();
        // Both pending orders belong to this executive and come newest first.
        Assert.Equal(new[] { fresh.OrderId, old.OrderId }, (await orders.GetPendingApprovalOrdersAsync(executive.UserId)).Orders!.Select(o => o.OrderId));
        // At 72.5 hours pending, a threshold of 2 lets the order through and 4 does not, which
        // fits a count in days. PendingSince reports whole hours, 72.
        var aged = Assert.Single((await orders.GetOldPendingApprovalOrdersAsync(2, executive.UserId)).Orders!);
        Assert.Equal((old.OrderId, "72"), (aged.OrderId, aged.PendingSince));
        Assert.Empty((await orders.GetOldPendingApprovalOrdersAsync(4, executive.UserId)).Orders!);
    }

    [Fact]
    public async Task Approval_mails_texts_doctor_and_executive_uploads_the_csv_and_is_taken_once()
    {
        var (executive, cefix, zinc, customer) = await SetupAsync();
        var order = await SalesOrderAsync(executive, customer, Line(cefix, 1, "Self"), Line(zinc, 3));

        // Status changes are refused while approval is still pending.
        Assert.Equal("Order must be approved before status can be updated", (await _orders.UpdateOrderStatusAsync(order.OrderId, "Shipped")).Message);
        var approved = await _orders.ApproveOrderAsync(order.OrderId, Guid.NewGuid());
        Assert.True(approved.Success, approved.Message);
        // The first approval succeeds and a second one is refused.
        Assert.Equal("Order is already approved", (await _orders.ApproveOrderAsync(order.OrderId, Guid.NewGuid())).Message);

        Assert.Equal("Processing", (await _orders.GetOrderByIdAsync(order.OrderId, customer.Id)).Order!.OrderStatus);
        // Cefix 1 at 90 plus Zinc 3 at 50 makes the Rs. 240.00. The customer and the executive
        // each get the same text, quoting the executive's number for queries.
        var text = $"Your order {order.OrderNumber} of Rs. 240.00 is confirmed. For queries call {executive.MobileNumber}.";
        Assert.Equal(new[] { $"SMS to {customer.Mobile}: {text}" }, ServerLogs.Sms(customer.Mobile));
        Assert.Equal(new[] { $"SMS to {executive.MobileNumber}: {text}" }, ServerLogs.Sms(executive.MobileNumber));
        // Of the customer's mails, exactly one carries the approval subject; the executive is
        // copied.
        var mail = Assert.Single(ServerLogs.Mails(customer.Email, 2), m => m["Subject"] == "Order Placed - Approved");
        Assert.Equal(customer.Email, mail["To"]);
        Assert.Contains(executive.Email, mail.Addresses("Cc"));
        // The CSV is written on approval, and each row ends with its line's Self or CNF flag.
        var csv = await OrderCsvAsync(order.OrderNumber);
        Assert.EndsWith($"|{customer.Code}|{customer.Id}|CFA9|{cefix.ProductCode}|Cefix|1|100||Self", csv[1]);
        Assert.EndsWith($"|{zinc.ProductCode}|Zinc|3|50||CNF", csv[2]);

        // Once approved, the order can move to Shipped.
        Assert.True((await _orders.UpdateOrderStatusAsync(order.OrderId, "Shipped")).Success);
        Assert.Equal("Shipped", (await _orders.GetOrderByIdAsync(order.OrderId, customer.Id)).Order!.OrderStatus);
    }

    [Fact]
    public async Task Rejection_keeps_the_reason_and_closes_the_order_to_approval_and_status()
    {
        var (executive, cefix, _, customer) = await SetupAsync();
        var order = await SalesOrderAsync(executive, customer, Line(cefix, 5));

        Assert.True((await _orders.RejectOrderAsync(order.OrderId, Guid.NewGuid(), "Out of stock")).Success);
        var read = (await _orders.GetOrderByIdAsync(order.OrderId, customer.Id)).Order!;
        Assert.Equal(("Rejected", "Out of stock"), (read.ApprovalStatus, read.RejectionReason));
        // A rejected order can be neither rejected again nor approved, and its status cannot be
        // changed.
        Assert.Equal("Order is already rejected", (await _orders.RejectOrderAsync(order.OrderId, Guid.NewGuid(), "again")).Message);
        Assert.Equal("Order is already rejected", (await _orders.ApproveOrderAsync(order.OrderId, Guid.NewGuid())).Message);
        Assert.False((await _orders.UpdateOrderStatusAsync(order.OrderId, "Shipped")).Success);
    }

    [Fact]
    public async Task Payment_texts_the_doctor_and_repeats_the_order_with_self_lines_from_the_cnf_at_their_moq()
    {
        var (executive, cefix, zinc, customer) = await SetupAsync();
        // Both lines are Self, and the order totals 240 as in the approval test.
        var order = await SalesOrderAsync(executive, customer, Line(cefix, 1, "Self"), Line(zinc, 3, "Self"));

        // Completing payment records the payment id and settles the amount in full. It also
        // creates a repeat order.
        Assert.True((await _orders.UpdatePaymentStatusAsync(order.OrderId, "Completed", "PAY-1")).Success);

        Assert.Equal($"SMS to {customer.Mobile}: Payment of Rs. 240.00 received for order {order.OrderNumber}. Thank you.", Assert.Single(ServerLogs.Sms(customer.Mobile)));
        var orders = await OrdersOfAsync(customer);
        var settled = Assert.Single(orders, o => o.OrderId == order.OrderId);
        Assert.Equal(("Completed", "PAY-1", 240m, 0m), (settled.PaymentStatus, settled.PaymentId, settled.PaidAmount, settled.PendingAmount));
        var repeat = Assert.Single(orders, o => o.IsOrderAutoGenerated);
        Assert.StartsWith(cefix.DivisionCode + "-", repeat.OrderNumber);
        // Cefix 1 is raised to its MOQ of 5 (5 × 90 = 450, discount 50), while Zinc 3 already
        // meets MOQ 1 and stays at 150, for a total of 600. The repeat waits for approval like any
        // sales order.
        Assert.Equal(("Pending", "Pending", "Pending", 600m, 50m, 600m), (repeat.ApprovalStatus, repeat.OrderStatus, repeat.PaymentStatus, repeat.TotalAmount, repeat.DiscountAmount, repeat.PendingAmount));
        // Both former Self lines come back as CNF.
        Assert.Equal(new[] { (5, 450m, "CNF"), (3, 150m, "CNF") }, repeat.Items.Select(i => (i.Quantity, i.TotalPrice, i.OrderBySelfCnf!)));
        // Two mails with the pending-approval subject reach the executive's first marketing
        // address.
        Assert.Equal(2, ServerLogs.Mails($"To: {executive.Marketing1EmailId}", 2).Count(m => m["Subject"] == "Order Placed - Pending Approval"));
    }

    [Fact]
    public async Task Payment_alerts_the_cc_instead_of_repeating_without_documents_a_valid_licence_or_with_another_payment_pending()
    {
        var (executive, cefix, _, _) = await SetupAsync();
        // Each customer lacks one precondition: a signed agreement, a drug licence file for a
        // DoctorPharmacy, or an unexpired licence. The fourth is a Doctor whose licence date has
        // passed.
        var noAgreement = await CustomerAsync(executive, agreement: false);
        var noDrugLicence = await CustomerAsync(executive, "DoctorPharmacy", licenceValid: DateTime.UtcNow.AddYears(1));
        var expired = await CustomerAsync(executive, "DoctorPharmacy", drugLicence: true, licenceValid: DateTime.UtcNow.AddDays(-1));
        var doctorExpired = await CustomerAsync(executive, licenceValid: DateTime.UtcNow.AddDays(-1));

        // For each of the first three customers, paying a cart order makes no repeat. A failure
        // mail, keyed by customer code, goes to the orders mailbox instead.
        foreach (var customer in new[] { noAgreement, noDrugLicence, expired })
        {
            await _orders.UpdatePaymentStatusAsync((await FromCartAsync(customer, null, (cefix, 5))).OrderId, "Completed");
            Assert.DoesNotContain(await OrdersOfAsync(customer), o => o.IsOrderAutoGenerated);
            Assert.Equal("orders@obnevex.example", Assert.Single(ServerLogs.Mails($"Auto Order Generation Failed - {customer.Code}"))["To"]);
        }

        // With two unpaid orders, paying the first still leaves the second pending. That alone
        // blocks the repeat and sends one failure mail.
        var first = await FromCartAsync(doctorExpired, null, (cefix, 5));
        var second = await FromCartAsync(doctorExpired, null, (cefix, 10));
        await _orders.UpdatePaymentStatusAsync(first.OrderId, "Completed");
        Assert.DoesNotContain(await OrdersOfAsync(doctorExpired), o => o.IsOrderAutoGenerated);
        Assert.Single(ServerLogs.Mails($"Auto Order Generation Failed - {doctorExpired.Code}"));
        await _orders.UpdatePaymentStatusAsync(second.OrderId, "Completed"); // a doctor's licence is not looked at
        // With nothing left to pay, the repeat is made from the 10-unit order: 10 × 90 = 900.
        Assert.Equal(900m, Assert.Single(await OrdersOfAsync(doctorExpired), o => o.IsOrderAutoGenerated).TotalAmount);
    }

    /// <summary>A customer with an order paid at once (550, its invoice on FTP), a pending one (450) and a rejected one (900).</summary>
    private async Task<(User Executive, Customer Customer, OrderResponseDto Paid, OrderResponseDto Pending, OrderResponseDto Rejected, byte[] Invoice)> ThreeOrdersAsync()
    {
        var (executive, cefix, zinc, customer) = await SetupAsync();
        // A payment id makes this an Online order, completed at once with 450 + 100 = 550 paid.
        var paid = await FromCartAsync(customer, "PAY-" + Tag(), (cefix, 5), (zinc, 2));
        // The pending order is 5 × 90 = 450, and the next one, 10 × 90 = 900, is then rejected.
        var pending = await SalesOrderAsync(executive, customer, Line(cefix, 5));
        var rejected = await SalesOrderAsync(executive, customer, Line(cefix, 10));
        await _orders.RejectOrderAsync(rejected.OrderId, Guid.NewGuid(), "duplicate");
        var invoice = Encoding.UTF8.GetBytes("%PDF-1.4 invoice " + paid.OrderNumber);
        // Invoices are looked up in /Invoices by order number plus .pdf, so only the paid order
        // has one.
        Assert.True(await _scope.Get<IFtpService>().UploadFileAsync(invoice, paid.OrderNumber + ".pdf", "/Invoices"));
        return (executive, customer, paid, pending, rejected, invoice);
    }

    [Fact]
    public async Task Order_lists_attach_invoices_from_ftp_and_count_payments_and_approvals()
    {
        var (executive, _, paid, pending, rejected, invoice) = await ThreeOrdersAsync();
        Assert.Equal(("Completed", 550m, 0m), (paid.PaymentStatus, paid.PaidAmount, paid.PendingAmount));

        // Rejected orders are dropped and the rest come newest first, so the paid order is last.
        // Only the paid order has an invoice attached.
        var all = (await _orders.GetAllOrdersExcludingRejectedAsync(executive.UserId)).Orders!;
        Assert.Equal(new[] { pending.OrderId, paid.OrderId }, all.Select(o => o.OrderId));
        Assert.Equal((Convert.ToBase64String(invoice), "application/pdf"), (all[1].InvoiceBase64, all[1].InvoiceContentType));
        Assert.Null(all[0].InvoiceBase64);

        // Page 2 of size 2 over three orders holds just the oldest, the paid one, and TotalPages
        // is 3 / 2 rounded up, which is 2. TotalPendingAmount is 450 because the paid order owes
        // nothing and the rejected 900 is not counted.
        var page = (await _orders.GetPaginatedOrdersAsync(executive.UserId, new OrderFilterDto { PageNumber = 2, PageSize = 2 })).Orders!;
        Assert.Equal((3, 3, 2, 450m, 1, 1, 1), (page.TotalCount, page.AllOrdersCount, page.TotalPages, page.TotalPendingAmount, page.PendingPaymentsCount, page.PaidPaymentsCount, page.PendingApprovalCount));
        Assert.Equal(Convert.ToBase64String(invoice), Assert.Single(page.Items).InvoiceBase64);
        // Without a PageNumber the first page comes back, holding the rejected and pending orders
        // newest first.
        var first = (await _orders.GetPaginatedOrdersAsync(executive.UserId, new OrderFilterDto { PageSize = 2 })).Orders!;
        Assert.Equal(new[] { rejected.OrderId, pending.OrderId }, first.Items.Select(o => o.OrderId));
        // AllOrdersCount ignores the filter and stays 3. TotalCount and the pending sum follow it:
        // one approved order owing 0.
        var approvedOnly = (await _orders.GetPaginatedOrdersAsync(executive.UserId, new OrderFilterDto { ApprovalStatus = "Approved" })).Orders!;
        Assert.Equal((1, 3, 0m), (approvedOnly.TotalCount, approvedOnly.AllOrdersCount, approvedOnly.TotalPendingAmount));

        // The invoice download reads the same FTP file; an order without an invoice yields null
        // bytes.
        var download = await _orders.GetOrderInvoiceAsync(paid.OrderId);
        Assert.Equal(invoice, download.FileBytes);
        Assert.Equal((paid.OrderNumber + ".pdf", "application/pdf"), (download.FileName, download.ContentType));
        Assert.Null((await _orders.GetOrderInvoiceAsync(pending.OrderId)).FileBytes);
    }

    [Fact]
    public async Task Doctor_dashboard_counts_orders_payments_and_approvals()
    {
        var (_, customer, _, _, rejected, _) = await ThreeOrdersAsync();

        // The display name is taken from the argument, not from the customer.
        var dashboard = (await _orders.GetDoctorDashboardStatsAsync(customer.Id, "Dr Rao")).Dashboard!;
        // The paid cart order is both the one in progress and the approved one; the others are one
        // pending and one rejected.
        Assert.Equal(("Dr Rao", 3, 1, 1, 1, 1), (dashboard.UserName, dashboard.TotalOrders, dashboard.InProgressOrders, dashboard.PendingApprovalOrders, dashboard.ApprovedOrders, dashboard.RejectedOrders));
        // The rejected order is left out of the money figures: 450 pending plus 550 paid makes
        // 1000. One order in progress out of 3 gives 33.3 percent, to one decimal.
        Assert.Equal((450m, 550m, 1000m, 33.3m), (dashboard.PendingPayment, dashboard.TotalPaid, dashboard.TotalOrderValue, dashboard.InProgressPercentage));
        // The newest order is the rejected one. PaymentPendingDays is 0 because every order was
        // made moments ago.
        Assert.Equal((rejected.OrderNumber, 0), (dashboard.RecentOrderNumber, dashboard.PaymentPendingDays));
        var summary = dashboard.OrderStatusSummary;
        // The pending and rejected orders both count as Pending in the status summary.
        Assert.Equal((2, 1, 0, 0), (summary.Pending, summary.Processing, summary.Shipped, summary.Delivered));
        // A start date one day ahead leaves nothing to count.
        Assert.Equal(0, (await _orders.GetDoctorDashboardStatsAsync(customer.Id, "x", DateTime.UtcNow.AddDays(1))).Dashboard!.TotalOrders);
    }

    [Fact]
    public async Task Payments_csv_settles_known_orders_on_their_date_and_repeats_them()
    {
        var (_, cefix, _, customer) = await SetupAsync();
        var order = await FromCartAsync(customer, null, (cefix, 5));

        // Any header other than the expected four columns refuses the whole file.
        var wrong = await _orders.ImportPaymentsFromCsvAsync(Csv($"Order|Amount\n{order.OrderNumber}|450\n"), Guid.NewGuid());
        Assert.StartsWith("Invalid CSV header format", wrong.Message);
        var unknown = "NONE-" + Tag();
        // The Date column is read day first. The unknown order's row fails on its own while the
        // known row is applied, and the message gives both counts and the error.
        var imported = await _orders.ImportPaymentsFromCsvAsync(Csv($"Order ID|Date|Amount Received|Remarks\n{order.OrderNumber}|05-03-2025|450|cheque\n{unknown}|05-03-2025|1|x\n"), Guid.NewGuid());
        Assert.Equal((true, $"Import completed. Successfully processed: 1, Failed: 1. Errors: Order number {unknown} not found."), imported);

        var all = await OrdersOfAsync(customer);
        var settled = Assert.Single(all, o => o.OrderId == order.OrderId);
        // Paying 450 in full completes the order, clears the pending amount and records the CSV
        // date as the payment date.
        Assert.Equal(("Completed", 0m, new DateTime(2025, 3, 5)), (settled.PaymentStatus, settled.PendingAmount, settled.PaymentDate!.Value.Date));
        // As with a completed payment, the import texts the customer and creates a repeat of the
        // same 5 Cefix, 450, left pending.
        Assert.Single(ServerLogs.Sms(customer.Mobile), l => l.Contains($"received for order {order.OrderNumber}"));
        var repeat = Assert.Single(all, o => o.IsOrderAutoGenerated);
        Assert.Equal((450m, "Pending"), (repeat.TotalAmount, repeat.ApprovalStatus));

        var second = await FromCartAsync(customer, null, (cefix, 5));
        // A partial 200 of 450 leaves the payment Pending, with 250 still owed.
        Assert.True((await _orders.ImportPaymentsFromCsvAsync(Csv($"Order ID|Date|Amount Received|Remarks\n{second.OrderNumber}|06-03-2025|200|part\n"), Guid.NewGuid())).Success);
        var part = (await _orders.GetOrderByIdAsync(second.OrderId, customer.Id)).Order!;
        Assert.Equal(("Pending", 200m, 250m), (part.PaymentStatus, part.PaidAmount, part.PendingAmount));
    }

    [Fact]
    public async Task Deliveries_csv_delivers_approved_orders_only()
    {
        var (executive, cefix, _, customer) = await SetupAsync();
        var approved = await FromCartAsync(customer, null, (cefix, 5));
        var pending = await SalesOrderAsync(executive, customer, Line(cefix, 5));

        // Only the three-column header OrderNumber|LRNumber|DeliveryDate is accepted.
        Assert.StartsWith("Invalid CSV header format", (await _orders.ImportDeliveriesFromCsvAsync(Csv($"Order ID|Date\n{approved.OrderNumber}|2025-03-05\n"), Guid.NewGuid())).Message);
        var unknown = "NONE-" + Tag();
        // The approved cart order is delivered. The pending sales order is refused with its
        // current status, and the errors are joined with a semicolon in row order.
        var imported = await _orders.ImportDeliveriesFromCsvAsync(
            Csv($"OrderNumber|LRNumber|DeliveryDate\n{approved.OrderNumber}|LR-7|2025-03-05\n{pending.OrderNumber}|LR-8|2025-03-05\n{unknown}|LR-9|2025-03-05\n"), Guid.NewGuid());
        Assert.Equal((true, $"Import completed. Successfully processed: 1, Failed: 2. Errors: Order {pending.OrderNumber} is not approved. Current status: Pending; Order number {unknown} not found."), imported);

        var delivered = (await _orders.GetOrderByIdAsync(approved.OrderId, customer.Id)).Order!;
        // Delivery sets the status, the LR number and the date taken from the file.
        Assert.Equal(("Delivered", "LR-7", new DateTime(2025, 3, 5)), (delivered.OrderStatus, delivered.LRNumber, delivered.DeliveryDate!.Value.Date));
        var untouched = (await _orders.GetOrderByIdAsync(pending.OrderId, customer.Id)).Order!;
        // The refused order keeps its Pending status and gets no LR number.
        Assert.Equal(("Pending", (string?)null), (untouched.OrderStatus, untouched.LRNumber));
    }

    [Fact]
    public async Task Quantities_of_a_repeat_order_need_a_proof_keep_to_moq_and_maximum_and_retotal()
    {
        var (executive, cefix, zinc, customer) = await SetupAsync();
        // Paying this order yields a repeat of Cefix 5 (450) and Zinc 3 (150).
        var order = await SalesOrderAsync(executive, customer, Line(cefix, 1, "Self"), Line(zinc, 3));
        await _orders.UpdatePaymentStatusAsync(order.OrderId, "Completed");
        var repeat = Assert.Single(await OrdersOfAsync(customer), o => o.IsOrderAutoGenerated);
        // Each call changes only the Cefix quantity and returns just the service's message.
        async Task<string> Update(Guid orderId, int quantity, FileUploadDto? proof) => (await _orders.UpdateOrderQuantitiesAsync(
            new UpdateQuantityRequest { OrderId = orderId, ProofFile = proof, Items = { new UpdateQuantityItemDto { ProductId = cefix.ProductId, Quantity = quantity } } })).Message;

        Assert.Equal("Order is not eligible for quantity update", await Update(order.OrderId, 10, Pdf()));
        Assert.Equal("Proof file is required when updating quantities.", await Update(repeat.OrderId, 10, null));
        // 10 is a multiple of the MOQ 5 and within the maximum of 50.
        Assert.Equal("Order quantities updated successfully", await Update(repeat.OrderId, 10, Pdf()));
        // Refused updates keep the quantities and the proof of the last one.
        Assert.Equal("Quantity for Cefix must be a multiple of 5", await Update(repeat.OrderId, 7, Pdf()));
        Assert.Equal("Quantity for Cefix cannot exceed 50", await Update(repeat.OrderId, 55, Pdf()));

        // A fresh scope reads what was saved rather than what the test's context still holds.
        using var reader = _db.NewScope();
        var read = (await reader.Get<IOrderService>().GetOrderByIdAsync(repeat.OrderId, customer.Id)).Order!;
        // Cefix 10 × 90 = 900 plus Zinc 150 makes 1050, with a discount of 10 × 10 = 100. Nothing
        // is paid, so all 1050 is pending.
        Assert.Equal((1050m, 100m, 1050m), (read.TotalAmount, read.DiscountAmount, read.PendingAmount));
        Assert.Equal(new[] { (10, 900m), (3, 150m) }, read.Items.Select(i => (i.Quantity, i.TotalPrice)));
        // The stored proof path resolves through the file service back to the uploaded data.
        var proof = reader.Get<ApplicationDbContext>().Orders.Single(o => o.OrderId == repeat.OrderId).ProofFilePath;
        Assert.Equal(Pdf().FileData, reader.Get<IFileService>().GetFileBase64(proof!));
    }
}
