/*
 * Exercises the profile and sales-customer services on the shared database. Users are seeded
 * directly with a random email and mobile number, and each test reads back through the service it
 * writes with. The tests cover legacy shipping data, personal and company updates, shipping
 * address ownership and defaults, and quick sales customers.
 */
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using ObneVex.Interfaces;
using Xunit;

namespace ObneVex.Tests;

[Collection("database")]
public class ProfileTests
{
    private readonly TestDatabase _db;

    public ProfileTests(TestDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// shippingStreet fills the legacy shipping street on the user row. City, state, pincode and
    /// GST number are always set, and the first test shows the GST number carried onto the migrated
    /// address.
    /// </summary>
    private User SeedUser(string? shippingStreet = null)
    {
        var user = new User
        {
            UserId = Guid.NewGuid(), UserRole = "Doctor", FullName = "Dr Legacy", Email = $"{Guid.NewGuid():N}@mail.example",
            MobileNumber = Random.Shared.NextInt64(6000000000, 6999999999).ToString(), GstNumber = "27ABCDE1234F1Z5",
            ShippingStreet = shippingStreet, ShippingCity = "Pune", ShippingState = "Maharashtra", ShippingPincode = "411001",
            IsActive = true, ApprovalStatus = 1, CreatedAt = DateTime.UtcNow
        };
        _db.Seed(user);
        return user;
    }

    [Fact]
    public async Task Profile_turns_legacy_shipping_fields_into_the_first_address_once()
    {
        var user = SeedUser("1 Old Street");
        using var scope = _db.NewScope();
        var profiles = scope.Get<IProfileService>();

        // The first read turns the legacy fields into one stored default address.
        var first = await profiles.GetUserProfileAsync(user.UserId);
        Assert.True(first.Success, first.Message);
        var address = Assert.Single(first.Profile!.ShippingAddresses);
        Assert.Equal(("1 Old Street", "27ABCDE1234F1Z5", true), (address.Street, address.GstNumber, address.IsDefault));
        Assert.Equal("Dr Legacy", first.Profile.PersonalInfo.FullName);

        // A second read finds that address and adds no copy.
        var again = await profiles.GetUserProfileAsync(user.UserId);
        Assert.Single(again.Profile!.ShippingAddresses);
        Assert.Equal("User not found", (await profiles.GetUserProfileAsync(Guid.NewGuid())).Message);
    }

    [Fact]
    public async Task Personal_and_company_info_are_updated_and_a_used_email_refused()
    {
        var user = SeedUser();
        var other = SeedUser();
        using var scope = _db.NewScope();
        var profiles = scope.Get<IProfileService>();

        // The other user's email in upper case is still refused, so the in-use check ignores case.
        var taken = await profiles.UpdatePersonalInfoAsync(user.UserId, new UpdatePersonalInfoDto { FullName = "Dr New", Email = other.Email.ToUpperInvariant() });
        Assert.False(taken.Success);
        Assert.Equal("Email is already in use by another user", taken.Message);

        // Prefixing "new." gives an email no other user has.
        Assert.True((await profiles.UpdatePersonalInfoAsync(user.UserId, new UpdatePersonalInfoDto { FullName = "Dr New", Email = "new." + user.Email })).Success);
        Assert.True((await profiles.UpdateCompanyInfoAsync(user.UserId, new UpdateCompanyInfoDto { CompanyName = "New Clinic", BillingCity = "Nagpur" })).Success);
        Assert.False((await profiles.UpdateCompanyInfoAsync(Guid.NewGuid(), new UpdateCompanyInfoDto())).Success);

        var profile = (await profiles.GetUserProfileAsync(user.UserId)).Profile!;
        Assert.Equal(("Dr New", "new." + user.Email), (profile.PersonalInfo.FullName, profile.PersonalInfo.Email));
        Assert.Equal(("New Clinic", "Nagpur"), (profile.CompanyInfo.CompanyName, profile.CompanyInfo.BillingCity));
    }

    [Fact]
    public async Task Shipping_addresses_keep_one_default_and_belong_to_their_user()
    {
        var user = SeedUser();
        var stranger = SeedUser();
        using var scope = _db.NewScope();
        var profiles = scope.Get<IProfileService>();

        // The first address becomes the default even though IsDefault was not set.
        var home = (await profiles.AddShippingAddressAsync(user.UserId, new AddShippingAddressDto { Street = "Home", City = "Pune" })).Address!;
        Assert.True(home.IsDefault); // the first address is the default
        // Clinic, flagged default, takes the default from Home; Store, added unflagged, leaves it
        // with Clinic.
        var clinic = (await profiles.AddShippingAddressAsync(user.UserId, new AddShippingAddressDto { Street = "Clinic", City = "Pune", IsDefault = true })).Address!;
        var store = (await profiles.AddShippingAddressAsync(user.UserId, new AddShippingAddressDto { Street = "Store", City = "Pune" })).Address!;

        async Task<List<ShippingAddressDto>> List() => (await profiles.GetShippingAddressesAsync(user.UserId)).Addresses!;
        Assert.Equal(clinic.AddressId, Assert.Single(await List(), a => a.IsDefault).AddressId);

        // Moving the default to Store clears Clinic's flag, so exactly one default remains.
        Assert.True((await profiles.SetDefaultAddressAsync(user.UserId, store.AddressId!.Value)).Success);
        Assert.Equal(store.AddressId, Assert.Single(await List(), a => a.IsDefault).AddressId);

        Assert.True((await profiles.UpdateShippingAddressAsync(user.UserId, new UpdateShippingAddressDto { AddressId = home.AddressId!.Value, Street = "Home 2", City = "Pune" })).Success);
        Assert.Contains(await List(), a => a.Street == "Home 2");
        // Only the owner can update an address.
        Assert.False((await profiles.UpdateShippingAddressAsync(stranger.UserId, new UpdateShippingAddressDto { AddressId = home.AddressId.Value, Street = "Hijack" })).Success);

        // Deleting with a user id also checks that the user owns the address.
        Assert.False((await profiles.DeleteShippingAddressAsync(stranger.UserId, clinic.AddressId!.Value)).Success);
        Assert.True((await profiles.DeleteShippingAddressAsync(user.UserId, clinic.AddressId.Value)).Success);
        Assert.True((await profiles.DeleteShippingAddressAsync(home.AddressId.Value)).Success); // by an admin
        Assert.Equal(store.AddressId, Assert.Single(await List()).AddressId);
        // Deleting an address that is already gone fails.
        Assert.False((await profiles.DeleteShippingAddressAsync(home.AddressId.Value)).Success);
    }

    [Fact]
    public async Task Sales_customer_is_approved_at_once_and_a_used_mobile_refused()
    {
        using var scope = _db.NewScope();
        var sales = scope.Get<ISalesCustomerService>();
        // No email is given, and the created customer reads back an empty one.
        var dto = new CreateSalesCustomerDto { Role = "Doctor", FullName = "Dr Quick", MobileNumber = Random.Shared.NextInt64(6000000000, 6999999999).ToString(), BillingCity = "Thane" };

        var created = await sales.CreateSalesCustomerAsync(dto);
        Assert.True(created.Success, created.Message);
        // Approval status 1 reads as "Approved", and the customer is active at once.
        Assert.Equal((1, "Approved", true, ""), (created.Customer!.ApprovalStatus, created.Customer.ApprovalStatusText, created.Customer.IsActive, created.Customer.Email));

        var customer = await scope.Get<ICustomerService>().GetCustomerByIdAsync(created.Customer.UserId);
        Assert.Equal("Thane", customer.Customer!.BillingCity);

        // Sending the same DTO again is refused on its mobile number.
        var again = await sales.CreateSalesCustomerAsync(dto);
        Assert.False(again.Success);
        Assert.Equal("Mobile number already exists", again.Message);
    }
}
