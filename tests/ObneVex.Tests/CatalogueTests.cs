/*
 * Integration tests for the product catalogue, news articles, CFA masters and the DML/CML doctor
 * lookup, each run against services from a fresh scope over the shared test database. Products get
 * random codes, so inventory rows and lookups match only what the test seeded. The product tests
 * follow one product through creation, partial update, listing and deletion, and they check
 * discount rounding and the rule that a maximum order quantity may not fall below the MOQ. The
 * inventory test builds a small reporting hierarchy to see whose stock batches are attached to a
 * product.
 */
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using ObneVex.Interfaces;
using Xunit;

namespace ObneVex.Tests;

[Collection("database")]
public class CatalogueTests
{
    private readonly TestDatabase _db;

    public CatalogueTests(TestDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// A product code made of P plus eight hex digits from a new GUID, so inventory rows seeded
    /// under it meet only this test's product.
    /// </summary>
    private static string Code() => "P" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task Product_is_created_updated_listed_and_deleted()
    {
        using var scope = _db.NewScope();
        var products = scope.Get<IProductService>();

        var created = await products.CreateProductAsync(new CreateProductDto
        {
            Name = "Cefix 200", Description = "Tablets", MOQ = 10, MaxOrderQty = 100, Price = 99m, DiscountPercentage = 15m, ProductCode = Code()
        });
        Assert.True(created.Success, created.Message);
        Assert.Equal(84m, created.Product!.DiscountedPrice); // 99 - 14.85 = 84.15, rounded

        // Partial update: only name, price and maximum are sent. Description, MOQ and the 15%
        // discount are expected to stay as stored, and the discounted price is recomputed from the
        // new price.
        var updated = await products.UpdateProductAsync(new UpdateProductDto
        {
            ProductId = created.Product.ProductId, Name = "Cefix 400", Price = 150m, MaxOrderQty = 50
        });
        Assert.True(updated.Success, updated.Message);
        Assert.Equal("Cefix 400", updated.Product!.Name);
        Assert.Equal("Tablets", updated.Product.Description);
        Assert.Equal(10, updated.Product.MOQ);
        Assert.Equal(128m, updated.Product.DiscountedPrice); // 150 - 22.5 = 127.5, away from zero
        var repriced = await products.UpdateProductAsync(new UpdateProductDto { ProductId = created.Product.ProductId, Price = 160m });
        Assert.Equal((160m, 50), (repriced.Product!.Price, repriced.Product.MaxOrderQty)); // what is left out is kept

        var all = await products.GetAllProductsAsync();
        Assert.Contains(all.Products!, p => p.ProductId == created.Product.ProductId && p.Name == "Cefix 400");

        // After deletion the product is gone from both the single lookup and the full list.
        Assert.True((await products.DeleteProductAsync(created.Product.ProductId)).Success);
        var gone = await products.GetProductByIdAsync(created.Product.ProductId);
        Assert.False(gone.Success);
        Assert.Equal("Product not found", gone.Message);
        Assert.DoesNotContain((await products.GetAllProductsAsync()).Products!, p => p.ProductId == created.Product.ProductId);
    }

    [Fact]
    public async Task Product_rules_refuse_a_maximum_under_the_moq()
    {
        using var scope = _db.NewScope();
        var products = scope.Get<IProductService>();

        // A maximum of 5 under an MOQ of 10 is refused at creation.
        var refused = await products.CreateProductAsync(new CreateProductDto { Name = "X", MOQ = 10, MaxOrderQty = 5, Price = 1m });
        Assert.False(refused.Success);

        var created = await products.CreateProductAsync(new CreateProductDto { Name = "Y", MOQ = 10, MaxOrderQty = 20, Price = 1m });
        // The request sends no MOQ, so the new maximum of 5 is checked against the stored MOQ of
        // 10 and refused.
        var lowered = await products.UpdateProductAsync(new UpdateProductDto { ProductId = created.Product!.ProductId, MaxOrderQty = 5 });
        Assert.False(lowered.Success);
        Assert.Equal("Max Order Quantity must be greater than or equal to MOQ", lowered.Message);

        // For an unknown id, both an update carrying only that id and a delete report the product
        // as missing.
        Assert.Equal("Product not found", (await products.UpdateProductAsync(new UpdateProductDto { ProductId = Guid.NewGuid() })).Message);
        Assert.Equal("Product not found", (await products.DeleteProductAsync(Guid.NewGuid())).Message);
    }

    [Fact]
    public async Task Products_with_inventory_carry_the_batches_of_the_executive_and_his_reports()
    {
        var code = Code();
        // The executive's mobile number is random and his report's is fixed. The report's
        // ReportingTo holds the executive's mobile number, not his user id, and that link is what
        // brings the report's batch into the result.
        var executive = new User { UserId = Guid.NewGuid(), UserRole = "SalesExecutive", MobileNumber = "9" + Random.Shared.Next(100000000, 999999999), EmpCode = "E" + code, CreatedAt = DateTime.UtcNow };
        var report = new User { UserId = Guid.NewGuid(), UserRole = "SalesExecutive", MobileNumber = "8000000001", EmpCode = "R" + code, ReportingTo = executive.MobileNumber, CreatedAt = DateTime.UtcNow };
        // An EmpCode that belongs to no seeded user, so batch B3 must not be attached.
        var stranger = "S" + code;
        // Inventory rows are tied to a product by ProductCode and to a person by EmpCode; the
        // product itself is created afterwards through the service with the same code.
        _db.Seed(executive, report,
            new TmInventory { EmpCode = executive.EmpCode, ProductCode = code, BatchNo = "B1", Qty = 5 },
            new TmInventory { EmpCode = report.EmpCode, ProductCode = code, BatchNo = "B2", Qty = 7 },
            new TmInventory { EmpCode = stranger, ProductCode = code, BatchNo = "B3", Qty = 9 });

        using var scope = _db.NewScope();
        var products = scope.Get<IProductService>();
        await products.CreateProductAsync(new CreateProductDto { Name = "Stocked", MOQ = 1, Price = 10m, ProductCode = code });

        var result = await products.GetAllProductsWithInventoryAsync(executive.UserId);
        Assert.True(result.Success, result.Message);
        var stocked = Assert.Single(result.Products!, p => p.ProductCode == code);
        // The expected batches are the executive's own and his report's, in that order; the
        // stranger's 9 units are left out.
        Assert.Equal(new[] { ("B1", 5), ("B2", 7) }, stocked.Inventory!.Select(b => (b.BatchNo, b.Qty)));

        // A user with no EmpCode and no one reporting to him, seeded while the scope is already
        // open.
        var lonely = new User { UserId = Guid.NewGuid(), UserRole = "SalesExecutive", MobileNumber = "7000000001", CreatedAt = DateTime.UtcNow };
        _db.Seed(lonely);
        // With no employee codes the call still succeeds, with its own message, and returns
        // products whose Inventory is null rather than an empty list.
        var fallback = await products.GetAllProductsWithInventoryAsync(lonely.UserId);
        Assert.Equal("Products retrieved successfully (no employee codes found)", fallback.Message);
        Assert.Contains(fallback.Products!, p => p.ProductCode == code && p.Inventory == null);

        // An unknown user id yields the not-found message.
        Assert.Equal("User not found", (await products.GetAllProductsWithInventoryAsync(Guid.NewGuid())).Message);
    }

    [Fact]
    public async Task News_articles_are_published_edited_and_deleted()
    {
        using var scope = _db.NewScope();
        var news = scope.Get<INewsArticleService>();

        // Publishing at creation stamps PublishedAt. A draft keeps it null and stays out of the
        // published list.
        var live = await news.CreateArticleAsync(new CreateNewsArticleDto { Title = "Launch", Content = "New product", IsPublished = true });
        Assert.NotNull(live.Article!.PublishedAt);
        // The draft carries an image so that the later edit can show that leaving the image out
        // keeps it.
        var draft = await news.CreateArticleAsync(new CreateNewsArticleDto { Title = "Draft", Content = "Soon", ImageData = "aGk=", ImageContentType = "image/png" });
        Assert.Null(draft.Article!.PublishedAt);

        var published = (await news.GetPublishedArticlesAsync()).Articles!.Select(a => a.ArticleId).ToList();
        Assert.Contains(live.Article.ArticleId, published);
        Assert.DoesNotContain(draft.Article.ArticleId, published);

        // Publishing the draft through an update also stamps PublishedAt, and the omitted
        // ImageData is kept.
        var edited = await news.UpdateArticleAsync(new UpdateNewsArticleDto { ArticleId = draft.Article.ArticleId, Title = "Out now", Content = "Here", IsPublished = true });
        Assert.True(edited.Success, edited.Message);
        Assert.NotNull(edited.Article!.PublishedAt);
        Assert.Equal("aGk=", edited.Article.ImageData);
        Assert.Equal("Out now", (await news.GetArticleByIdAsync(draft.Article.ArticleId)).Article!.Title);

        // Deleting removes the article from the single lookup and from both lists, while the
        // edited draft now appears among the published ones.
        Assert.True((await news.DeleteArticleAsync(live.Article.ArticleId)).Success);
        Assert.Equal("Article not found", (await news.GetArticleByIdAsync(live.Article.ArticleId)).Message);
        Assert.DoesNotContain((await news.GetAllArticlesAsync()).Articles!, a => a.ArticleId == live.Article.ArticleId);
        Assert.DoesNotContain((await news.GetPublishedArticlesAsync()).Articles!, a => a.ArticleId == live.Article.ArticleId);
        Assert.Contains((await news.GetPublishedArticlesAsync()).Articles!, a => a.ArticleId == draft.Article.ArticleId);
    }

    [Fact]
    public async Task Cfa_masters_are_listed()
    {
        // Seeded directly. The check uses Contains because other CFA rows may already exist.
        _db.Seed(new CfaMaster { CfaCode = "CFA-MUM", CfaName = "Mumbai CFA", CfaEmailId = "cfa@mum.example", CreatedAt = DateTime.UtcNow });

        using var scope = _db.NewScope();
        var result = await scope.Get<ICfaMasterService>().GetAllCfaMastersAsync();
        Assert.True(result.Success);
        Assert.Contains(result.CfaMasters!, c => c.CfaCode == "CFA-MUM" && c.CfaEmailId == "cfa@mum.example");
    }

    [Fact]
    public async Task Dml_cml_users_are_found_by_type_and_city()
    {
        // Three rows: a DML doctor in Pune with a padded first address line, a DML doctor in
        // another city and a CML doctor in Pune. Only the first should match the query below.
        _db.Seed(
            new DmlCmlUser { CustomerType = "DML", DoctorName = "Dr Rao", AddressLine1 = " 12 MG Road ", AddressLine2 = "Near Park", City = "Pune", State = "MH" },
            new DmlCmlUser { CustomerType = "DML", DoctorName = "Dr Iyer", AddressLine1 = "5 Hill St", City = "Nashik" },
            new DmlCmlUser { CustomerType = "CML", DoctorName = "Dr Sen", City = "Pune" });

        using var scope = _db.NewScope();
        var users = scope.Get<IDmlCmlUserService>();

        // The padded customer type still matches, so the type is trimmed before comparing. The
        // address is built from the trimmed first line, a comma and the second line.
        var found = await users.GetByCustomerTypeAndCityAsync(" DML ", "Pune");
        Assert.True(found.Success);
        var rao = Assert.Single(found.Data!);
        Assert.Equal("Dr Rao", rao.DrName);
        Assert.Equal("12 MG Road, Near Park", rao.DrAddress);

        // A blank customer type and an empty city are each refused with their own message.
        Assert.Equal("Customer type is required", (await users.GetByCustomerTypeAndCityAsync(" ", "Pune")).Message);
        Assert.Equal("City is required", (await users.GetByCustomerTypeAndCityAsync("DML", "")).Message);

        // The city list holds each city once and includes a city that appears only on a DML row.
        var cities = (await users.GetCitiesAsync()).Cities!;
        Assert.Equal(cities.Distinct().Count(), cities.Count);
        Assert.Contains("Nashik", cities);
    }
}
