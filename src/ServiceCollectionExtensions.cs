/*
 * A single extension call wires the whole library into a host's dependency-injection container. It
 * registers configuration, logging, HTTP context access, the database context, the error logger,
 * the password hasher, the repositories and the services. Because the context is also scoped,
 * every repository and service resolved in one scope works on the same context. The method returns
 * the same collection for chaining, and it must run before the service provider is built.
 */
using DorveLia_DataAccess.Data;
using DorveLia_DataAccess.ErrorLogging;
using DorveLia_DataAccess.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ObneVex.Helpers;
using ObneVex.Interfaces;
using ObneVex.Services;

namespace ObneVex;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the database context on PostgreSQL (ConnectionStrings:DefaultConnection), the
    /// repositories and every service of the library, all scoped.
    /// </summary>
    public static IServiceCollection AddObneVexServices(this IServiceCollection services, IConfiguration configuration)
    {
        // TryAdd keeps any IConfiguration the host already registered and adds the passed instance
        // only when none exists.
        services.TryAddSingleton(configuration);
        // AddLogging and AddHttpContextAccessor register their services with TryAdd, so calling
        // them after the host already did adds no duplicates.
        services.AddLogging();
        services.AddHttpContextAccessor();
        // AddDbContext registers the context as scoped by default. All repositories in one scope
        // therefore share one context and its change tracking.
        services.AddDbContext<ApplicationDbContext>(options =>
            options.UseNpgsql(configuration.GetConnectionString("DefaultConnection")));

        services.AddScoped<IErrorLogger, ErrorLogger>();
        services.AddScoped<IPasswordHasher, PasswordHasher>();

        services.AddScoped<IProductRepository, ProductRepository>();
        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<INewsArticleRepository, NewsArticleRepository>();
        services.AddScoped<ICfaMasterRepository, CfaMasterRepository>();
        services.AddScoped<IDmlCmlUserRepository, DmlCmlUserRepository>();
        services.AddScoped<ICustomerRepository, CustomerRepository>();
        services.AddScoped<IProfileRepository, ProfileRepository>();
        services.AddScoped<IShippingAddressRepository, ShippingAddressRepository>();
        services.AddScoped<IOrderRepository, OrderRepository>();
        services.AddScoped<ITmInventoryRepository, TmInventoryRepository>();
        services.AddScoped<ICartRepository, CartRepository>();

        services.AddScoped<IEmailService, EmailService>();
        services.AddScoped<IFtpService, FtpService>();
        services.AddScoped<IFileService, FileService>();
        services.AddScoped<ISmsService, SmsService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<INewsArticleService, NewsArticleService>();
        services.AddScoped<ICfaMasterService, CfaMasterService>();
        services.AddScoped<IDmlCmlUserService, DmlCmlUserService>();
        services.AddScoped<IProfileService, ProfileService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<ISalesOrderService, SalesOrderService>();
        services.AddScoped<ISalesCustomerService, SalesCustomerService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<ICcAvenuePaymentService, CcAvenuePaymentService>();
        services.AddScoped<ICartService, CartService>();
        services.AddScoped<IStateService, StateService>();
        services.AddScoped<ISystemUserService, SystemUserService>();
        // AddScoped adds rather than replaces, so if the host registers one of these interfaces
        // again, the last registration is the one resolved as a single service.
        services.AddScoped<IJwtTokenService, JwtTokenService>();

        return services;
    }
}
