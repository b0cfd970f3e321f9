/*
 * Supports a sales executive's order work for doctor customers. It lists approved doctors with
 * document, licence and payment flags, issues and checks a six-digit order OTP, and places orders
 * on a customer's behalf with an optional proof file. It also reads dashboard figures, cities and
 * single orders. Every public method catches exceptions and returns a (Success, Message, payload)
 * tuple instead of throwing. Order lines are stored as JSON in CartDetails, which
 * MapToOrderResponseDto reads back when an order is shown. OTP data is written through the
 * customer repository, and tokens from successful checks also go into a static in-memory map
 * shared by all instances.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using DorveLia_DataAccess.ErrorLogging;
using DorveLia_DataAccess.Repositories;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using ObneVex.Interfaces;

namespace ObneVex.Services
{
    /// <summary>
    /// All collaborators arrive through the constructor, and the only state of its own is
    /// configuration read at construction and the static token map.
    /// </summary>
    public class SalesOrderService : ISalesOrderService
    {
        private readonly ICustomerRepository _customerRepository;
        private readonly IOrderRepository _orderRepository;
        private readonly IProductRepository _productRepository;
        private readonly IShippingAddressRepository _shippingAddressRepository;
        private readonly IProductService _productService;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// This is the folder on disk where proof files are written; a relative value resolves
        /// against the process's current directory.
        /// </summary>
        private readonly string _uploadPath;
        /// <summary>
        /// This URL prefix is joined with the saved file name to form the value stored on the
        /// order. It is kept separate from the disk folder, so the stored path never exposes the
        /// disk location.
        /// </summary>
        private readonly string _baseUrl;
        private readonly IEmailService _emailService;
        private readonly ITmInventoryRepository _tmInventoryRepository;
        private readonly IUserRepository _userRepository;
        private readonly IErrorLogger _errorLogger;
        /// <summary>
        /// This one value sets both the stored expiry time and the ExpirySeconds sent back, so 5
        /// minutes gives 300 seconds.
        /// </summary>
        private const int OTP_EXPIRY_MINUTES = 5;

        public SalesOrderService(
            ICustomerRepository customerRepository,
            IOrderRepository orderRepository,
            IProductRepository productRepository,
            IShippingAddressRepository shippingAddressRepository,
            IProductService productService,
            IConfiguration configuration,
            IEmailService emailService,
            ITmInventoryRepository tmInventoryRepository,
            IUserRepository userRepository,
            IErrorLogger errorLogger)
        {
            _customerRepository = customerRepository;
            _orderRepository = orderRepository;
            _productRepository = productRepository;
            _shippingAddressRepository = shippingAddressRepository;
            _productService = productService;
            _configuration = configuration;
            _emailService = emailService;
            _tmInventoryRepository = tmInventoryRepository;
            _userRepository = userRepository;
            _errorLogger = errorLogger;
            // Both settings fall back to defaults when the keys are absent, so the service works
            // without any FileUpload section.
            _uploadPath = configuration["FileUpload:Path"] ?? "wwwroot/uploads/proofs";
            _baseUrl = configuration["FileUpload:BaseUrl"] ?? "/uploads/proofs";

            // Ensure upload directory exists
            if (!Directory.Exists(_uploadPath))
            {
                // The folder is created once at construction, so UploadProofFileAsync can open
                // files in it without checking each time. CreateDirectory also builds any missing
                // parent folders.
                Directory.CreateDirectory(_uploadPath);
            }
        }

        /// <summary>
        /// Gets all approved doctor customers for a sales executive with doctor first-order indicator
        /// </summary>
        public async Task<(bool Success, string Message, List<ApprovedDoctorDto>? Doctors)> GetApprovedDoctorsAsync(Guid salesExecutiveId)
        {
            try
            {
                var doctors = await _customerRepository.GetDoctorsBySalesExecutiveAsync(salesExecutiveId);
                var doctorList = doctors.ToList();

                if (!doctorList.Any())
                {
                    // An empty list still counts as success, and returning early skips the two
                    // batch queries, which would otherwise run with no ids.
                    return (true, "Approved doctors retrieved successfully", new List<ApprovedDoctorDto>());
                }

                // Pre-fetch all first-order statuses and outstanding payments in one batch (avoids N+1).
                var doctorIds = doctorList.Select(d => d.UserId).ToList();
                // Both maps are keyed by doctor UserId, so the loop below reads them in memory
                // instead of querying once per doctor.
                var orderStatuses = await _orderRepository.GetDoctorsFirstOrderStatusesAsync(doctorIds);
                var outstandingPayments = await _orderRepository.GetDoctorsOutstandingPaymentsAsync(doctorIds);

                var result = new List<ApprovedDoctorDto>(doctorList.Count);
                foreach (var doctor in doctorList)
                {
                    // A doctor missing from the status map counts as having no orders, which makes
                    // IsDoctorsFirstOrder true.
                    var hasOrders = orderStatuses.GetValueOrDefault(doctor.UserId, false);

                    // Check if all required documents are uploaded
                    bool allDocumentsAreUploadedOrNot = false;
                    // Types are trimmed and lowercased before comparing, so " DoctorPharmacy "
                    // matches. Doctor-pharmacy and hospital customers need both the drug licence
                    // and the signed agreement. Every other type, including a null type, needs
                    // only the agreement.
                    if (doctor.CustomerType?.Trim().ToLower() == "doctorpharmacy")
                    {
                        allDocumentsAreUploadedOrNot =
                            !string.IsNullOrWhiteSpace(doctor.DrugLicenseFilePath) &&
                            !string.IsNullOrWhiteSpace(doctor.SignedAgreementFilePath);
                    }
                    else if (doctor.CustomerType?.Trim().ToLower() == "hospital")
                    {
                        allDocumentsAreUploadedOrNot =
                            !string.IsNullOrWhiteSpace(doctor.DrugLicenseFilePath) &&
                            !string.IsNullOrWhiteSpace(doctor.SignedAgreementFilePath);
                    }
                    else
                    {
                        allDocumentsAreUploadedOrNot = !string.IsNullOrWhiteSpace(doctor.SignedAgreementFilePath);
                    }

                    // This takes the first address that is both default and active. A null address
                    // collection or no match leaves DefaultShippingAddress null.
                    var defaultAddress = doctor.ShippingAddresses?.FirstOrDefault(a => a.IsDefault && a.IsActive);

                    // Outstanding payment is 0 when the batch returned no entry for the doctor.
                    // The licence-expiry flag uses an exact, case-sensitive "Doctor" check: that
                    // type is never flagged. Other types are flagged only when a licence date
                    // exists and is earlier than the current UTC time.
                    result.Add(new ApprovedDoctorDto
                    {
                        UserId = doctor.UserId,
                        Name = doctor.FullName ?? string.Empty,
                        MobileNumber = doctor.MobileNumber ?? string.Empty,
                        Email = doctor.Email,
                        CompanyName = doctor.CompanyName,
                        CINNumber = doctor.CinNumber,
                        Division = doctor.Division,
                        ApprovalActionDate = doctor.ApprovalActionDate,
                        IsDoctorsFirstOrder = !hasOrders,
                        OutstandingPayment = outstandingPayments.TryGetValue(doctor.UserId, out var amount) ? amount : 0m,
                        AllDocumentsAreUploadedOrNot = allDocumentsAreUploadedOrNot,
                        CustomerCode = doctor.CustomerCode,
                        IsDrugLicenceExpire = (doctor.CustomerType == "Doctor" ? false : doctor.LicenseValidDate != null && doctor.LicenseValidDate < DateTime.UtcNow),
                        DefaultShippingAddress = defaultAddress == null ? null : new ShippingAddressDto
                        {
                            AddressId = defaultAddress.AddressId,
                            Street = defaultAddress.Street,
                            City = defaultAddress.City,
                            State = defaultAddress.State,
                            StateCode = defaultAddress.StateCode,
                            Pincode = defaultAddress.Pincode,
                            GstNumber = defaultAddress.GstNumber,
                            IsDefault = defaultAddress.IsDefault
                        }
                    });
                }

                return (true, "Approved doctors retrieved successfully", result);
            }
            catch (Exception ex)
            {
                // Failures are reported through the tuple with the exception text rather than
                // rethrown, so callers must check Success.
                return (false, $"Error retrieving approved doctors: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Sends OTP to doctor's mobile number and email for order verification
        /// </summary>
        public async Task<(bool Success, string Message, SendOrderOtpResponseDto? Response)> SendOrderOtpAsync(Guid customerId)
        {
            try
            {
                // Get customer
                var customer = await _customerRepository.GetUserByIdAsync(customerId);
                
                // Checks run in order: existence, then an exact "Doctor" role, then approval. The
                // first failure decides the message, and no OTP is written for a rejected
                // customer.
                if (customer == null)
                {
                    return (false, "Customer not found", new SendOrderOtpResponseDto
                    {
                        Success = false,
                        Message = "Customer not found"
                    });
                }

                if (customer.UserRole != "Doctor")
                {
                    return (false, "Customer must be a Doctor", new SendOrderOtpResponseDto
                    {
                        Success = false,
                        Message = "Customer must be a Doctor"
                    });
                }

                if (customer.ApprovalStatus != (int)ApprovalStatusEnum.Approved)
                {
                    return (false, "Customer is not approved", new SendOrderOtpResponseDto
                    {
                        Success = false,
                        Message = "Customer is not approved"
                    });
                }

                // Generate verification token
                var verificationToken = Guid.NewGuid();

                // Generate 6-digit OTP
                string otpCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
                // GetInt32 excludes its upper bound, so codes run from 100000 to 999999 and always
                // have six digits with no leading zero. The expiry is set OTP_EXPIRY_MINUTES ahead
                // in UTC, and the same instant is returned to the caller.
                DateTime expiresAt = DateTime.UtcNow.AddMinutes(OTP_EXPIRY_MINUTES);

                // Update user with OTP
                var otpUpdated = await _customerRepository.UpdateOtpForOrderAsync(
                    customerId, 
                    otpCode, 
                    expiresAt,
                    verificationToken
                );

                // A false result from the repository ends the call before SaveChangesAsync runs.
                // The token created above is passed along with the code but is not returned to the
                // caller here.
                if (!otpUpdated)
                {
                    return (false, "Failed to generate OTP", new SendOrderOtpResponseDto
                    {
                        Success = false,
                        Message = "Failed to generate OTP. Please try again."
                    });
                }

                // Save changes
                await _customerRepository.SaveChangesAsync();

                // Send OTP via Email
                if (!string.IsNullOrEmpty(customer.Email))
                {
                    // Changes are saved before sending, so the emailed code is already stored when
                    // it arrives. A customer without an email address still gets a success
                    // response but no email from this method. If the email service throws, the
                    // catch below reports failure even though the OTP is already saved.
                    await _emailService.SendOtpEmailAsync(customer, otpCode);
                }

                // Mask mobile number for security (show only last 4 digits)
                string maskedMobile = "******" + customer.MobileNumber.Substring(Math.Max(0, customer.MobileNumber.Length - 4));

                // The mask keeps the last four characters, so "9876543210" becomes "******3210". A
                // number of four characters or fewer is kept whole after the six asterisks.
                return (true, "OTP sent successfully", new SendOrderOtpResponseDto
                {
                    Success = true,
                    Message = $"OTP sent successfully to {maskedMobile}",
                    MaskedMobileNumber = maskedMobile,
                    ExpirySeconds = OTP_EXPIRY_MINUTES * 60,
                    ExpiresAt = expiresAt
                });
            }
            catch (Exception ex)
            {
                return (false, $"Error sending OTP: {ex.Message}", new SendOrderOtpResponseDto
                {
                    Success = false,
                    Message = $"An error occurred: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Verifies OTP entered by doctor for order placement
        /// </summary>
        public async Task<(bool Success, string Message, VerifyOrderOtpResponseDto? Response)> VerifyOrderOtpAsync(VerifyOrderOtpDto dto)
        {
            try
            {
                // Generate verification token
                var verificationToken = Guid.NewGuid();

                // Verify OTP and mark as verified in single operation (atomic update)
                var (verified, customer) = await _customerRepository.VerifyOtpForOrderAsync(
                    dto.CustomerId, 
                    dto.OtpCode,
                    verificationToken
                );

                // The repository receives a fresh token along with the code and reports whether
                // verification succeeded. A false flag and a null customer are both reported as an
                // invalid or expired OTP, so the caller cannot tell them apart.
                if (!verified || customer == null)
                {
                    return (false, "Invalid or expired OTP", new VerifyOrderOtpResponseDto
                    {
                        Success = false,
                        Message = "Invalid or expired OTP. Please request a new OTP."
                    });
                }

                // Save changes
                await _customerRepository.SaveChangesAsync();

                // Store verification token in memory
                _verificationTokens[dto.CustomerId] = verificationToken;

                // The token enters the in-memory map only after SaveChangesAsync succeeds. It is
                // keyed by customer id, so a later verification for the same customer replaces the
                // earlier token. The caller receives the same token value.
                return (true, "OTP verified successfully", new VerifyOrderOtpResponseDto
                {
                    Success = true,
                    Message = "OTP verified successfully. You can now place the order.",
                    VerificationToken = verificationToken
                });
            }
            catch (Exception ex)
            {
                return (false, $"Error verifying OTP: {ex.Message}", new VerifyOrderOtpResponseDto
                {
                    Success = false,
                    Message = $"An error occurred: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Places order on behalf of customer by sales executive with file upload
        /// </summary>
        public async Task<(bool Success, string Message, OrderResponseDto? Order)> PlaceOrderOnBehalfAsync(
            Guid salesExecutiveId,
            PlaceOrderOnBehalfDto dto,
            Stream? proofFileStream,
            string? proofFileName,
            long proofFileSize)
        {
            try
            {
                // This stays null when no proof file is supplied, and the order is then saved with
                // no proof path.
                string? proofFilePath = null;

                // Step 1: Load customer
                var customer = await _customerRepository.GetUserByIdAsync(dto.CustomerId);

                if (customer == null)
                {
                    return (false, "Customer not found", null);
                }

                // Step 2: Validate shipping address
                ShippingAddress? shippingAddress = null;
                if (dto.ShippingAddressId.HasValue)
                {
                    shippingAddress = await _shippingAddressRepository.GetByIdAsync(dto.ShippingAddressId.Value);

                    // Addresses belonging to another customer are rejected as well as missing
                    // ones. When no id is given, the order is placed without an address and
                    // ShippingAddress in the response is null.
                    if (shippingAddress == null || shippingAddress.UserId != dto.CustomerId)
                    {
                        return (false, "Invalid shipping address", null);
                    }
                }

                // Step 3: Calculate order totals from items
                decimal totalAmount = 0;
                decimal discountAmount = 0;
                var orderItemDetails = new List<OrderItemDto>();
                // The first item in request order decides the division used for the order number.
                // With no items, this stays null and both totals stay zero.
                string? firstProductDivisionCode = null; // Track first product's division

                // Each detail row takes the product name, batch number and self-fulfilment flag
                // from the request. The product code comes from the catalogue, falling back to the
                // request's code and then to the product id as text.
                foreach (var item in dto.OrderItems)
                {
                    // Each item costs one product lookup. An unknown product aborts the whole
                    // order before any file or order is written.
                    var product = await _productRepository.GetByIdAsync(item.ProductId);
                    if (product == null)
                    {
                        return (false, $"Product not found: {item.ProductId}", null);
                    }

                    // Track first product's division for order number generation
                    if (firstProductDivisionCode == null)
                    {
                        firstProductDivisionCode = product.DivisionCode;
                    }

                    // Prices come from the catalogue, as in the cart, not from the request
                    item.Price = product.Price;
                    item.DiscountPercentage = product.DiscountPercentage;
                    item.DiscountedPrice = product.DiscountedPrice;
                    // TotalPrice uses the discounted price when present. For example, price 200,
                    // discounted price 180 and quantity 3 give 540, or 600 when there is no
                    // discounted price. These values are written back onto the request's item
                    // objects.
                    item.TotalPrice = (product.DiscountedPrice ?? product.Price) * item.Quantity;

                    // Add to total
                    totalAmount += item.TotalPrice;
                    if (item.DiscountPercentage.HasValue)
                    {
                        // A discount is counted only when the percentage is positive, and it
                        // equals list value minus charged value. In the example above, 3 × 200 −
                        // 540 = 60 is added to discountAmount.
                        if (item.DiscountPercentage.Value > 0)
                        {
                            decimal discount = (item.Price * item.Quantity) - item.TotalPrice;
                            discountAmount += discount;
                        }
                    }


                    // Create item detail
                    orderItemDetails.Add(new OrderItemDto
                    {
                        ProductId = item.ProductId,
                        ProductName = item.ProductName,
                        ProductCode = string.IsNullOrEmpty(product.ProductCode) ? (item.ProductCode ?? item.ProductId.ToString()) : product.ProductCode,
                        Quantity = item.Quantity,
                        Price = item.Price,
                        DiscountPercentage = item.DiscountPercentage,
                        DiscountedPrice = item.DiscountedPrice,
                        TotalPrice = item.TotalPrice,
                        BatchNo = item.BatchNo,
                        OrderBySelfCnf = item.OrderBySelfCnf
                    });
                }

                // The TM is the sales executive recorded as the customer's creator, who may not be
                // the caller. A customer with no creator is looked up by Guid.Empty. A missing TM
                // stops the order before any proof file is saved.
                var TM = await _customerRepository.GetUserByIdAsync(customer.CreatedBySalesExecutiveId ?? Guid.Empty);
                if (TM == null)
                {
                    return (false, "Sales Executive not found", null);
                }

                // Step 4: Handle proof file upload, once the order has passed every check
                if (proofFileStream != null && !string.IsNullOrEmpty(proofFileName) && proofFileSize > 0)
                {
                    // An upload is attempted only when the stream, the name and a positive size
                    // are all present. A failed upload ends the call without creating an order.
                    var uploadResult = await UploadProofFileAsync(proofFileStream, proofFileName, proofFileSize);
                    if (!uploadResult.Success)
                    {
                        return (false, $"File upload failed: {uploadResult.Message}", null);
                    }
                    // The stored value is the URL path built from _baseUrl, not the location on
                    // disk.
                    proofFilePath = uploadResult.FilePath;
                }

                // Step 5: Generate order number based on first product's division
                string orderNumber = await _orderRepository.GenerateOrderNumberAsync(firstProductDivisionCode);

                // Step 6: Create order
                var order = new Order
                {
                    OrderId = Guid.NewGuid(),
                    OrderNumber = orderNumber,
                    UserId = dto.CustomerId,
                    ShippingAddressId = dto.ShippingAddressId,
                    OrderDate = DateTime.UtcNow,
                    TotalAmount = totalAmount,
                    DiscountAmount = discountAmount,
                    PaidAmount = 0,
                    PendingAmount = totalAmount,
                    PaymentMethod = dto.PaymentMethod,
                    PaymentStatus = "Pending", // Sales executive orders are not auto-paid
                    OrderStatus = "Pending",
                    ApprovalStatus = "Pending",
                    CartDetails = System.Text.Json.JsonSerializer.Serialize(orderItemDetails),
                    Notes = dto.Notes,
                    OrderedBy = salesExecutiveId,
                    OrderedByRole = "SalesExecutive",
                    ProofFilePath = proofFilePath,
                    OrderFulFillBy = dto.OrderFulFillBy,
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow
                };

                // The new order starts with nothing paid, the whole total pending and approval
                // pending. OrderedBy records the caller, while the approval email goes to the TM.
                // CartDetails holds the item list as JSON, which MapToOrderResponseDto later
                // deserialises.
                await _orderRepository.AddAsync(order);
                // The save happens before the response and the email, so a failed email cannot
                // undo the order.
                await _orderRepository.SaveChangesAsync();

                // Step 7: Prepare response
                var response = new OrderResponseDto
                {
                    OrderId = order.OrderId,
                    OrderNumber = order.OrderNumber,
                    OrderDate = order.OrderDate,
                    TotalAmount = order.TotalAmount,
                    DiscountAmount = order.DiscountAmount,
                    PaidAmount = order.PaidAmount,
                    PendingAmount = order.PendingAmount,
                    PaymentMethod = order.PaymentMethod,
                    PaymentStatus = order.PaymentStatus,
                    OrderStatus = order.OrderStatus,
                    ApprovalStatus = order.ApprovalStatus,
                    CustomerName = customer?.FullName ?? string.Empty,
                    TMName = TM?.FullName ?? string.Empty,
                    Notes = order.Notes,
                    OrderFulFillBy = order.OrderFulFillBy,
                    Items = orderItemDetails,
                    ShippingAddress = shippingAddress == null ? null : new ShippingAddressDto
                    {
                        AddressId = shippingAddress.AddressId,
                        Street = shippingAddress.Street,
                        City = shippingAddress.City,
                        State = shippingAddress.State,
                        StateCode = shippingAddress.StateCode,
                        Pincode = shippingAddress.Pincode,
                        GstNumber = shippingAddress.GstNumber,
                        IsDefault = shippingAddress.IsDefault
                    }
                };

                // Send email to TM for order approval
                try
                {
                    // The email goes to the TM with the customer and the built response. Any
                    // exception is logged under the caller's id, and the order is still reported
                    // as placed.
                    if (TM != null && customer != null)
                    {
                        await _emailService.SendOrderPendingApprovalEmailAsync(TM, customer, response);
                    }
                }
                catch (Exception emailEx)
                {
                    // Log email error but don't fail the order placement
                    await _errorLogger.LogErrorAsync(emailEx, "PlaceOrderOnBehalfAsync.SendEmail", "EmailService", salesExecutiveId);
                }

                return (true, "Order placed successfully on behalf of customer", response);
            }
            catch (Exception ex)
            {
                return (false, $"Error placing order: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Helper method to upload proof file based on file type
        /// </summary>
        private async Task<(bool Success, string Message, string? FilePath)> UploadProofFileAsync(
            Stream fileStream,
            string fileName,
            long fileSize)
        {
            try
            {
                // Validate file
                if (fileStream == null || fileSize == 0)
                {
                    // Validation runs in the order presence, size, then extension, so an oversized
                    // file of a disallowed type reports the size error.
                    return (false, "No file uploaded", null);
                }

                // Get max file size from configuration
                int maxSizeInMB = 5;
                // A missing or non-numeric FileUpload:MaxFileSizeInMB leaves the 5 MB default in
                // place.
                if (int.TryParse(_configuration["FileUpload:MaxFileSizeInMB"], out int parsedSize))
                {
                    maxSizeInMB = parsedSize;
                }
                // With the default, the limit is 5 × 1024 × 1024 = 5,242,880 bytes. The error
                // message divides the limit back to whole megabytes.
                long maxFileSize = maxSizeInMB * 1024 * 1024;

                if (fileSize > maxFileSize)
                {
                    return (false, $"File size exceeds maximum allowed size of {maxFileSize / (1024 * 1024)}MB", null);
                }

                // Validate file type
                string[] allowedExtensions = { ".pdf", ".jpg", ".jpeg", ".png", ".doc", ".docx" };
                // The extension is lowercased, so "SCAN.PDF" passes. A name without an extension
                // gives an empty string, which is not in the list and is rejected.
                string fileExtension = Path.GetExtension(fileName).ToLowerInvariant();

                if (Array.IndexOf(allowedExtensions, fileExtension) < 0)
                {
                    return (false, "Invalid file type. Allowed types: PDF, JPG, PNG, DOC, DOCX", null);
                }

                // Generate unique filename
                string uniqueFileName = $"{Guid.NewGuid()}_{DateTime.UtcNow:yyyyMMddHHmmss}{fileExtension}";
                // Names take the form GUID, underscore, a 14-digit UTC timestamp, then the
                // lowercased extension. The GUID keeps names distinct, because FileMode.Create
                // below overwrites any existing file with the same name.
                string filePath = Path.Combine(_uploadPath, uniqueFileName);

                // Save file
                using (var fileStreamWriter = new FileStream(filePath, FileMode.Create))
                {
                    // The copy runs from the stream's current position to its end. The using block
                    // closes the disk file before the URL is built.
                    await fileStream.CopyToAsync(fileStreamWriter);
                }

                // Return file URL
                string fileUrl = Path.Combine(_baseUrl, uniqueFileName).Replace("\\", "/");
                // Path.Combine may join with a backslash on Windows, so separators are replaced to
                // give a URL such as /uploads/proofs/<name> with the default base.
                return (true, "File uploaded successfully", fileUrl);
            }
            catch (Exception ex)
            {
                return (false, $"Error uploading file: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Gets sales dashboard statistics with state and date filters
        /// </summary>
        public async Task<(bool Success, string Message, SalesDashboardDto? Dashboard)> GetDashboardStatsAsync(
            Guid salesExecutiveId, 
            OrderFilterDto? filter = null)
        {
            try
            {
                // Get all dashboard stats in one optimized database call
                var (totalOrders, deliveredOrders, pendingOrders, processingOrders, shippedOrders, 
                     paymentReceived, paymentDue, currentMonthRevenue, currentMonthOrderCount, 
                     lastMonthOrderCount, lastMonthPaymentReceived, outstandingDays, 
                     availableStates) = 
                    await _orderRepository.GetSalesDashboardStatsAsync(salesExecutiveId, filter);

                // Calculate percentages
                decimal deliveryPercentage = totalOrders > 0 ? (decimal)deliveredOrders / totalOrders * 100 : 0;
                // Both percentages are 0 when there are no orders, which avoids dividing by zero.
                // For example, 30 delivered out of 40 gives 75, rounded later to one decimal.
                decimal pendingPercentage = totalOrders > 0 ? (decimal)pendingOrders / totalOrders * 100 : 0;

                // Calculate current month performance
                decimal conversionRate = totalOrders > 0 ? (decimal)deliveredOrders / totalOrders * 100 : 0;
                // The conversion rate uses the same delivered-over-total formula as the delivery
                // percentage. Average order value divides this month's revenue by this month's
                // order count, so 50,000 over 8 orders gives 6,250, rounded to a whole number.
                decimal averageOrderValue = currentMonthOrderCount > 0 ? currentMonthRevenue / currentMonthOrderCount : 0;

                // Calculate order change from last month
                decimal orderChangeFromLastMonth = lastMonthOrderCount > 0
                    ? (decimal)(currentMonthOrderCount - lastMonthOrderCount) / lastMonthOrderCount * 100
                    : currentMonthOrderCount > 0 ? 100 : 0;

                // Calculate payment change from last month
                decimal paymentChangeFromLastMonth = lastMonthPaymentReceived > 0
                    ? (currentMonthRevenue - lastMonthPaymentReceived) / lastMonthPaymentReceived * 100
                    : currentMonthRevenue > 0 ? 100 : 0;

                // Order change: 10 orders this month against 8 last month gives (10 − 8) / 8 × 100
                // = 25. With zero orders last month, it is 100 if this month has any and 0
                // otherwise. The payment change compares this month's revenue with last month's
                // payments received in the same way. Both changes round to whole percents.
                var dashboard = new SalesDashboardDto
                {
                    TotalOrders = totalOrders,
                    DeliveredOrders = deliveredOrders,
                    PendingOrders = pendingOrders,
                    PaymentReceived = paymentReceived,
                    PaymentDue = paymentDue,
                    DeliveryPercentage = Math.Round(deliveryPercentage, 1),
                    PendingPercentage = Math.Round(pendingPercentage, 1),
                    ChangeFromLastMonth = Math.Round(orderChangeFromLastMonth, 0),
                    PaymentChangeFromLastMonth = Math.Round(paymentChangeFromLastMonth, 0),
                    OutstandingDays = outstandingDays,
                    States = availableStates.ToList(),
                    OrderStatusSummary = new OrderStatusSummaryDto
                    {
                        Pending = pendingOrders,
                        Processing = processingOrders,
                        Shipped = shippedOrders,
                        Delivered = deliveredOrders
                    },
                    MonthlyPerformance = new MonthlyPerformanceDto
                    {
                        Revenue = currentMonthRevenue,
                        AverageOrderValue = Math.Round(averageOrderValue, 0),
                        ConversionRate = Math.Round(conversionRate, 1),
                        OrderCount = currentMonthOrderCount
                    }
                };

                return (true, "Dashboard statistics retrieved successfully", dashboard);
            }
            catch (Exception ex)
            {
                return (false, $"Error retrieving dashboard statistics: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Gets cities by state in sales order context
        /// </summary>
        public async Task<(bool Success, string Message, IEnumerable<string>? Cities)> GetCitiesByStateAsync(
            Guid salesExecutiveId,
            string state)
        {
            try
            {
                var cities = await _orderRepository.GetCitiesByStateForSalesExecutiveAsync(salesExecutiveId, state);
                // The repository's city list is passed through unchanged, filtered by this sales
                // executive and the given state.
                return (true, "Cities retrieved successfully", cities);
            }
            catch (Exception ex)
            {
                // Unlike the earlier methods, this one writes failures to the error log before
                // returning the tuple.
                await _errorLogger.LogErrorAsync(ex, "GetCitiesByStateAsync");
                return (false, $"Error retrieving cities: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Gets order details with shipping address for sales executive view
        /// </summary>
        public async Task<(bool Success, string Message, OrderResponseDto? Order)> GetOrderDetailsAsync(
            Guid orderId,
            Guid salesExecutiveId)
        {
            try
            {
                var order = await _orderRepository.GetOrderWithDetailsAsync(orderId);
                if (order == null)
                {
                    return (false, "Order not found", null);
                }

                // Verify the sales executive has access to this order (check if customer was created by them)
                if (order.User == null || order.User.CreatedBySalesExecutiveId != salesExecutiveId)
                {
                    // Access is granted only when the order's customer was created by this sales
                    // executive. An order whose User is null is refused as well.
                    return (false, "Unauthorized: This order does not belong to any of your assigned customers.", null);
                }

                var orderResponse = MapToOrderResponseDto(order);
                return (true, "Order details retrieved successfully", orderResponse);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetOrderDetailsAsync");
                return (false, $"Error retrieving order details: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Maps Order entity to OrderResponseDto
        /// </summary>
        private OrderResponseDto MapToOrderResponseDto(Order order)
        {

            var items = new List<OrderItemDto>();
            // An empty CartDetails, or JSON that fails to parse, gives an empty item list instead
            // of failing the whole mapping. This is the JSON written by PlaceOrderOnBehalfAsync.
            if (!string.IsNullOrEmpty(order.CartDetails))
            {
                try
                {
                    var deserializedItems = System.Text.Json.JsonSerializer.Deserialize<List<OrderItemDto>>(order.CartDetails);
                    items = deserializedItems ?? new List<OrderItemDto>();
                }
                catch
                {
                    items = new List<OrderItemDto>();
                }
            }
            // Compute pending hours — measures how long the order has been waiting for TM approval.
            string pendingSince = order.ApprovalStatus == "Pending"
                ? Math.Max(0, Math.Floor((DateTime.UtcNow - order.CreatedAt).TotalHours)).ToString()
                : "";

            // Compute outstanding (unpaid) days:
            // - Orders awaiting TM approval: days since order was placed.
            // - Approved orders: days since approval (how long since TM approved and the unpaid clock started).
            int outstandingDays;
            // Pending hours are whole hours rounded down, so 5.7 hours shows "5". The value is
            // clamped at 0 if CreatedAt is ahead of the clock, and is an empty string when the
            // order is not pending. Outstanding days are truncated, so 2.9 days counts as 2. An
            // approved order with no ApprovedDate counts days from CreatedAt.
            if (order.ApprovalStatus == "Approved" && order.ApprovedDate.HasValue)
            {
                outstandingDays = Math.Max(0, (int)(DateTime.UtcNow - order.ApprovedDate.Value).TotalDays);
            }
            else
            {
                outstandingDays = Math.Max(0, (int)(DateTime.UtcNow - order.CreatedAt).TotalDays);
            }

            // Invoice filename — "OrderNumber.pdf".
            var invoiceFileName = $"{order.OrderNumber}.pdf";

            // TMName comes from the customer's creating sales executive and is empty when that
            // relation is null. The invoice name is built from the order number alone, for example
            // the order number followed by ".pdf".
            return new OrderResponseDto
            {
                OrderId = order.OrderId,
                OrderNumber = order.OrderNumber,
                OrderDate = order.OrderDate,
                TotalAmount = order.TotalAmount,
                DiscountAmount = order.DiscountAmount,
                PaidAmount = order.PaidAmount,
                PendingAmount = order.PendingAmount,
                PaymentMethod = order.PaymentMethod,
                PaymentStatus = order.PaymentStatus,
                PaymentId = order.PaymentId,
                PaymentDate = order.PaymentDate,
                OrderStatus = order.OrderStatus,
                ApprovalStatus = order.ApprovalStatus,
                ApprovedBy = order.ApprovedBy,
                ApprovedDate = order.ApprovedDate,
                RejectionReason = order.RejectionReason,
                CustomerName = order.User?.FullName ?? string.Empty,
                TMName = order.User?.CreatedBySalesExecutive?.FullName ?? string.Empty,
                PendingSince = pendingSince,
                OutstandingDays = outstandingDays,
                InvoiceFileName = invoiceFileName,
                Notes = order.Notes,
                OrderFulFillBy = order.OrderFulFillBy,
                Items = items,
                ShippingAddress = order.ShippingAddress == null ? null : new ShippingAddressDto
                {
                    AddressId = order.ShippingAddress.AddressId,
                    Street = order.ShippingAddress.Street,
                    City = order.ShippingAddress.City,
                    State = order.ShippingAddress.State,
                    StateCode = order.ShippingAddress.StateCode,
                    Pincode = order.ShippingAddress.Pincode,
                    GstNumber = order.ShippingAddress.GstNumber,
                    IsDefault = order.ShippingAddress.IsDefault
                },
                CreatedAt = order.CreatedAt,
                UpdatedAt = order.UpdatedAt,
                IsOrderAutoGenerated = order.IsOrderAutoGenerated
            };
        }

        /// <summary>
        /// Deducts ordered quantities from TM inventory
        /// Throws exception if insufficient stock available
        /// </summary>
        private async Task DeductInventoryAsync(User customer, List<SalesOrderItemDto> orderItems)
        {
            // Stock is checked and deducted one item at a time, and each item is saved on its own.
            // If a later item is short, the earlier items' deductions are already saved when the
            // exception propagates. Items without a batch number are skipped without error. So are
            // batches with no inventory record under the customer's EmpCode and the item's product
            // code.
            foreach (var item in orderItems)
            {
                if (!string.IsNullOrEmpty(item.BatchNo))
                {
                    // Get inventory record for this batch
                    var inventory = await _tmInventoryRepository.GetInventoryByBatchAsync(
                        customer.EmpCode ?? "",
                        item.ProductCode ?? "",
                        item.BatchNo
                    );

                    if (inventory != null)
                    {
                        // Check if sufficient stock is available
                        if (inventory.Qty < item.Quantity)
                        {
                            // Requesting exactly the available quantity is allowed: stock 10 with
                            // 10 requested leaves 0, while 11 requested throws.
                            throw new InvalidOperationException(
                                $"Insufficient inventory for product '{item.ProductName}' " +
                                $"(Batch: {item.BatchNo}). Available: {inventory.Qty}, Requested: {item.Quantity}"
                            );
                        }

                        // Deduct the ordered quantity from inventory
                        inventory.Qty -= item.Quantity; // Reduce available quantity
                        inventory.UpdatedAt = DateTime.UtcNow;

                        await _tmInventoryRepository.UpdateAsync(inventory);
                        await _tmInventoryRepository.SaveChangesAsync();
                    }
                }
            }
        }

        // Verification tokens kept in memory
        private static readonly ConcurrentDictionary<Guid, Guid> _verificationTokens = new ConcurrentDictionary<Guid, Guid>();
    }
}
