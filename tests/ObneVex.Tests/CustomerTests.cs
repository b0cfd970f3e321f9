/*
 * Integration tests for customer registration, profile and document updates, listings with order
 * statistics, and approval or rejection, run against services from a fresh scope over the shared
 * test database. Customer documents are sent as base64 data URLs or as form files, stored on the
 * FTP test server and read back through IFileService to check their contents. Notification mail is
 * checked through ServerLogs. A sales executive seeded per test, with addresses tagged by a random
 * value, picks out only this test's mail. Some tests go through the cart and order services to
 * give customers an order history.
 */
using System.Text;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using Microsoft.AspNetCore.Http;
using ObneVex.Interfaces;
using Xunit;

namespace ObneVex.Tests;

[Collection("database")]
public class CustomerTests
{
    private readonly TestDatabase _db;

    public CustomerTests(TestDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// Takes the first eight hex digits of a new GUID, used to tag names, emails and company names.
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// A random ten-digit number from 6000000000 up to, but not including, 6999999999.
    /// </summary>
    private static string Mobile() => Random.Shared.NextInt64(6000000000, 6999999999).ToString();
    /// <summary>
    /// Wraps text as a PDF upload whose FileData is a data URL: a media-type prefix followed by the
    /// base64 of the UTF-8 bytes. The tests later compare that base64 with what the file service
    /// returns.
    /// </summary>
    private static FileUploadDto Pdf(string text) => new() { FileName = "doc.pdf", FileType = "application/pdf", FileData = "data:application/pdf;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) };

    /// <summary>A sales executive as the company's hierarchy sets him up; Marketing1 repeats RM in other letters.</summary>
    private User SeedExecutive(string tag)
    {
        // SCM is the To address of the registration mail and the rest feed its Cc list. The
        // expected lists hold the RM address only once, even though Marketing1 repeats it.
        var executive = new User
        {
            UserId = Guid.NewGuid(), UserRole = "SalesExecutive", FullName = $"TM {tag}", Email = $"tm.{tag}@corp.example", MobileNumber = Mobile(),
            ScmEmailId = $"scm.{tag}@corp.example", RmEmailId = $"rm.{tag}@corp.example", ZmEmailId = $"zm.{tag}@corp.example",
            Marketing1EmailId = $"RM.{tag}@corp.example", Marketing2EmailId = $"mkt.{tag}@corp.example", IsActive = true, CreatedAt = DateTime.UtcNow
        };
        _db.Seed(executive);
        return executive;
    }

    /// <summary>
    /// Builds a registration that passes validation: a Doctor with a billing address, shipping
    /// copied from billing and two PDF documents. The optional callback changes fields before the
    /// DTO is used.
    /// </summary>
    private static CreateCustomerDto NewDoctor(string tag, Action<CreateCustomerDto>? change = null)
    {
        var dto = new CreateCustomerDto
        {
            UserRole = "Doctor", CustomerType = "DoctorPharmacy", FullName = $"Dr {tag}", Email = $"dr.{tag}@mail.example", MobileNumber = Mobile(),
            CompanyName = $"Clinic {tag}", BillingStreet = "1 Main Road", BillingCity = "Pune", BillingState = "Maharashtra", BillingStateCode = "27",
            BillingPincode = "411001", ShippingSameAsBilling = true, DrugLicenseNumber = "DL-1", DrugLicenseFile = Pdf("licence " + tag), SignedAgreementFile = Pdf("agreement")
        };
        change?.Invoke(dto);
        return dto;
    }

    /// <summary>
    /// Creates the customer and fails the test at once, showing the service's message, if creation
    /// is refused. The executive id may be null for a customer with no sales executive.
    /// </summary>
    private async Task<CustomerResponseDto> CreateAsync(ICustomerService customers, CreateCustomerDto dto, Guid? executiveId)
    {
        var created = await customers.CreateCustomerAsync(dto, executiveId);
        Assert.True(created.Success, created.Message);
        return created.Customer!;
    }

    /// <summary>
    /// Turns a stored file URL into the path the file service expects by dropping the leading slash
    /// of its path; a null URL gives null. The tests expect an empty string back for a file that
    /// has been deleted.
    /// </summary>
    private static string? Stored(IFileService files, string? url) => url == null ? null : files.GetFileBase64(new Uri(url).AbsolutePath.TrimStart('/'));

    [Fact]
    public async Task Customer_registers_with_documents_pending_and_the_scm_team_is_mailed()
    {
        var tag = Tag();
        var executive = SeedExecutive(tag);
        using var scope = _db.NewScope();
        var customers = scope.Get<ICustomerService>();

        var customer = await CreateAsync(customers, NewDoctor(tag), executive.UserId);
        // A new customer starts pending (status 0) and inactive, with TMName taken from the
        // executive's FullName.
        Assert.Equal((0, "Pending", false, $"TM {tag}"), (customer.ApprovalStatus, customer.ApprovalStatusText, customer.IsActive, customer.TMName));
        // Documents are stored on the FTP test server and recorded as full URLs; a document that
        // was not uploaded stays null.
        Assert.StartsWith("ftp://127.0.0.1:2121/", customer.DrugLicenseFile);
        Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("licence " + tag)), Stored(scope.Get<IFileService>(), customer.DrugLicenseFile));
        Assert.Null(customer.GstCertificateFile);
        // ShippingSameAsBilling yields one default address copied from the billing street and
        // state code.
        var address = Assert.Single(customer.ShippingAddresses!);
        Assert.Equal(("1 Main Road", "27", true), (address.Street, address.StateCode, address.IsDefault));

        // The SCM address is unique to this test, so exactly one mail matches. Its Cc holds a
        // fixed orders mailbox plus the executive's email and his RM, ZM and second marketing
        // addresses, compared in any order.
        var mail = Assert.Single(ServerLogs.Mails($"scm.{tag}@"));
        Assert.Equal(new[] { $"scm.{tag}@corp.example" }, mail.Addresses("To"));
        Assert.Equal(
            new[] { "orders@obnevex.example", $"tm.{tag}@corp.example", $"rm.{tag}@corp.example", $"zm.{tag}@corp.example", $"mkt.{tag}@corp.example" }.Order(),
            mail.Addresses("Cc").Order());

        // Only Doctor and Retailer are accepted as customer roles, and the duplicate-email check
        // ignores case.
        var refused = await customers.CreateCustomerAsync(NewDoctor(Tag(), d => d.UserRole = "Admin"));
        Assert.Equal("Invalid role. Only Doctor, Retailer roles are allowed.", refused.Message);
        var duplicate = await customers.CreateCustomerAsync(NewDoctor(Tag(), d => d.Email = $"DR.{tag}@mail.example"));
        Assert.Equal("Email already exists", duplicate.Message);
    }

    [Fact]
    public async Task Customer_update_changes_fields_and_replaces_or_deletes_documents()
    {
        var tag = Tag();
        using var scope = _db.NewScope();
        var customers = scope.Get<ICustomerService>();
        var files = scope.Get<IFileService>();
        var customer = await CreateAsync(customers, NewDoctor(tag), null);
        var other = await CreateAsync(customers, NewDoctor(Tag()), null);

        // ShippingSameAsBilling copies the new billing city into the shipping city, and fields
        // left out, such as FullName, stay as they were. A new licence replaces the stored file,
        // and an empty FileData removes the agreement.
        var updated = await customers.UpdateCustomerAsync(new UpdateCustomerDto
        {
            UserId = customer.UserId, CompanyName = "Renamed", BillingCity = "Mumbai", ShippingSameAsBilling = true,
            DrugLicenseFile = Pdf("new licence"), SignedAgreementFile = new FileUploadDto { FileData = "" }
        });
        Assert.True(updated.Success, updated.Message);
        Assert.Equal(("Renamed", "Mumbai", "Mumbai", "Dr " + tag), (updated.Customer!.CompanyName, updated.Customer.BillingCity, updated.Customer.ShippingCity, updated.Customer.FullName));
        Assert.NotEqual(customer.DrugLicenseFile, updated.Customer.DrugLicenseFile);
        Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("new licence")), Stored(files, updated.Customer.DrugLicenseFile));
        Assert.Equal("", Stored(files, customer.DrugLicenseFile)); // the replaced file is gone from FTP
        Assert.Null(updated.Customer.SignedAgreementFile);
        Assert.Equal("", Stored(files, customer.SignedAgreementFile));
        var unreadable = await customers.UpdateCustomerAsync(new UpdateCustomerDto { UserId = customer.UserId, DrugLicenseFile = new FileUploadDto { FileName = "scan.pdf", FileData = "scan follows" } });
        Assert.False(unreadable.Success); // a file that cannot be stored leaves the one on record in place
        Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("new licence")), Stored(files, updated.Customer.DrugLicenseFile));

        // An email held by another customer, a non-customer role and an unknown user id are each
        // refused.
        Assert.Equal("Email already exists", (await customers.UpdateCustomerAsync(new UpdateCustomerDto { UserId = customer.UserId, Email = other.Email })).Message);
        Assert.False((await customers.UpdateCustomerAsync(new UpdateCustomerDto { UserId = customer.UserId, UserRole = "Admin" })).Success);
        Assert.False((await customers.UpdateCustomerAsync(new UpdateCustomerDto { UserId = Guid.NewGuid() })).Success);
    }

    [Fact]
    public async Task Customer_documents_are_updated_from_base64_and_from_form_files()
    {
        using var scope = _db.NewScope();
        var customers = scope.Get<ICustomerService>();
        var files = scope.Get<IFileService>();
        var customer = await CreateAsync(customers, NewDoctor(Tag()), null);

        // Whitespace FileData clears a document just as an empty string does, while a data URL
        // stores a new one.
        var fromBase64 = await customers.UpdateCustomerDocumentsAsync(new UpdateCustomerDocumentsDto
        {
            UserId = customer.UserId, GstCertificateFile = Pdf("gst"), DrugLicenseFile = new FileUploadDto { FileData = " " }
        });
        Assert.True(fromBase64.Success, fromBase64.Message);
        Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("gst")), Stored(files, fromBase64.Customer!.GstCertificateFile));
        Assert.Null(fromBase64.Customer.DrugLicenseFile);

        // Form files carry raw bytes, and the stored URL keeps the extension of the uploaded file
        // name. A zero-length form file clears that document.
        var bytes = Encoding.UTF8.GetBytes("cheque scan");
        using var stream = new MemoryStream(bytes);
        var fromForm = await customers.UpdateCustomerDocumentsFormAsync(new UpdateCustomerDocumentsFormDto
        {
            UserId = customer.UserId, CancelledChequeFile = new FormFile(stream, 0, bytes.Length, "cheque", "cheque.png"),
            GstCertificateFile = new FormFile(Stream.Null, 0, 0, "gst", "empty.pdf")
        });
        Assert.True(fromForm.Success, fromForm.Message);
        Assert.EndsWith(".png", fromForm.Customer!.CancelledChequeFile);
        Assert.Equal(Convert.ToBase64String(bytes), Stored(files, fromForm.Customer.CancelledChequeFile));
        Assert.Null(fromForm.Customer.GstCertificateFile);
        // An unknown user id gives the not-found message.
        Assert.Equal("Customer not found", (await customers.UpdateCustomerDocumentsAsync(new UpdateCustomerDocumentsDto { UserId = Guid.NewGuid() })).Message);
    }

    [Fact]
    public async Task Customers_are_listed_found_and_deleted()
    {
        var tag = Tag();
        var executive = SeedExecutive(tag);
        using var scope = _db.NewScope();
        var customers = scope.Get<ICustomerService>();
        var doctor = await CreateAsync(customers, NewDoctor(tag), executive.UserId);
        // A tuple assignment in the callback turns the second customer into a Retailer of type
        // Retailers.
        var retailer = await CreateAsync(customers, NewDoctor(Tag(), d => (d.UserRole, d.CustomerType) = ("Retailer", "Retailers")), executive.UserId);
        // Only the doctor is approved, which makes him active; the retailer stays pending and
        // inactive.
        await customers.ApproveCustomerAsync(new ApproveCustomerDto { UserId = doctor.UserId }, executive.UserId);

        Assert.Equal(doctor.Email, (await customers.GetCustomerByIdAsync(doctor.UserId)).Customer!.Email);
        Assert.Contains((await customers.GetAllCustomersAsync()).Customers!, c => c.UserId == retailer.UserId);
        var active = (await customers.GetActiveCustomersAsync()).Customers!.Select(c => c.UserId).ToList();
        Assert.Contains(doctor.UserId, active);
        Assert.DoesNotContain(retailer.UserId, active);
        Assert.DoesNotContain((await customers.GetCustomersByRoleAsync("Doctor")).Customers!, c => c.UserId == retailer.UserId);
        // Listing by a non-customer role is refused.
        Assert.False((await customers.GetCustomersByRoleAsync("SalesExecutive")).Success);
        Assert.Contains((await customers.GetCustomersByTypeAsync("Retailers")).Customers!, c => c.UserId == retailer.UserId);
        // The executive's doctor list holds just the doctor, and the retailer is left out.
        Assert.Equal(new[] { doctor.UserId }, (await customers.GetDoctorsBySalesExecutiveAsync(executive.UserId)).Doctors!.Select(d => d.UserId));

        // After deletion, lookups treat the id as missing and deleting it again fails.
        Assert.True((await customers.DeleteCustomerAsync(retailer.UserId)).Success);
        Assert.Equal("Customer not found or not allowed role", (await customers.GetCustomerByIdAsync(retailer.UserId)).Message);
        Assert.DoesNotContain((await customers.GetAllCustomersAsync()).Customers!, c => c.UserId == retailer.UserId);
        Assert.False((await customers.DeleteCustomerAsync(retailer.UserId)).Success);
    }

    [Fact]
    public async Task Customer_lists_carry_order_statistics_and_paginate_with_filters()
    {
        var tag = Tag();
        var executive = SeedExecutive(tag);
        using var scope = _db.NewScope();
        var customers = scope.Get<ICustomerService>();
        var doctor = await CreateAsync(customers, NewDoctor(tag), executive.UserId);
        var waiting = await CreateAsync(customers, NewDoctor(Tag()), executive.UserId);
        await customers.ApproveCustomerAsync(new ApproveCustomerDto { UserId = doctor.UserId }, executive.UserId);

        // A 200.00 product at 10% off costs 180 per unit, so 3 units make an order of 540.
        var product = (await scope.Get<IProductService>().CreateProductAsync(new CreateProductDto { Name = "Stat", MOQ = 1, Price = 200m, DiscountPercentage = 10m })).Product!;
        await scope.Get<ICartService>().AddToCartAsync(doctor.UserId, new AddToCartDto { ProductId = product.ProductId, Quantity = 3 });
        // Cash on delivery leaves the whole 540 unpaid, which the statistics report as pending
        // payment.
        var order = await scope.Get<IOrderService>().PlaceOrderAsync(doctor.UserId, new PlaceOrderDto { ShippingAddressId = doctor.ShippingAddresses![0].AddressId!.Value, PaymentMethod = "CashOnDelivery" });
        Assert.True(order.Success, order.Message);

        // The approved doctor's row shows one order worth 540, all of it pending, and a checkout
        // URL ending in the payment-initiate path with his id.
        var row = Assert.Single((await customers.GetCustomerListWithStatsAsync()).Customers!, c => c.UserId == doctor.UserId);
        Assert.Equal((1, 540m, 540m), (row.TotalOrders, row.TotalOrderValue, row.PendingPayment));
        Assert.EndsWith($"/api/payment/initiate/{doctor.UserId}", row.CheckoutUrl);
        var byRole = (await customers.GetCustomerListByRoleWithStatsAsync("Doctor", executive.UserId)).Customers!;
        // The role list, filtered by executive, holds both of his doctors, compared in any order,
        // and the pending one gets no checkout URL.
        Assert.Equal(new[] { doctor.UserId, waiting.UserId }.Order(), byRole.Select(c => c.UserId).Order());
        Assert.Null(Assert.Single(byRole, c => c.UserId == waiting.UserId).CheckoutUrl);
        Assert.Contains((await customers.GetCustomerListByTypeWithStatsAsync("DoctorPharmacy")).Customers!, c => c.UserId == doctor.UserId);
        // The executive's pending approvals hold only the unapproved doctor.
        Assert.Equal(new[] { waiting.UserId }, (await customers.GetPendingApprovalsAsync(executive.UserId)).Customers!.Select(c => c.UserId));

        // Search ignores case and matches the company name. ApprovalStatus 1 keeps only approved
        // customers, whose status text is Approved.
        var page = (await customers.GetPaginatedCustomersAsync(new CustomerFilterDto { SearchTerm = $"CLINIC {tag}", ApprovalStatus = 1, PageSize = 5 })).Data!;
        Assert.Equal((1, doctor.UserId, "Approved"), (page.TotalCount, page.Items.Single().UserId, page.Items.Single().ApprovalStatusText));
        // Two customers under this executive at one per page give page 2 with a single item and
        // TotalPages 2.
        var second = (await customers.GetPaginatedCustomersAsync(new CustomerFilterDto { SalesExecutiveId = executive.UserId, PageNumber = 2, PageSize = 1 })).Data!;
        Assert.Equal((2, 1, 2), (second.TotalCount, second.Items.Count, second.TotalPages));
    }

    [Fact]
    public async Task Approval_activates_and_mails_the_customer_and_rejection_deactivates()
    {
        var tag = Tag();
        var executive = SeedExecutive(tag);
        using var scope = _db.NewScope();
        var customers = scope.Get<ICustomerService>();
        // The doctor's email is set to the executive's RM address, so approval mail has one
        // address that is both the recipient and a hierarchy contact.
        var doctor = await CreateAsync(customers, NewDoctor(tag, d => d.Email = executive.RmEmailId!), executive.UserId);
        var other = await CreateAsync(customers, NewDoctor(Tag()), executive.UserId);

        // An empty approver id is refused and leaves the customer pending, as the next approval
        // shows.
        Assert.Equal("Approver information is required", (await customers.ApproveCustomerAsync(new ApproveCustomerDto { UserId = doctor.UserId }, Guid.Empty)).Message);
        // Approval sets status 1, activates the customer and records the approver, so a second
        // approval finds nothing pending.
        Assert.True((await customers.ApproveCustomerAsync(new ApproveCustomerDto { UserId = doctor.UserId, Division = "CARDIO" }, executive.UserId)).Success);
        var approved = (await customers.GetCustomerByIdAsync(doctor.UserId)).Customer!;
        Assert.Equal((1, true, executive.UserId), (approved.ApprovalStatus, approved.IsActive, approved.ApprovalActionBy));
        Assert.Equal("Customer not found or already processed", (await customers.ApproveCustomerAsync(new ApproveCustomerDto { UserId = doctor.UserId }, executive.UserId)).Message);

        // The customer's address is also the executive's RM address: it is mailed once, in To.
        var mail = Assert.Single(ServerLogs.Mails("Account Approved"), m => m.Addresses("To").Contains(executive.RmEmailId));
        // Cc holds the orders mailbox and the executive's own, ZM and second marketing addresses.
        // Neither the RM address, already in To, nor the SCM address appears.
        Assert.Equal(
            new[] { "orders@obnevex.example", $"tm.{tag}@corp.example", $"zm.{tag}@corp.example", $"mkt.{tag}@corp.example" }.Order(),
            mail.Addresses("Cc").Order());

        // Rejection sets status 2, keeps the customer inactive and stores the remarks. An already
        // approved customer cannot be rejected.
        Assert.True((await customers.RejectCustomerAsync(new RejectCustomerDto { UserId = other.UserId, Remarks = "Licence unreadable" }, executive.UserId)).Success);
        var rejected = (await customers.GetCustomerByIdAsync(other.UserId)).Customer!;
        Assert.Equal((2, false, "Licence unreadable"), (rejected.ApprovalStatus, rejected.IsActive, rejected.ApprovalRemarks));
        Assert.False((await customers.RejectCustomerAsync(new RejectCustomerDto { UserId = doctor.UserId }, executive.UserId)).Success);
    }

    [Fact]
    public async Task Mobile_number_check_tells_used_from_free_and_refuses_an_empty_one()
    {
        using var scope = _db.NewScope();
        var customers = scope.Get<ICustomerService>();
        var customer = await CreateAsync(customers, NewDoctor(Tag()), null);

        // The is var pattern always matches; it only binds the response so that both fields fit in
        // one tuple. Spaces around the number are ignored, so the existing number is still found.
        Assert.Equal((true, true), ((await customers.CheckMobileNumberExistsAsync($" {customer.MobileNumber} ")) is var used ? (used.Success, used.Exists) : default));
        // A fresh random number is reported as free, with Success still true, while a blank number
        // is refused with its own message.
        Assert.Equal((true, false), ((await customers.CheckMobileNumberExistsAsync(Mobile())) is var free ? (free.Success, free.Exists) : default));
        Assert.Equal("Mobile number is required", (await customers.CheckMobileNumberExistsAsync(" ")).Message);
    }
}
