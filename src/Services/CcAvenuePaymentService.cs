/*
 * Sends a user's pending order balance to the CcAvenue gateway and settles orders from the
 * gateway's reply. It also wraps the gateway's server-side API commands.
 * PreparePaymentRequestAsync builds and encrypts the request and stores a Pending
 * PaymentTransaction under a generated order id. The gateway's response must come back to
 * ProcessPaymentResponseAsync, which finds that transaction by the same id. On success it marks
 * the user's approved pending orders as paid and delivered, and tries to create a follow-up order
 * for each one. Gateway settings are read once in the constructor, and one static HttpClient
 * carries every API call from every instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using DorveLia_DataAccess.Data;
using DorveLia_DataAccess.Repositories;
using DorveLia_Models.Entities;
using DorveLia_Models.DTOs;
using ObneVex.Infrastructure;
using ObneVex.Interfaces;

namespace ObneVex.Services
{
    public class CcAvenuePaymentService : ICcAvenuePaymentService
    {
        private readonly ApplicationDbContext _context;
        private readonly IConfiguration _configuration;
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Static, so one client is shared by all instances and calls; it has no base address, so
        /// each post passes the full API URL.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        private readonly string _merchantId;
        private readonly string _accessCode;
        private readonly string _workingKey;
        private readonly string _redirectUrl;
        private readonly string _cancelUrl;
        private readonly string _checkoutBaseUrl;
        private readonly string _apiUrl;
        private readonly IEmailService _emailService;
        private readonly IProductService _productService;
        private readonly IOrderRepository _orderRepository;
        private readonly ICustomerRepository _customerRepository;
        private readonly ISmsService _smsService;

        public CcAvenuePaymentService(
            ApplicationDbContext context,
            IConfiguration configuration,
            IHttpContextAccessor httpContextAccessor,
            IEmailService emailService,
            IProductService productService,
            IOrderRepository orderRepository,
            ICustomerRepository customerRepository,
            ISmsService smsService)
        {
            _context = context;
            _configuration = configuration;
            _httpContextAccessor = httpContextAccessor;
            _emailService = emailService;
            _productService = productService;
            _orderRepository = orderRepository;
            _customerRepository = customerRepository;
            _smsService = smsService;

            // A setting missing from configuration becomes an empty string, except ApiUrl, which
            // falls back to a fixed gateway endpoint. Nothing is checked here, so an empty working
            // key only shows up when CcAvenueCrypto is called with it.
            var ccAvenueSettings = _configuration.GetSection("CcAvenueSettings");
            _merchantId = ccAvenueSettings["MerchantId"] ?? "";
            _accessCode = ccAvenueSettings["AccessCode"] ?? "";
            _workingKey = ccAvenueSettings["WorkingKey"] ?? "";
            _redirectUrl = ccAvenueSettings["RedirectUrl"] ?? "";
            _cancelUrl = ccAvenueSettings["CancelUrl"] ?? "";
            _checkoutBaseUrl = ccAvenueSettings["CheckoutUrl"] ?? "";
            _apiUrl = ccAvenueSettings["ApiUrl"] ?? "https://api.ccavenue.com/apis/servlet/DoWebTrans";
        }

        /// <summary>
        /// Refuses a link when the user has nothing pending; otherwise returns a link to this API's
        /// own initiate endpoint for the user. The amount is not fixed at this point.
        /// </summary>
        public async Task<(bool Success, string Message, string? CheckoutUrl)> GetCheckoutUrlAsync(Guid userId)
        {
            // The total is summed in the database over undeleted orders that match the Unpaid
            // filter. A user whose unpaid orders all carry a PendingAmount of 0 is treated as
            // having nothing to pay.
            var hasPending = await _context.Orders
                .Where(o => o.UserId == userId && !o.IsDeleted).Where(OrderRepository.Unpaid)
                .SumAsync(o => o.PendingAmount) > 0;

            if (!hasPending)
            {
                return (false, "No pending payments found for this customer.", null);
            }

            // Use the current request host/base path so links work in all environments.
            var apiBaseUrl = GetApiBaseUrl();
            // checkoutUrl is null only when no base URL could be found from the request or from
            // the configured RedirectUrl.
            var checkoutUrl = string.IsNullOrWhiteSpace(apiBaseUrl)
                ? null
                : $"{apiBaseUrl}/api/payment/initiate/{userId}";

            if (string.IsNullOrWhiteSpace(checkoutUrl))
            {
                // Last fallback only if request host cannot be resolved
                var issuer = _configuration["Jwt:Issuer"] ?? "http://localhost:5000";
                // When Jwt:Issuer is also missing, a localhost address on port 5000 is used as the
                // host.
                checkoutUrl = $"{issuer}/api/payment/initiate/{userId}";
            }

            return (true, "Checkout URL generated successfully.", checkoutUrl);
        }

        private string? GetApiBaseUrl()
        {
            var httpContext = _httpContextAccessor.HttpContext;
            if (httpContext != null)
            {
                // Including PathBase keeps links correct when the app is served under a sub-path
                // rather than at the site root.
                var pathBase = httpContext.Request.PathBase.HasValue
                    ? httpContext.Request.PathBase.Value
                    : string.Empty;

                // Request.Host carries the port when one was given, so non-default ports survive
                // into the link.
                return $"{httpContext.Request.Scheme}://{httpContext.Request.Host}{pathBase}";
            }

            var configuredRedirectUrl = _configuration["CcAvenueSettings:RedirectUrl"];
            if (string.IsNullOrWhiteSpace(configuredRedirectUrl))
            {
                return null;
            }

            // A relative or malformed RedirectUrl gives null, which sends the caller to the
            // Jwt:Issuer fallback.
            if (!Uri.TryCreate(configuredRedirectUrl, UriKind.Absolute, out var uri))
            {
                return null;
            }

            var path = uri.AbsolutePath ?? "/";
            var apiIndex = path.IndexOf("/api/", StringComparison.OrdinalIgnoreCase);
            // The match ignores case, so "/API/" also splits the path. When the path begins with
            // "/api/", the prefix is empty and only the authority remains.
            var configuredPathBase = apiIndex >= 0 ? path.Substring(0, apiIndex) : string.Empty;
            if (string.IsNullOrWhiteSpace(configuredPathBase))
            {
                configuredPathBase = string.Empty;
            }

            // GetLeftPart(Authority) returns scheme, host and any non-default port without a
            // trailing slash, so the prefix joins cleanly.
            return uri.GetLeftPart(UriPartial.Authority) + configuredPathBase;
        }

        /// <summary>
        /// Builds the gateway's key=value request, encrypts it with the working key and saves a
        /// Pending transaction before returning. It returns the encrypted payload, the access code
        /// and the checkout URL the caller posts them to. The amount is not compared with the
        /// pending balance here; that check happens when the response arrives. A missing user
        /// throws before anything is saved.
        /// </summary>
        public async Task<(string EncRequest, string AccessCode, string BaseUrl)> PreparePaymentRequestAsync(Guid userId, decimal amount)
        {
            var user = await _context.Users.FindAsync(userId);
            if (user == null)
            {
                throw new Exception("User not found");
            }

            // Prefix, first eight characters of the user's Guid, and the current UTC tick count. A
            // user Guid starting 3f2a9c1e gives PAY_3f2a9c1e_ followed by the ticks, so repeat
            // attempts by one user get distinct ids.
            string orderId = $"PAY_{userId.ToString().Substring(0, 8)}_{DateTime.UtcNow.Ticks}";
            
            StringBuilder sb = new StringBuilder();
            sb.Append($"merchant_id={_merchantId}&");
            sb.Append($"order_id={orderId}&");
            // Fixed two decimals in invariant culture: 1500 becomes "1500.00" and 99.5 becomes
            // "99.50", never a comma separator.
            sb.Append($"amount={amount.ToString("F2", CultureInfo.InvariantCulture)}&");
            sb.Append("currency=INR&");
            // Configured values and the generated ids go in as they stand. Profile fields below
            // are URL-encoded so an '&' or '=' in a name or address cannot split the pair list.
            sb.Append($"redirect_url={_redirectUrl}&");
            sb.Append($"cancel_url={_cancelUrl}&");
            sb.Append("language=EN&");
            // Null profile fields fall back to placeholder text so every billing and delivery key
            // is always present.
            sb.Append($"billing_name={WebUtility.UrlEncode(user.FullName ?? "Customer")}&");
            sb.Append($"billing_address={WebUtility.UrlEncode(user.BillingStreet ?? "N/A")}&");
            sb.Append($"billing_city={WebUtility.UrlEncode(user.BillingCity ?? "N/A")}&");
            sb.Append($"billing_state={WebUtility.UrlEncode(user.BillingState ?? "N/A")}&");
            sb.Append($"billing_zip={WebUtility.UrlEncode(user.BillingPincode ?? "N/A")}&");
            sb.Append("billing_country=India&");
            sb.Append($"billing_tel={WebUtility.UrlEncode(user.MobileNumber ?? "0000000000")}&");
            sb.Append($"billing_email={WebUtility.UrlEncode(user.Email ?? "customer@example.com")}&");
            sb.Append($"delivery_name={WebUtility.UrlEncode(user.FullName ?? "Customer")}&");
            sb.Append($"delivery_address={WebUtility.UrlEncode(user.ShippingStreet ?? "N/A")}&");
            sb.Append($"delivery_city={WebUtility.UrlEncode(user.ShippingCity ?? "N/A")}&");
            sb.Append($"delivery_state={WebUtility.UrlEncode(user.ShippingState ?? "N/A")}&");
            sb.Append($"delivery_zip={WebUtility.UrlEncode(user.ShippingPincode ?? "N/A")}&");
            sb.Append("delivery_country=India&");
            sb.Append($"delivery_tel={WebUtility.UrlEncode(user.MobileNumber ?? "0000000000")}&");
            // The user id rides in merchant_param1 and comes back in the gateway response.
            // ProcessPaymentResponseAsync parses it there to find the orders to settle. This last
            // pair has no trailing '&'.
            sb.Append($"merchant_param1={userId}");

            string encRequest = CcAvenueCrypto.Encrypt(sb.ToString(), _workingKey);

            // CcAvenueOrderId is the only key the response handler uses to find this record. If
            // saving fails, the exception propagates and no encrypted request is returned.
            var transaction = new PaymentTransaction
            {
                TransactionId = Guid.NewGuid(),
                UserId = userId,
                Amount = amount,
                CcAvenueOrderId = orderId,
                PaymentStatus = "Pending",
                CreatedAt = DateTime.UtcNow,
                TransactionDate = DateTime.UtcNow
            };
            _context.PaymentTransactions.Add(transaction);
            await _context.SaveChangesAsync();

            return (encRequest, _accessCode, _checkoutBaseUrl);
        }

        /// <summary>
        /// Decrypts and parses the gateway reply, then updates the matching transaction. When the
        /// status is Success, it settles orders and attempts a follow-up order for each one. The
        /// two trailing strings are a " | "-joined log of follow-up outcomes and a comma-joined
        /// list of the order numbers being settled. Any exception, such as a bad ciphertext or a
        /// database error, becomes a false result with the message and no transaction.
        /// </summary>
        public async Task<(bool Success, string Message, PaymentTransaction? Transaction, string? OrderGenerationStatus, string? UsedOrderNumbers)> ProcessPaymentResponseAsync(string encryptedResponse)
        {
            try
            {
                string decryptedResponse = CcAvenueCrypto.Decrypt(encryptedResponse, _workingKey);
                
                // Each '&' piece is split at its first '=' only, so values may contain '='. A
                // piece without '=' maps to an empty value. Decoding happens after splitting, so
                // an encoded '&' inside a value stays intact. A repeated key makes ToDictionary
                // throw, which the outer catch turns into a failure.
                var parameters = decryptedResponse.Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Select(part =>
                    {
                        var equalsIndex = part.IndexOf('=');
                        var key = equalsIndex >= 0 ? part.Substring(0, equalsIndex) : part;
                        var value = equalsIndex >= 0 && equalsIndex + 1 < part.Length ? part.Substring(equalsIndex + 1) : string.Empty;
                        return new { Key = key, Value = WebUtility.UrlDecode(value) };
                    })
                    .ToDictionary(x => x.Key, x => x.Value);

                string? orderId = parameters.GetValueOrDefault("order_id");
                string? trackingId = parameters.GetValueOrDefault("tracking_id");
                string? bankRefNo = parameters.GetValueOrDefault("bank_ref_no");
                string? orderStatus = parameters.GetValueOrDefault("order_status");
                string? failureMessage = parameters.GetValueOrDefault("failure_message");
                string? paymentMode = parameters.GetValueOrDefault("payment_mode");
                // A missing amount becomes "", which later fails to parse and fails a Success
                // response.
                string amountStr = parameters.GetValueOrDefault("amount") ?? "";
                
                // Retrieve User ID stored in param1
                string? merchantParam1 = parameters.GetValueOrDefault("merchant_param1");

                // Looks up the record saved by PreparePaymentRequestAsync through the order_id the
                // gateway echoes back.
                var transaction = await _context.PaymentTransactions.FirstOrDefaultAsync(t => t.CcAvenueOrderId == orderId);

                if (transaction == null)
                {
                    return (false, "Transaction record not found.", null, null, null);
                }

                // A response already taken is not taken again: it would pay the orders approved since
                if (transaction.PaymentStatus == "Completed")
                {
                    // Nothing is written on this path; the stored record is returned as it is.
                    return (true, "Payment already processed.", transaction, null, null);
                }

                // Gateway ids and the full decrypted reply are recorded on every path past this
                // point. They are persisted by whichever SaveChangesAsync follows.
                transaction.CcAvenueTrackingId = trackingId;
                transaction.CcAvenueBankRefNo = bankRefNo;
                transaction.ResponseDump = decryptedResponse;
                transaction.PaymentMethod = paymentMode;

                string? orderGenerationMessage = null;
                string? orderNumbers = null;

                // Order numbers are read before any order is changed, so they list exactly the
                // Pending, Approved orders this payment is about to settle. When merchant_param1
                // is not a Guid, the list stays null.
                if (Guid.TryParse(merchantParam1, out Guid userId))
                {
                    // If payment is successful (or not), we capture the order numbers for Notification UI
                    var activeOrders = await _context.Orders
                        .Where(o => o.UserId == userId && !o.IsDeleted && o.PaymentStatus == "Pending" && o.ApprovalStatus == "Approved")
                        .Select(o => o.OrderNumber)
                        .ToListAsync();
                    
                    if (activeOrders.Any())
                    {
                        orderNumbers = string.Join(",", activeOrders);
                    }
                }

                // Only the exact, case-sensitive text "Success" counts as paid; every other status
                // goes to the else branch.
                if (orderStatus == "Success")
                {
                    // Set first and turned back to Failed below if the amount check fails.
                    transaction.PaymentStatus = "Completed";
                    transaction.PaymentId = trackingId;

                    // If merchant_param1 is not a Guid, the transaction completes without any
                    // order being touched.
                    if (Guid.TryParse(merchantParam1, out Guid uid))
                    {
                        var user = await _customerRepository.GetByIdAsync(uid);
                        // This filter requires ApprovalStatus "Approved", while
                        // GetCheckoutUrlAsync checked pending money through
                        // OrderRepository.Unpaid.
                        var pendingOrders = await _context.Orders
                            .Where(o => o.UserId == uid && !o.IsDeleted && o.PaymentStatus == "Pending" && o.ApprovalStatus == "Approved")
                            .ToListAsync();

                        // NumberStyles.Number accepts "2,000.00". With pending orders of 1200 and
                        // 800, a paid amount of 1999.99 fails and 2000.00 passes. With no pending
                        // orders the total is 0, so any amount that parses passes.
                        bool amountParsed = decimal.TryParse(amountStr, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal paidAmount);
                        var pendingTotal = pendingOrders.Sum(o => o.PendingAmount);
                        if (!amountParsed || paidAmount < pendingTotal)
                        {
                            // The transaction is saved as Failed and the method returns; no order
                            // is changed and no SMS is sent.
                            transaction.PaymentStatus = "Failed";
                            await _context.SaveChangesAsync();
                            return (false, "Paid amount does not cover the pending orders.", transaction, null, orderNumbers);
                        }

                        // SMS messages go out before the orders are updated or saved and quote
                        // each order's TotalAmount. A failed send is logged and the loop moves to
                        // the next order.
                        if (user != null && !string.IsNullOrEmpty(user.MobileNumber))
                        {
                            foreach (var order in pendingOrders)
                            {
                                try
                                {
                                    await _smsService.SendPaymentReceivedSmsAsync(user.MobileNumber, order.TotalAmount, order.OrderNumber);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine($"Failed to send payment SMS for order {order.OrderNumber}: {ex.Message}");
                                }
                            }
                        }

                        int generatedCount = 0;
                        var statusMessages = new List<string>();

                        // Each order is marked fully paid and delivered. PaidAmount becomes
                        // TotalAmount and PendingAmount becomes 0, whatever was paid before.
                        foreach (Order order in pendingOrders)
                        {
                            order.PaymentStatus = "Completed";
                            order.PaymentId = trackingId;
                            // The gateway's payment mode replaces the stored method only when one
                            // was sent. The follow-up order below copies this value.
                            if (!string.IsNullOrWhiteSpace(paymentMode))
                            {
                                order.PaymentMethod = paymentMode;
                            }
                            order.PaymentDate = DateTime.UtcNow;
                            order.PaidAmount = order.TotalAmount;
                            order.PendingAmount = 0;
                            order.UpdatedAt = DateTime.UtcNow;

                            order.OrderStatus = "Delivered";
                            order.CcAvenueOrderId = orderId;
                            order.CcAvenueBankRefNo = bankRefNo;
                            // An existing delivery date is kept; only a missing one is set to now.
                            if (!order.DeliveryDate.HasValue)
                            {
                                order.DeliveryDate = DateTime.UtcNow;
                            }

                            // A failure while generating one follow-up order is caught per order,
                            // so the remaining orders still get settled. The payment fields set
                            // above stay on the tracked entity and are saved at the end.
                            try
                            {
                                // Check if other conditions are met (all documents uploaded + no other pending payment)
                                if (user != null)
                                {
                                    bool allDocumentsUploaded = AreAllDocumentsUploaded(user);
                                    // The current order's id is passed along with the user id.
                                    bool hasOtherPendingPayments = await _orderRepository.HasPendingPaymentsAsync(uid, order.OrderId);
                                    // A licence counts as expired only when a date exists and lies
                                    // strictly before now; no date means not expired.
                                    bool isLicenseExpired = user.LicenseValidDate.HasValue && user.LicenseValidDate.Value < DateTime.UtcNow;
                                    
                                    // This test is case-sensitive, unlike the trimmed, lower-cased
                                    // type checks in AreAllDocumentsUploaded.
                                    if (user.CustomerType == "Doctor")
                                    {
                                        isLicenseExpired = false;
                                    }

                                    if (allDocumentsUploaded && !hasOtherPendingPayments && !isLicenseExpired)
                                    {
                                        // Generate new order number with same prefix as current order
                                        string? originalPrefix = null;
                                        // Only the part before the first '-' is kept: "ABC-0042"
                                        // gives "ABC", "ORD-24-7" gives "ORD". An order number
                                        // without a hyphen passes a null prefix.
                                        if (order.OrderNumber?.Contains('-') == true)
                                        {
                                            originalPrefix = order.OrderNumber.Split('-')[0];
                                        }

                                        string newOrderNumber = await _orderRepository.GenerateOrderNumberAsync(originalPrefix);
                                        if (!string.IsNullOrEmpty(newOrderNumber))
                                        {
                                            var newCartDetails = order.CartDetails;
                                            var newTotalAmount = order.TotalAmount;
                                            var newDiscountAmount = order.DiscountAmount;

                                            // The follow-up cart turns every "Self" line into
                                            // "CNF". A Self line with quantity 1 is raised to the
                                            // product's MOQ and repriced at the discounted price
                                            // when that is positive, otherwise at the list price.
                                            // With price 100, discounted price 90 and MOQ 10, the
                                            // line total becomes 900. If the product lookup fails,
                                            // the line becomes CNF but keeps quantity 1 and its
                                            // old total.
                                            if (!string.IsNullOrEmpty(order.CartDetails))
                                            {
                                                var cartItems = JsonSerializer.Deserialize<List<OrderItemDto>>(order.CartDetails);
                                                if (cartItems != null)
                                                {
                                                    bool isModified = false;
                                                    foreach (var item in cartItems)
                                                    {
                                                        // Trimmed and compared without case, so " self "
                                                        // also matches.
                                                        if (item.OrderBySelfCnf?.Trim().Equals("Self", StringComparison.OrdinalIgnoreCase) == true)
                                                        {
                                                            item.OrderBySelfCnf = "CNF";
                                                            isModified = true;

                                                            // If Self order has quantity 1, update to MOQ
                                                            if (item.Quantity == 1)
                                                            {
                                                                var productResult = await _productService.GetProductByIdAsync(item.ProductId);
                                                                if (productResult.Success && productResult.Product != null)
                                                                {
                                                                    item.Quantity = productResult.Product.MOQ;
                                                                    decimal unitPrice = item.DiscountedPrice.HasValue && item.DiscountedPrice.Value > 0 ? item.DiscountedPrice.Value : item.Price;
                                                                    item.TotalPrice = unitPrice * item.Quantity;
                                                                }
                                                            }
                                                        }
                                                    }

                                                    if (isModified)
                                                    {
                                                        newCartDetails = JsonSerializer.Serialize(cartItems);
                                                        // Totals are recomputed only when a line changed;
                                                        // otherwise the original order's totals carry over.
                                                        // The discount counts only lines with a
                                                        // DiscountPercentage: in the 900 example it is
                                                        // 100*10 - 900 = 100. Lines without one add 0.
                                                        newTotalAmount = cartItems.Sum(x => x.TotalPrice);
                                                        newDiscountAmount = cartItems.Sum(x => x.DiscountPercentage.HasValue ? (x.Price * x.Quantity) - x.TotalPrice : 0);
                                                    }
                                                }
                                            }

                                            var newOrder = new Order
                                            {
                                                OrderId = Guid.NewGuid(),
                                                OrderNumber = newOrderNumber,
                                                UserId = order.UserId,
                                                ShippingAddressId = order.ShippingAddressId,
                                                OrderDate = DateTime.UtcNow,
                                                TotalAmount = newTotalAmount,
                                                DiscountAmount = newDiscountAmount,
                                                PaidAmount = 0,
                                                PendingAmount = newTotalAmount,
                                                PaymentMethod = order.PaymentMethod, // Copy original payment method
                                                PaymentStatus = "Pending",
                                                OrderStatus = "Pending",
                                                ApprovalStatus = "Pending",
                                                CartDetails = newCartDetails,
                                                Notes = order.Notes,
                                                OrderedBy = order.OrderedBy,
                                                OrderedByRole = order.OrderedByRole,
                                                IsActive = true,
                                                CreatedAt = DateTime.UtcNow,
                                                IsOrderAutoGenerated = true
                                            };

                                            // Saved at once through the repository, separate from
                                            // the single save at the end of this method.
                                            await _orderRepository.AddAsync(newOrder);
                                            await _orderRepository.SaveChangesAsync();
                                            generatedCount++;
                                            statusMessages.Add($"New order generated for Order #{order.OrderNumber}.");

                                            // Stays null when the customer has no sales executive
                                            // id or the lookup finds nobody; the email call below
                                            // receives it either way.
                                            User? salesExecutive = null;
                                            if (user.CreatedBySalesExecutiveId != null)
                                            {
                                               salesExecutive = await _customerRepository.GetByIdAsync(user.CreatedBySalesExecutiveId.Value);
                                            }

                                            // The cart is read back from the serialized form so
                                            // the email lists the converted CNF lines and
                                            // quantities.
                                            List<OrderItemDto> products = !string.IsNullOrEmpty(newOrder.CartDetails) 
                                                ? (JsonSerializer.Deserialize<List<OrderItemDto>>(newOrder.CartDetails) ?? new List<OrderItemDto>()) 
                                                : new List<OrderItemDto>();

                                            var newOrderResponseDto = new OrderResponseDto
                                            {
                                                OrderId = newOrder.OrderId,
                                                OrderNumber = newOrder.OrderNumber,
                                                OrderDate = newOrder.OrderDate,
                                                TotalAmount = newOrder.TotalAmount,
                                                DiscountAmount = newOrder.DiscountAmount,
                                                PaidAmount = newOrder.PaidAmount,
                                                PendingAmount = newOrder.PendingAmount,
                                                PaymentMethod = newOrder.PaymentMethod,
                                                PaymentStatus = newOrder.PaymentStatus,
                                                OrderStatus = newOrder.OrderStatus,
                                                ApprovalStatus = newOrder.ApprovalStatus,
                                                Notes = newOrder.Notes,
                                                CustomerName = user.FullName ?? string.Empty,
                                                TMName = salesExecutive?.FullName ?? string.Empty,
                                                Items = products,
                                                CreatedAt = newOrder.CreatedAt
                                            };

                                            // A failed email is only logged; the new order stays
                                            // saved.
                                            try
                                            {
                                                await _emailService.SendOrderPendingApprovalEmailAsync(salesExecutive, user, newOrderResponseDto);
                                            }
                                            catch (Exception emailEx)
                                            {
                                                Console.WriteLine($"Failed to send pending approval email: {emailEx.Message}");
                                            }
                                        }
                                        else
                                        {
                                            statusMessages.Add($"Failed to generate new order for Order #{order.OrderNumber} (could not generate order number).");
                                        }
                                    }
                                    else
                                    {
                                        // Only one reason is given, checked in this order: missing
                                        // documents, then an expired licence, then other pending
                                        // payments. A user with missing documents and an expired
                                        // licence is told only about the documents.
                                        string reason = !allDocumentsUploaded ? "Required documents are missing." :
                                                        isLicenseExpired ? "Drug license has expired." :
                                                        "User has other pending payments.";
                                        statusMessages.Add($"Auto-order not generated for Order #{order.OrderNumber}: {reason}");

                                        try
                                        {
                                            await _emailService.SendAutoOrderGenerationFailedEmailAsync(user, reason, order.OrderNumber);
                                        }
                                        catch (Exception emailEx)
                                        {
                                            Console.WriteLine($"Failed to send auto order generation failure email: {emailEx.Message}");
                                        }
                                    }
                                }
                            }
                            catch (Exception genEx)
                            {
                                Console.WriteLine($"Failed to auto-generate new order on payment for order {order.OrderNumber}: {genEx.Message}");
                                statusMessages.Add($"Error processing Order #{order.OrderNumber}: {genEx.Message}");
                            }
                        }

                        if (statusMessages.Count > 0)
                        {
                            orderGenerationMessage = string.Join(" | ", statusMessages);
                        }
                    }

                    // One save persists the transaction and every settled order, including orders
                    // whose follow-up step threw.
                    await _context.SaveChangesAsync();

                    return (true, "Payment successful.", transaction, orderGenerationMessage, orderNumbers);
                }
                else
                {
                    // A non-Success status such as "Aborted" is stored as sent; a missing status
                    // becomes "Failed".
                    transaction.PaymentStatus = orderStatus ?? "Failed";
                    await _context.SaveChangesAsync();
                    // Only a null failure_message falls back to "Payment {status}."; a key sent
                    // with no value returns an empty message.
                    return (false, failureMessage ?? $"Payment {orderStatus}.", transaction, null, orderNumbers);
                }
            }
            catch (Exception ex)
            {
                return (false, $"Error processing payment: {ex.Message}", null, null, null);
            }
        }

        /// <summary>
        /// Asks the gateway for a transaction's status using the encrypted order_no. A reply with
        /// an enc_response part is decrypted and returned in Status. If no such part exists or
        /// decryption fails, the raw reply is returned instead, still with Success true. Transport
        /// failures return "Unknown" with the error.
        /// </summary>
        public async Task<(bool Success, string Status, string Message)> QueryTransactionStatusAsync(string orderId)
        {
            try
            {
                string clearRequest = $"order_no={orderId}";
                string encRequest = CcAvenueCrypto.Encrypt(clearRequest, _workingKey);

                var (success, responseText, error) = await SendApiRequestAsync("queryTransStatus", encRequest);
                if (!success || string.IsNullOrEmpty(responseText))
                {
                    return (false, "Unknown", error ?? "API request failed");
                }

                // If the response is encrypted, attempt to decrypt it
                try
                {
                    // First throws when no piece starts with "enc_response=", which sends control
                    // to the raw-text fallback.
                    string decrypted = CcAvenueCrypto.Decrypt(responseText.Trim().Split('&').First(p => p.StartsWith("enc_response=")).Replace("enc_response=", ""), _workingKey);
                    return (true, decrypted, "Status retrieved successfully");
                }
                catch
                {
                    // If decryption fails, it might be an unencrypted error message directly
                    return (true, responseText, "Status retrieved (unencrypted or parsing error)");
                }
            }
            catch (Exception ex)
            {
                return (false, "Error", ex.Message);
            }
        }

        /// <summary>
        /// Same request and reply handling as QueryTransactionStatusAsync, using the
        /// getOrderDetails command. Details holds the decrypted reply string, or the raw reply when
        /// decryption is not possible.
        /// </summary>
        public async Task<(bool Success, object? Details, string Message)> GetOrderDetailsAsync(string orderId)
        {
            try
            {
                string clearRequest = $"order_no={orderId}";
                string encRequest = CcAvenueCrypto.Encrypt(clearRequest, _workingKey);

                var (success, responseText, error) = await SendApiRequestAsync("getOrderDetails", encRequest);
                if (!success || string.IsNullOrEmpty(responseText))
                {
                    return (false, null, error ?? "API request failed");
                }

                try
                {
                    string decrypted = CcAvenueCrypto.Decrypt(responseText.Trim().Split('&').First(p => p.StartsWith("enc_response=")).Replace("enc_response=", ""), _workingKey);
                    return (true, decrypted, "Details retrieved successfully");
                }
                catch
                {
                    return (true, responseText, "Details retrieved (unencrypted or parsing error)");
                }
            }
            catch (Exception ex)
            {
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// Joins the pairs in the dictionary's enumeration order without URL-encoding and returns
        /// the CcAvenueCrypto encryption of that text.
        /// </summary>
        public async Task<string> GenerateChecksumAsync(Dictionary<string, string> parameters)
        {
            string clearRequest = string.Join("&", parameters.Select(kvp => $"{kvp.Key}={kvp.Value}"));
            return CcAvenueCrypto.Encrypt(clearRequest, _workingKey);
        }

        /// <summary>
        /// Posts an initiateRefund command directly instead of through SendApiRequestAsync. The
        /// amount uses invariant culture with no fixed decimals, so 250.5 is sent as "250.5". Only
        /// the reason is URL-encoded. On a 2xx reply the raw body is returned undecrypted.
        /// </summary>
        public async Task<(bool Success, string Response, string PossibleErrorDetails)> InitiateRefundAsync(string orderId, string trackingId, decimal amount, string reason)
        {
            try
            {
                string clearRequest = $"merchant_id={_merchantId}&order_id={orderId}&tracking_id={trackingId}&amount={amount.ToString(CultureInfo.InvariantCulture)}&currency=INR&refund_reason={WebUtility.UrlEncode(reason)}";
                string encRequest = CcAvenueCrypto.Encrypt(clearRequest, _workingKey);

                var postData = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("command", "initiateRefund"),
                    new KeyValuePair<string, string>("enc_request", encRequest),
                    new KeyValuePair<string, string>("access_code", _accessCode),
                    new KeyValuePair<string, string>("request_type", "JSON"),
                    new KeyValuePair<string, string>("response_type", "JSON")
                });

                var response = await _httpClient.PostAsync(_apiUrl, postData);
                if (response.IsSuccessStatusCode)
                {
                    string responseString = await response.Content.ReadAsStringAsync();
                    return (true, responseString, null);
                }

                return (false, null, $"Refund failed with status {response.StatusCode}");
            }
            catch (Exception ex)
            {
                return (false, null, "Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Posts an orderStatusTracker command with version 1.2. A null trackingId gives a request
        /// of "|orderId|". Unlike the query methods, a decryption error here reaches the outer
        /// catch and returns Success false.
        /// </summary>
        public async Task<(bool Success, string Response, string Error)> OrderStatusTrackerAsync(string orderId, string trackingId = null)
        {
            try
            {
                // Bulk request format: tracking_id|order_id|
                string clearRequest = $"{trackingId}|{orderId}|";
                string encRequest = CcAvenueCrypto.Encrypt(clearRequest, _workingKey);

                var postData = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("command", "orderStatusTracker"),
                    new KeyValuePair<string, string>("enc_request", encRequest),
                    new KeyValuePair<string, string>("access_code", _accessCode),
                    new KeyValuePair<string, string>("request_type", "JSON"),
                    new KeyValuePair<string, string>("response_type", "JSON"),
                    new KeyValuePair<string, string>("version", "1.2")
                });

                var response = await _httpClient.PostAsync(_apiUrl, postData);
                if (response.IsSuccessStatusCode)
                {
                    string responseString = await response.Content.ReadAsStringAsync();
                    
                    // Bulk response is usually enc_response=...
                    if (responseString.Contains("enc_response="))
                    {
                        // A reply that contains "enc_response=" but in no piece starting with it
                        // falls through and is returned raw.
                        var encResponsePart = responseString.Split('&').FirstOrDefault(p => p.StartsWith("enc_response="));
                        if (encResponsePart != null)
                        {
                            string encrypted = encResponsePart.Replace("enc_response=", "");
                            string decrypted = CcAvenueCrypto.Decrypt(encrypted, _workingKey);
                            return (true, decrypted, null);
                        }
                    }
                    
                    return (true, responseString, null);
                }

                return (false, null, $"Status Tracker failed with status {response.StatusCode}");
            }
            catch (Exception ex)
            {
                return (false, null, "Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared by the status query and order-details methods. It posts the command, the
        /// encrypted payload and the access code as a form, and asks for JSON both ways. A 2xx
        /// reply returns the raw body. Any other status, or a network exception, returns false with
        /// a message.
        /// </summary>
        private async Task<(bool Success, string Response, string Error)> SendApiRequestAsync(string command, string encRequest)
        {
            try
            {
                var postData = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("command", command),
                    new KeyValuePair<string, string>("enc_request", encRequest),
                    new KeyValuePair<string, string>("access_code", _accessCode),
                    new KeyValuePair<string, string>("request_type", "JSON"),
                    new KeyValuePair<string, string>("response_type", "JSON")
                });

                var response = await _httpClient.PostAsync(_apiUrl, postData);
                if (response.IsSuccessStatusCode)
                {
                    var responseString = await response.Content.ReadAsStringAsync();
                    return (true, responseString, null);
                }
                return (false, null, $"API failed with status {response.StatusCode}");
            }
            catch (Exception ex)
            {
                return (false, null, "Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// A null user counts as incomplete. The customer type is trimmed and lower-cased;
        /// "doctorpharmacy" and "hospital" need both a drug licence and a signed agreement file.
        /// Every other type, including a missing type and "doctor", needs only the signed
        /// agreement.
        /// </summary>
        private bool AreAllDocumentsUploaded(User user)
        {
            if (user == null) return false;

            var type = user.CustomerType?.Trim().ToLower() ?? "";
            if (type == "doctorpharmacy")
            {
                return !string.IsNullOrWhiteSpace(user.DrugLicenseFilePath) &&
                       !string.IsNullOrWhiteSpace(user.SignedAgreementFilePath);
            }
            else if (type == "hospital")
            {
                return !string.IsNullOrWhiteSpace(user.DrugLicenseFilePath) &&
                       !string.IsNullOrWhiteSpace(user.SignedAgreementFilePath);
            }
            else
            {
                return !string.IsNullOrWhiteSpace(user.SignedAgreementFilePath);
            }
        }
    }
}
