/*
 * Integration tests that take services from a fresh scope over the shared test database and check
 * the cart, the state list, system-user management and JWT handling through their returned
 * results. Each test makes its own users, products, emails and mobile numbers from random tags, so
 * they are unlikely to clash with rows that other tests in the collection leave behind. Where a
 * test compares an exact list, it narrows the query by those tags or by owner ids. Rows seeded
 * directly through _db.Seed are read back by services from a scope opened afterwards.
 */
using DorveLia_DataAccess.Data;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using ObneVex.Interfaces;
using ObneVex.Services;
using Xunit;

namespace ObneVex.Tests;

/// <summary>
/// Belonging to the xunit "database" collection gives each test the shared TestDatabase through the
/// constructor and keeps these tests from running in parallel with the other classes in that
/// collection.
/// </summary>
[Collection("database")]
public class AccountAndCartTests
{
    private readonly TestDatabase _db;

    public AccountAndCartTests(TestDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// Builds a ten-digit number that starts with 6 and has a random nine-digit tail, so mobile
    /// numbers rarely repeat; the uniqueness checks in the system-user tests would refuse a clash.
    /// </summary>
    private static string Mobile() => "6" + Random.Shared.Next(100000000, 999999999);
    /// <summary>
    /// Takes the first eight hex digits of a new GUID, giving emails and search terms that only
    /// this test's rows contain.
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Creates two products and returns their ids, assuming both creations succeed. One is priced
    /// at 100.00 with 10% off and an MOQ of 5, so its lines price at 90 each; the other costs 50.00
    /// with no discount. The cart tests derive all their expected totals from these numbers.
    /// </summary>
    private static async Task<(Guid Discounted, Guid Plain)> SeedProductsAsync(IProductService products)
    {
        var discounted = await products.CreateProductAsync(new CreateProductDto { Name = "Cefix", MOQ = 5, Price = 100m, DiscountPercentage = 10m });
        var plain = await products.CreateProductAsync(new CreateProductDto { Name = "Zinc", MOQ = 1, Price = 50m });
        return (discounted.Product!.ProductId, plain.Product!.ProductId);
    }

    [Fact]
    public async Task Cart_adds_lines_priced_from_the_product_and_totals_them()
    {
        using var scope = _db.NewScope();
        var cart = scope.Get<ICartService>();
        var (discounted, plain) = await SeedProductsAsync(scope.Get<IProductService>());
        var userId = Guid.NewGuid();

        var first = await cart.AddToCartAsync(userId, new AddToCartDto { ProductId = discounted, Quantity = 2 });
        // Adding the same product again for the same user is expected to merge into the existing
        // line, so both calls return one CartId and the quantity becomes 2 + 3 = 5.
        var again = await cart.AddToCartAsync(userId, new AddToCartDto { ProductId = discounted, Quantity = 3 });
        Assert.True(again.Success, again.Message);
        Assert.Equal(first.CartItem!.CartId, again.CartItem!.CartId);
        // Line pricing traced: a price of 100 less 10% gives a discounted price of 90, and 5 units
        // make 450. The name and MOQ are copied from the product.
        Assert.Equal((5, 100m, 10m, 90m, 450m, "Cefix", 5),
            (again.CartItem.Quantity, again.CartItem.Price, again.CartItem.DiscountPercentage, again.CartItem.DiscountedPrice, again.CartItem.TotalPrice, again.CartItem.ProductName, again.CartItem.MOQ));
        await cart.AddToCartAsync(userId, new AddToCartDto { ProductId = plain, Quantity = 1 });

        var details = (await cart.GetCartDetailsAsync(userId)).CartDetails!;
        // TotalItems counts lines, not units. SubTotal sums undiscounted prices (5 × 100 + 1 × 50
        // = 550), DiscountAmount is 5 × 10 = 50, and TotalAmount is 550 − 50 = 500, which matches
        // 450 + 50.
        Assert.Equal((2, 550m, 50m, 500m), (details.TotalItems, details.SubTotal, details.DiscountAmount, details.TotalAmount));
        // Lines come back in the order they were added.
        Assert.Equal(new[] { 450m, 50m }, details.Items.Select(i => i.TotalPrice));
        // The item count also counts lines: it is 2, though the cart holds 6 units.
        Assert.Equal(2, (await cart.GetCartItemCountAsync(userId)).Count);
    }

    [Fact]
    public async Task Cart_lines_are_updated_removed_and_cleared()
    {
        using var scope = _db.NewScope();
        var cart = scope.Get<ICartService>();
        var (discounted, plain) = await SeedProductsAsync(scope.Get<IProductService>());
        var userId = Guid.NewGuid();
        var line = (await cart.AddToCartAsync(userId, new AddToCartDto { ProductId = discounted, Quantity = 2 })).CartItem!;
        await cart.AddToCartAsync(userId, new AddToCartDto { ProductId = plain, Quantity = 1 });

        // Updating replaces the quantity rather than adding to it: 4 × 90 = 360.
        var updated = await cart.UpdateCartItemAsync(userId, new UpdateCartDto { CartId = line.CartId, Quantity = 4 });
        Assert.Equal((4, 360m), (updated.CartItem!.Quantity, updated.CartItem.TotalPrice));
        // A quantity of zero is refused instead of removing the line; removal has its own call.
        Assert.False((await cart.UpdateCartItemAsync(userId, new UpdateCartDto { CartId = line.CartId, Quantity = 0 })).Success);

        Assert.True((await cart.RemoveFromCartAsync(userId, line.CartId)).Success);
        // After the discounted line is removed, only the plain product's line remains.
        Assert.Equal(plain, Assert.Single((await cart.GetCartDetailsAsync(userId)).CartDetails!.Items).ProductId);

        Assert.True((await cart.ClearCartAsync(userId)).Success);
        Assert.Equal(0, (await cart.GetCartItemCountAsync(userId)).Count);
    }

    [Fact]
    public async Task Cart_refuses_unknown_products_and_other_users_lines()
    {
        using var scope = _db.NewScope();
        var cart = scope.Get<ICartService>();
        var products = scope.Get<IProductService>();
        var (discounted, plain) = await SeedProductsAsync(products);
        // A deleted product is expected to be treated like an unknown id when added to a cart,
        // giving the same message.
        await products.DeleteProductAsync(plain);
        var owner = Guid.NewGuid();
        var line = (await cart.AddToCartAsync(owner, new AddToCartDto { ProductId = discounted, Quantity = 2 })).CartItem!;

        Assert.Equal("Product not found", (await cart.AddToCartAsync(owner, new AddToCartDto { ProductId = Guid.NewGuid(), Quantity = 1 })).Message);
        Assert.Equal("Product not found", (await cart.AddToCartAsync(owner, new AddToCartDto { ProductId = plain, Quantity = 1 })).Message);

        // Lines belong to their owner: another user id can neither update nor remove them, and the
        // owner's quantity stays at 2.
        var stranger = Guid.NewGuid();
        Assert.False((await cart.UpdateCartItemAsync(stranger, new UpdateCartDto { CartId = line.CartId, Quantity = 9 })).Success);
        Assert.False((await cart.RemoveFromCartAsync(stranger, line.CartId)).Success);
        Assert.Equal(2, Assert.Single((await cart.GetCartDetailsAsync(owner)).CartDetails!.Items).Quantity);
    }

    [Fact]
    public async Task States_are_listed_by_name()
    {
        // The states are seeded out of alphabetical order, so the assertion shows that the service
        // sorts them by name. The exact-sequence check expects these three to be the only states
        // in the test database.
        _db.Seed(new State { StateName = "Maharashtra", StateCode = "27" }, new State { StateName = "Goa", StateCode = "30" }, new State { StateName = "Kerala", StateCode = "32" });

        using var scope = _db.NewScope();
        var result = await scope.Get<IStateService>().GetAllStatesAsync();
        Assert.True(result.Success, result.Message);
        Assert.Equal(new[] { ("Goa", "30"), ("Kerala", "32"), ("Maharashtra", "27") }, result.States!.Select(s => (s.StateName, s.StateCode!)));
    }

    [Fact]
    public async Task System_users_are_created_hashed_with_unique_contacts_and_no_customer_role()
    {
        // A customer-role user is seeded directly; the system-user checks must still see its email
        // and mobile as taken.
        var customer = new User { UserId = Guid.NewGuid(), UserRole = "Doctor", Email = $"dr{Tag()}@x.example", MobileNumber = Mobile(), CreatedAt = DateTime.UtcNow };
        _db.Seed(customer);
        using var scope = _db.NewScope();
        var users = scope.Get<ISystemUserService>();
        // Local factory for a valid system-user request; only email, mobile and role vary between
        // calls.
        CreateSystemUserDto Dto(string email, string mobile, string role = "Admin") =>
            new() { FullName = "Asha", Email = email, MobileNumber = mobile, UserRole = role, Password = "S3cret!" };

        var created = await users.CreateSystemUserAsync(Dto($"asha{Tag()}@x.example", Mobile()));
        Assert.True(created.Success, created.Message);
        // Reads the stored row through the scoped DbContext to check that the password was kept as
        // a BCrypt hash that verifies against the plain text.
        var hash = scope.Get<ApplicationDbContext>().Users.Single(u => u.UserId == created.User!.UserId).PasswordHash;
        Assert.True(BCrypt.Net.BCrypt.Verify("S3cret!", hash));

        // Uniqueness spans all users, customers included. The upper-cased email on the next call
        // shows that the email check ignores case.
        Assert.Equal("Mobile number already exists", (await users.CreateSystemUserAsync(Dto($"n{Tag()}@x.example", customer.MobileNumber))).Message);
        Assert.Equal("Email already exists", (await users.CreateSystemUserAsync(Dto(customer.Email.ToUpper(), Mobile()))).Message);
        // Customer roles such as Retailer are refused for system users.
        Assert.Equal("Invalid role for a system user", (await users.CreateSystemUserAsync(Dto($"n{Tag()}@x.example", Mobile(), "Retailer"))).Message);
    }

    [Fact]
    public async Task System_users_are_listed_newest_first_without_customers()
    {
        // The tag appears in the doctor's name and email and in both system users' emails, so
        // searching by it isolates this test's rows from the rest of the database.
        var tag = Tag();
        _db.Seed(new User { UserId = Guid.NewGuid(), UserRole = "Doctor", FullName = $"Dr {tag}", Email = $"d{tag}@x.example", MobileNumber = Mobile(), CreatedAt = DateTime.UtcNow });
        using var scope = _db.NewScope();
        var users = scope.Get<ISystemUserService>();
        var admin = (await users.CreateSystemUserAsync(new CreateSystemUserDto { FullName = $"Admin {tag}", Email = $"a{tag}@x.example", MobileNumber = Mobile(), UserRole = "Admin", Password = "p" })).User!;
        var sales = (await users.CreateSystemUserAsync(new CreateSystemUserDto { FullName = "Ravi", Email = $"s{tag}@x.example", MobileNumber = Mobile(), UserRole = "SalesExecutive", Password = "p" })).User!;
        // Toggling flips the newly created admin to inactive, which the IsActive filter below
        // relies on.
        await users.ToggleUserStatusAsync(admin.UserId);

        // The upper-cased search term still finds both system users, so search ignores case. The
        // seeded doctor shares the tag but is left out because it is a customer. Ravi's name lacks
        // the tag, so his match comes through his email.
        var page = (await users.GetPaginatedSystemUsersAsync(new SystemUserFilterDto { SearchTerm = tag.ToUpper() })).Data!;
        Assert.Equal(2, page.TotalCount);
        // Results are newest first: the sales executive was created after the admin.
        Assert.Equal(new[] { sales.UserId, admin.UserId }, page.Items.Select(u => u.UserId));
        Assert.Equal(admin.UserId, Assert.Single((await users.GetPaginatedSystemUsersAsync(new SystemUserFilterDto { SearchTerm = tag, IsActive = false })).Data!.Items).UserId);
        Assert.Equal(sales.UserId, Assert.Single((await users.GetPaginatedSystemUsersAsync(new SystemUserFilterDto { SearchTerm = tag, UserRole = "SalesExecutive", PageSize = 1 })).Data!.Items).UserId);
        // Two matches at one per page give TotalPages 2, and page 2 holds the older user, the
        // admin.
        var second = (await users.GetPaginatedSystemUsersAsync(new SystemUserFilterDto { SearchTerm = tag, PageNumber = 2, PageSize = 1 })).Data!;
        Assert.Equal((2, admin.UserId), (second.TotalPages, Assert.Single(second.Items).UserId));
    }

    [Fact]
    public async Task System_user_is_updated_toggled_checked_and_deleted()
    {
        var customer = new User { UserId = Guid.NewGuid(), UserRole = "Retailer", Email = $"r{Tag()}@x.example", MobileNumber = Mobile(), CreatedAt = DateTime.UtcNow };
        _db.Seed(customer);
        using var scope = _db.NewScope();
        var users = scope.Get<ISystemUserService>();
        var user = (await users.CreateSystemUserAsync(new CreateSystemUserDto { FullName = "Meera", Email = $"m{Tag()}@x.example", MobileNumber = Mobile(), UserRole = "Admin", Password = "p" })).User!;

        // Fields left out of the update keep their values, so email and role are unchanged while
        // name and EmpCode change. Passing the user's own mobile number does not count as a clash.
        var updated = await users.UpdateSystemUserAsync(new UpdateSystemUserDto { UserId = user.UserId, FullName = "Meera K", MobileNumber = user.MobileNumber, EmpCode = "E1" });
        Assert.True(updated.Success, updated.Message);
        Assert.Equal(("Meera K", user.Email, "Admin", "E1"), (updated.User!.FullName, updated.User.Email, updated.User.UserRole, updated.User.EmpCode));
        Assert.Equal("Email already exists", (await users.UpdateSystemUserAsync(new UpdateSystemUserDto { UserId = user.UserId, Email = customer.Email })).Message);
        Assert.Equal("Invalid role for a system user", (await users.UpdateSystemUserAsync(new UpdateSystemUserDto { UserId = user.UserId, UserRole = "Doctor" })).Message);

        // The optional second argument excludes that user from the check, so a user's own mobile
        // or email counts as free while a customer's email still counts as taken.
        Assert.True((await users.CheckMobileNumberExistsAsync(user.MobileNumber)).Exists);
        Assert.False((await users.CheckMobileNumberExistsAsync(user.MobileNumber, user.UserId)).Exists);
        Assert.True((await users.CheckEmailExistsAsync(customer.Email, user.UserId)).Exists);
        Assert.False((await users.CheckEmailExistsAsync(user.Email, user.UserId)).Exists);

        // The user starts active, so one toggle leaves IsActive false.
        Assert.True((await users.ToggleUserStatusAsync(user.UserId)).Success);
        Assert.False((await users.GetUserByIdAsync(user.UserId)).User!.IsActive);
        // Lookup by id covers only system users: the customer exists but is reported as not found.
        Assert.Equal("User not found", (await users.GetUserByIdAsync(customer.UserId)).Message);

        Assert.True((await users.DeleteSystemUserAsync(user.UserId)).Success);
        Assert.Equal("User not found", (await users.GetUserByIdAsync(user.UserId)).Message);
        // After deletion the user no longer appears, even in a search by its exact email.
        Assert.Empty((await users.GetPaginatedSystemUsersAsync(new SystemUserFilterDto { SearchTerm = user.Email })).Data!.Items);
    }

    [Fact]
    public void Jwt_carries_id_and_role_and_refuses_tampered_or_expired_tokens()
    {
        using var scope = _db.NewScope();
        var jwt = scope.Get<IJwtTokenService>();
        var user = new User { UserId = Guid.NewGuid(), UserRole = "SalesExecutive" };

        // The token carries the user id and role, which the service reads back from it.
        var token = jwt.GenerateToken(user);
        Assert.True(jwt.ValidateToken(token));
        Assert.Equal(user.UserId, jwt.GetUserIdFromToken(token));
        Assert.Equal("SalesExecutive", jwt.GetUserRoleFromToken(token));

        // Swaps the role inside the decoded payload and re-encodes it while keeping the original
        // header and signature, so the signature no longer matches the content.
        var parts = token.Split('.');
        var payload = Base64UrlEncoder.Decode(parts[1]).Replace("SalesExecutive", "Admin");
        var tampered = $"{parts[0]}.{Base64UrlEncoder.Encode(payload)}.{parts[2]}";
        Assert.False(jwt.ValidateToken(tampered));
        // Reading claims goes through validation, so a tampered token or a string that is not a
        // token yields null instead of a claim.
        Assert.Null(jwt.GetUserRoleFromToken(tampered));
        Assert.Null(jwt.GetUserIdFromToken("not a token"));

        // Layers a negative expiry over the test configuration and keeps every other setting, so
        // the new service issues a token that expired ten minutes before it was made.
        var expiredConfiguration = new ConfigurationBuilder()
            .AddConfiguration(_db.Configuration)
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Jwt:ExpiryMinutes"] = "-10" })
            .Build();
        var expired = new JwtTokenService(expiredConfiguration).GenerateToken(user);
        // The scoped service refuses the expired token, and reading its user id returns null.
        Assert.False(jwt.ValidateToken(expired));
        Assert.Null(jwt.GetUserIdFromToken(expired));
    }
}
