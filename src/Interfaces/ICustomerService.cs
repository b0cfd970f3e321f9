using DorveLia_Models.DTOs;

namespace ObneVex.Interfaces;

public interface ICustomerService
{
    // Add Customer/Doctor
    Task<(bool Success, string Message, CustomerResponseDto? Customer)> CreateCustomerAsync(CreateCustomerDto dto, Guid? createdBySalesExecutiveId = null);

    // Update Customer/Doctor
    Task<(bool Success, string Message, CustomerResponseDto? Customer)> UpdateCustomerAsync(UpdateCustomerDto dto);
    
    // Update Customer/Doctor Documents
    Task<(bool Success, string Message, CustomerResponseDto? Customer)> UpdateCustomerDocumentsAsync(UpdateCustomerDocumentsDto dto);
    
    // Update Customer/Doctor Documents from Form (multipart)
    Task<(bool Success, string Message, CustomerResponseDto? Customer)> UpdateCustomerDocumentsFormAsync(UpdateCustomerDocumentsFormDto dto);

    // Delete Customer/Doctor
    Task<(bool Success, string Message)> DeleteCustomerAsync(Guid userId);

    // Get Customer/Doctor by ID
    Task<(bool Success, string Message, CustomerResponseDto? Customer)> GetCustomerByIdAsync(Guid userId);

    // Get All Customers
    Task<(bool Success, string Message, IEnumerable<CustomerResponseDto>? Customers)> GetAllCustomersAsync();

    // Get Active Customers
    Task<(bool Success, string Message, IEnumerable<CustomerResponseDto>? Customers)> GetActiveCustomersAsync();

    // Get Customers by Role
    Task<(bool Success, string Message, IEnumerable<CustomerResponseDto>? Customers)> GetCustomersByRoleAsync(string userRole);

    // Get Customers by Type (Doctor/Retailers)
    Task<(bool Success, string Message, IEnumerable<CustomerResponseDto>? Customers)> GetCustomersByTypeAsync(string customerType);

    // Get Customer List with Stats (for listing page)
    Task<(bool Success, string Message, IEnumerable<CustomerListDto>? Customers)> GetCustomerListWithStatsAsync();

    // Get Customer List by Role with Stats
    Task<(bool Success, string Message, IEnumerable<CustomerListDto>? Customers)> GetCustomerListByRoleWithStatsAsync(string userRole, Guid? salesExecutiveId = null);

    // Get Customer List by Type with Stats
    Task<(bool Success, string Message, IEnumerable<CustomerListDto>? Customers)> GetCustomerListByTypeWithStatsAsync(string customerType);

    // Get Pending Approvals
    Task<(bool Success, string Message, IEnumerable<CustomerListDto>? Customers)> GetPendingApprovalsAsync(Guid? salesExecutiveId = null);

    // Approve Customer
    Task<(bool Success, string Message)> ApproveCustomerAsync(ApproveCustomerDto dto, Guid actionBy);

    // Reject Customer
    Task<(bool Success, string Message)> RejectCustomerAsync(RejectCustomerDto dto, Guid actionBy);
    Task<(bool Success, string Message, bool Exists)> CheckMobileNumberExistsAsync(string mobileNumber);
    Task<(bool Success, string Message, IEnumerable<CustomerResponseDto>? Doctors)> GetDoctorsBySalesExecutiveAsync(Guid salesExecutiveId);

    // Get Paginated Customers
    Task<(bool Success, string Message, PaginatedResultDto<CustomerListDto>? Data)> GetPaginatedCustomersAsync(CustomerFilterDto filter);
}
