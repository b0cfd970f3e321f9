// A short tour of the library: the registration a host calls, the schema, a product made and listed.
using DorveLia_DataAccess.Data;
using DorveLia_Models.DTOs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ObneVex;
using ObneVex.Interfaces;

var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
    .Build();

// The provider and the scope are declared with using, so both are disposed when the program ends,
// along with the services they created.
using var provider = new ServiceCollection().AddObneVexServices(configuration).BuildServiceProvider();
using var scope = provider.CreateScope();
// EnsureCreated builds the schema from the context's model when the database does not exist yet,
// with no migrations; on an existing database it changes nothing.
scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();

var products = scope.ServiceProvider.GetRequiredService<IProductService>();
var created = await products.CreateProductAsync(new CreateProductDto
{
    Name = "Paracetamol 500", PackSize = "10 x 10", MOQ = 10, MaxOrderQty = 200, Price = 120m, DiscountPercentage = 12.5m, DivisionCode = "GEN"
});
// Product is read with ?. so a null Product prints empty values instead of throwing.
Console.WriteLine($"{created.Message}: {created.Product?.Name}, {created.Product?.Price} less {created.Product?.DiscountPercentage}% = {created.Product?.DiscountedPrice}");

var all = await products.GetAllProductsAsync();
Console.WriteLine(all.Message);
foreach (var product in all.Products!)
{
    Console.WriteLine($"  {product.Name,-20} MOQ {product.MOQ,4}  price {product.Price,8}  discounted {product.DiscountedPrice}");
}
