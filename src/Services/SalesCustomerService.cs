/*
 * Handles customer work for sales executives: creating a customer who is approved at once, and
 * passing dashboard and city queries through to an injected sales order service. Creation first
 * checks the customer repository for a user with the same mobile number, then adds the new user
 * and saves changes, in that order. Each method catches exceptions, logs them through the error
 * logger under the method's name, and returns a failed tuple with a fixed message instead of the
 * exception text.
 */
using DorveLia_DataAccess.Repositories;
using DorveLia_DataAccess.ErrorLogging;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using ObneVex.Interfaces;

namespace ObneVex.Services
{
    /// <summary>
    /// Service for handling sales executive specific customer operations
    /// </summary>
    public class SalesCustomerService : ISalesCustomerService
    {
        private readonly ICustomerRepository _customerRepository;
        private readonly IErrorLogger _errorLogger;
        private readonly IProfileRepository _profileRepository;
        private readonly ISalesOrderService _salesOrderService;

        public SalesCustomerService(
            ICustomerRepository customerRepository,
            IErrorLogger errorLogger,
            IProfileRepository profileRepository,
            ISalesOrderService salesOrderService)
        {
            _customerRepository = customerRepository;
            _errorLogger = errorLogger;
            _profileRepository = profileRepository;
            _salesOrderService = salesOrderService;
        }

        /// <summary>
        /// Creates a sales customer and auto-approves them without go-to-team request
        /// </summary>
        public async Task<(bool Success, string Message, CustomerResponseDto? Customer)> CreateSalesCustomerAsync(CreateSalesCustomerDto dto)
        {
            try
            {
                // Check if mobile number already exists
                var existingUser = await _customerRepository.GetByMobileNumberAsync(dto.MobileNumber);
                // Any user the repository returns for this mobile number blocks creation, and the
                // call returns before anything is written. Email is not checked for duplicates.
                if (existingUser != null)
                {
                    return (false, "Mobile number already exists", null);
                }

                // Create new user
                var user = new User
                {
                    UserId = Guid.NewGuid(),
                    UserRole = dto.Role,
                    FullName = dto.FullName,
                    // Ensure Email is never null for database operations
                    Email = dto.Email ?? string.Empty,
                    MobileNumber = dto.MobileNumber,
                    BillingStreet = dto.BillingStreet,
                    BillingCity = dto.BillingCity,
                    BillingState = dto.BillingState,
                    BillingPincode = dto.BillingPincode,
                    // Auto-approve sales customers
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow,
                    IsDeleted = false,
                    ApprovalStatus = (int)ApprovalStatusEnum.Approved,
                    // No go-to-team request for sales customers
                };

                // The user is added and then saved, and the response is built only after both
                // complete. If the save throws, the catch returns the failed tuple and no customer
                // is reported.
                await _customerRepository.AddAsync(user);
                await _customerRepository.SaveChangesAsync();

                // ApprovalStatusText is set to the literal "Approved" to match the status assigned
                // above. CustomerType and UpdatedAt are copied from the new user although this
                // method never sets them.
                var response = new CustomerResponseDto
                {
                    UserId = user.UserId,
                    UserRole = user.UserRole,
                    CustomerType = user.CustomerType,
                    FullName = user.FullName,
                    Email = user.Email,
                    MobileNumber = user.MobileNumber,
                    BillingStreet = user.BillingStreet,
                    BillingCity = user.BillingCity,
                    BillingState = user.BillingState,
                    BillingPincode = user.BillingPincode,
                    ApprovalStatus = user.ApprovalStatus,
                    ApprovalStatusText = "Approved",
                    IsActive = user.IsActive,
                    CreatedAt = user.CreatedAt,
                    UpdatedAt = user.UpdatedAt
                };

                return (true, "Sales customer created successfully", response);
            }
            catch (Exception ex)
            {
                // The full exception goes only to the error logger, while the caller gets a
                // generic message with no exception details.
                await _errorLogger.LogErrorAsync(ex, "CreateSalesCustomerAsync");
                return (false, "An error occurred while creating the sales customer", null);
            }
        }

        /// <summary>
        /// Delegates dashboard stats retrieval to SalesOrderService
        /// </summary>
        public async Task<(bool Success, string Message, SalesDashboardDto? Dashboard)> GetDashboardStatsAsync(Guid salesExecutiveId, OrderFilterDto? filter = null)
        {
            try
            {
                // The sales order service's own tuple is returned unchanged, including its
                // failures. This catch only handles exceptions that escape that call, and a null
                // filter is passed on as is.
                return await _salesOrderService.GetDashboardStatsAsync(salesExecutiveId, filter);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetDashboardStatsAsync");
                return (false, "An error occurred while retrieving dashboard statistics", null);
            }
        }

        /// <summary>
        /// Delegates cities retrieval to SalesOrderService
        /// </summary>
        public async Task<(bool Success, string Message, IEnumerable<string>? Cities)> GetCitiesByStateAsync(Guid salesExecutiveId, string state)
        {
            try
            {
                // The state string is forwarded without any check here, so empty or null values
                // are handled only by the sales order service.
                return await _salesOrderService.GetCitiesByStateAsync(salesExecutiveId, state);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetCitiesByStateAsync");
                return (false, "An error occurred while retrieving cities", null);
            }
        }
    }
}
