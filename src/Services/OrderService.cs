using DorveLia_DataAccess.Repositories;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using ObneVex.Interfaces;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ObneVex.Services
{
    /// <summary>
    /// Keeps no state besides the injected services, so every result is built from what the
    /// repositories and services return during that call.
    /// </summary>
    public class OrderService : IOrderService
    {
        /// <summary>
        /// Reads orders, generates order numbers and writes orders; in this class AddAsync and
        /// UpdateAsync take effect only once SaveChangesAsync runs, either right away or once at
        /// the end of an import loop.
        /// </summary>
        private readonly IOrderRepository _orderRepository;
        /// <summary>
        /// Read when an order is placed, and cleared only after the new order has been saved.
        /// </summary>
        private readonly ICartRepository _cartRepository;
        /// <summary>
        /// Loads both customers and their sales executives, since a customer's
        /// CreatedBySalesExecutiveId is resolved through this same repository.
        /// </summary>
        private readonly ICustomerRepository _customerRepository;
        private readonly IShippingAddressRepository _shippingAddressRepository;
        /// <summary>
        /// Supplies the catalog data used here: MOQ and MaxOrderQty for quantity rules, and
        /// DivisionCode and ProductCode for the order CSV.
        /// </summary>
        private readonly IProductService _productService;
        private readonly IEmailService _emailService;
        /// <summary>
        /// Uploads order CSV files to "/Orders" and downloads invoices named "{OrderNumber}.pdf"
        /// from "/Invoices".
        /// </summary>
        private readonly IFtpService _ftpService;
        private readonly ISmsService _smsService;
        /// <summary>
        /// Stores the proof file sent with a quantity edit, and deletes the replaced file once the
        /// order is saved.
        /// </summary>
        private readonly IFileService _fileService;

        /// <summary>
        /// Stores each dependency as given, with no null checks, so a missing service only fails
        /// when a method that uses it runs.
        /// </summary>
        public OrderService(
            IOrderRepository orderRepository,
            ICartRepository cartRepository,
            ICustomerRepository customerRepository,
            IShippingAddressRepository shippingAddressRepository,
            IProductService productService,
            IEmailService emailService,
            IFtpService ftpService,
            ISmsService smsService,
            IFileService fileService)
        {
            _orderRepository = orderRepository;
            _cartRepository = cartRepository;
            _customerRepository = customerRepository;
            _shippingAddressRepository = shippingAddressRepository;
            _productService = productService;
            _emailService = emailService;
            _ftpService = ftpService;
            _smsService = smsService;
            _fileService = fileService;
        }

        /// <summary>
        /// Validates the user, the address and the cart, builds line-item snapshots and totals,
        /// saves an order that is approved at once, clears the cart, then tries the FTP upload and
        /// the confirmation email. Nothing is written until every check has passed.
        /// </summary>
        public async Task<(bool Success, string Message, OrderResponseDto? Order)> PlaceOrderAsync(Guid userId, PlaceOrderDto dto)
        {
            try
            {
                // 1. Validate User Exists
                var user = await _customerRepository.GetByIdAsync(userId);
                // Returns before any lookup or write, so an unknown user changes nothing.
                if (user == null) return (false, "User not found", null);

                // 2. Validate Shipping Address
                var shippingAddress = await _shippingAddressRepository.GetByIdAsync(dto.ShippingAddressId);
                // The address must exist and belong to the ordering user; an address owned by
                // someone else is reported the same way as a missing one.
                if (shippingAddress == null || shippingAddress.UserId != userId)
                    return (false, "Invalid shipping address", null);

                // 3. Get Cart Items
                var cartItems = await _cartRepository.GetCartItemsByUserIdAsync(userId);
                // An empty cart stops the method before an order number is drawn or anything is
                // saved.
                if (!cartItems.Any()) return (false, "Cart is empty", null);

                // 4. Get Sales Executive (if any) for email notification
                User? salesExecutive = null;
                // Optional lookup; salesExecutive stays null when the customer has no executive,
                // and that null feeds the empty TMName and the email call.
                if (user.CreatedBySalesExecutiveId.HasValue) {
                    salesExecutive = await _customerRepository.GetByIdAsync(user.CreatedBySalesExecutiveId.Value);
                }

                // 5. Calculate Totals & Prepare Snapshots
                decimal totalAmount = 0;
                decimal discountAmount = 0;
                var orderItems = new List<OrderItemDto>();

                foreach (var cartItem in cartItems)
                {
                    // Items whose Product is not loaded are skipped, so they add nothing to the
                    // totals and do not appear in CartDetails or the response.
                    if (cartItem.Product == null) continue;

                    // The discounted price wins when present. Example: Price 100, DiscountedPrice
                    // 90, Quantity 3 gives itemTotal 270.
                    var effectivePrice = cartItem.DiscountedPrice ?? cartItem.Price;
                    var itemTotal = effectivePrice * cartItem.Quantity;
                    // Discount is counted only when DiscountPercentage has a value. For the
                    // example above, 100 * 3 - 270 = 30; without a percentage the item adds 0 even
                    // if DiscountedPrice is set.
                    var itemDiscount = cartItem.DiscountPercentage.HasValue ? (cartItem.Price * cartItem.Quantity) - itemTotal : 0;
                    totalAmount += itemTotal;
                    discountAmount += itemDiscount;
                    // Each snapshot keeps list price, discount data and line total, so later reads
                    // of CartDetails do not depend on current catalog prices.
                    orderItems.Add(new OrderItemDto
                    {
                        ProductId = cartItem.ProductId,
                        ProductName = cartItem.Product.Name,
                        ProductCode = !string.IsNullOrEmpty(cartItem.Product.ProductCode) ? cartItem.Product.ProductCode : cartItem.Product.ProductId.ToString(),
                        Quantity = cartItem.Quantity,
                        Price = cartItem.Price,
                        DiscountPercentage = cartItem.DiscountPercentage,
                        DiscountedPrice = cartItem.DiscountedPrice,
                        TotalPrice = itemTotal
                    });
                }

                // 6. Generate Order Number
                string? customerDivisionCode = cartItems.FirstOrDefault()?.Product?.DivisionCode;
                // The division code comes from the first cart item's product only and may be null;
                // the repository turns it into the next order number.
                var orderNumber = await _orderRepository.GenerateOrderNumberAsync(customerDivisionCode);

                // 7. Create Order
                string paymentStatus = "Pending";
                decimal localPaidAmount = 0;
                // Starts as fully unpaid; changed below only when the payment counts as completed.
                decimal localPendingAmount = totalAmount;

                // Any method other than cash on delivery (compared lowercased, so "CashOnDelivery"
                // matches) counts as paid only when a PaymentId is supplied. Example: an online
                // method with PaymentId "X" and total 500 gives Completed, PaidAmount 500,
                // PendingAmount 0.
                if (dto.PaymentMethod.ToLower() != "cashondelivery" && !string.IsNullOrEmpty(dto.PaymentId))
                {
                    paymentStatus = "Completed";
                    localPaidAmount = totalAmount;
                    localPendingAmount = 0;
                }

                // Placed orders start Approved by the ordering user, with OrderStatus
                // "Processing", so UpdateOrderStatusAsync and the delivery import accept them
                // straight away.
                var order = new Order
                {
                    OrderId = Guid.NewGuid(),
                    OrderNumber = orderNumber,
                    UserId = userId,
                    ShippingAddressId = dto.ShippingAddressId,
                    OrderDate = DateTime.UtcNow,
                    TotalAmount = totalAmount,
                    DiscountAmount = discountAmount,
                    PaidAmount = localPaidAmount,
                    PendingAmount = localPendingAmount,
                    PaymentMethod = dto.PaymentMethod,
                    PaymentStatus = paymentStatus,
                    PaymentId = dto.PaymentId,
                    PaymentDate = paymentStatus == "Completed" ? DateTime.UtcNow : null,
                    OrderStatus = "Processing",
                    ApprovalStatus = "Approved",
                    ApprovedBy = userId,
                    ApprovedDate = DateTime.UtcNow,
                    CartDetails = JsonSerializer.Serialize(orderItems),
                    Notes = dto.Notes,
                    OrderedBy = userId,
                    OrderedByRole = user.UserRole,
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow
                };

                // The order is saved before the cart is cleared, so a failed save leaves the cart
                // as it was.
                await _orderRepository.AddAsync(order);
                await _orderRepository.SaveChangesAsync();

                // 8. Clear Cart
                await _cartRepository.ClearCartAsync(userId);

                // 9. Auto-upload order to FTP
                if (order.ApprovalStatus == "Approved")
                {
                    // The upload has its own try/catch, so an FTP failure does not undo or fail a
                    // saved order.
                    try
                    {
                        // Attaching the loaded user lets GenerateOrderCsvAsync fill the customer
                        // columns without another lookup, since it reloads only when FullName is
                        // empty.
                        order.User = user;
                        await UploadOrderToFtpAsync(order);
                    }
                    catch (Exception ex)
                    {
                        // Upload errors are only logged here; nothing records that the order file
                        // was not sent.
                        Console.WriteLine($"Failed to auto-upload order {order.OrderNumber} to FTP: {ex.Message}");
                    }
                }

                // 10. Prepare Response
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
                    PaymentId = order.PaymentId,
                    PaymentDate = order.PaymentDate,
                    OrderStatus = order.OrderStatus,
                    ApprovalStatus = order.ApprovalStatus,
                    Notes = order.Notes,
                    CustomerName = user.FullName ?? string.Empty,
                    TMName = salesExecutive?.FullName ?? string.Empty,
                    Items = orderItems,
                    ShippingAddress = new ShippingAddressDto
                    {
                        AddressId = shippingAddress.AddressId,
                        Street = shippingAddress.Street,
                        City = shippingAddress.City,
                        State = shippingAddress.State,
                        StateCode = shippingAddress.StateCode,
                        Pincode = shippingAddress.Pincode,
                        GstNumber = shippingAddress.GstNumber,
                        IsDefault = shippingAddress.IsDefault
                    },
                    CreatedAt = order.CreatedAt
                };

                // Send Email (best-effort)
                try
                {
                    if (user != null)
                    {
                        // The response built above is what the email receives, so it carries the
                        // same items, totals and address that the caller sees.
                        await _emailService.SendOrderSuccessEmailAsync(salesExecutive, user, response, null);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to send order success email: {ex.Message}");
                }

                // Reported as success even when the upload or the email failed.
                return (true, "Order placed successfully", response);
            }
            catch (Exception ex)
            {
                // Exceptions raised after SaveChangesAsync, such as one from ClearCartAsync, also
                // end up here, at which point the order row already exists.
                return (false, $"Error placing order: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Loads the order with details and returns it only to its owner.
        /// </summary>
        public async Task<(bool Success, string Message, OrderResponseDto? Order)> GetOrderByIdAsync(Guid orderId, Guid userId)
        {
            try
            {
                var order = await _orderRepository.GetOrderWithDetailsAsync(orderId);
                if (order == null) return (false, "Order not found", null);
                // A user asking for someone else's order gets a distinct message and no order
                // data.
                if (order.UserId != userId) return (false, "Unauthorized access to order", null);

                var orderDto = MapToOrderResponseDto(order);
                return (true, "Order retrieved successfully", orderDto);
            }
            catch (Exception ex)
            {
                return (false, $"Error retrieving order: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Same ownership rule as GetOrderByIdAsync, but the order is found by its order number.
        /// </summary>
        public async Task<(bool Success, string Message, OrderResponseDto? Order)> GetOrderByNumberAsync(string orderNumber, Guid userId)
        {
            try
            {
                var order = await _orderRepository.GetByOrderNumberAsync(orderNumber);
                if (order == null) return (false, "Order not found", null);
                if (order.UserId != userId) return (false, "Unauthorized access to order", null);

                var orderDto = MapToOrderResponseDto(order);
                return (true, "Order retrieved successfully", orderDto);
            }
            catch (Exception ex)
            {
                return (false, $"Error retrieving order: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Each order goes through MapToOrderResponseDto; on error the list is empty rather than
        /// null, so callers can iterate the result without a null check.
        /// </summary>
        public async Task<(bool Success, string Message, List<OrderResponseDto> Orders)> GetUserOrdersAsync(Guid userId)
        {
            try
            {
                var orders = await _orderRepository.GetOrdersByUserIdAsync(userId);
                var orderDtos = orders.Select(MapToOrderResponseDto).ToList();
                return (true, "Orders retrieved successfully", orderDtos);
            }
            catch (Exception ex)
            {
                return (false, $"Error retrieving orders: {ex.Message}", new List<OrderResponseDto>());
            }
        }

        /// <summary>
        /// The optional executive id is handed to the repository unchanged; how it narrows the list
        /// is decided there.
        /// </summary>
        public async Task<(bool Success, string Message, List<OrderResponseDto> Orders)> GetPendingApprovalOrdersAsync(Guid? salesExecutiveId = null)
        {
            try
            {
                var orders = await _orderRepository.GetPendingApprovalOrdersAsync(salesExecutiveId);
                var orderDtos = orders.Select(MapToOrderResponseDto).ToList();
                return (true, "Pending orders retrieved successfully", orderDtos);
            }
            catch (Exception ex)
            {
                return (false, $"Error retrieving pending orders: {ex.Message}", new List<OrderResponseDto>());
            }
        }

        /// <summary>
        /// daysOld and the executive id are passed straight to the repository, which picks the
        /// orders; this method only maps them.
        /// </summary>
        public async Task<(bool Success, string Message, List<OrderResponseDto> Orders)> GetOldPendingApprovalOrdersAsync(int daysOld, Guid? salesExecutiveId = null)
        {
            try
            {
                var orders = await _orderRepository.GetOldPendingApprovalOrdersAsync(daysOld, salesExecutiveId);
                var orderDtos = orders.Select(MapToOrderResponseDto).ToList();
                return (true, "Old pending orders retrieved successfully", orderDtos);
            }
            catch (Exception ex)
            {
                return (false, $"Error retrieving old pending orders: {ex.Message}", new List<OrderResponseDto>());
            }
        }

        /// <summary>
        /// Approves a pending order through the repository, then sends email, SMS and the FTP
        /// upload, each in its own try/catch so one failure does not stop the others.
        /// </summary>
        public async Task<(bool Success, string Message)> ApproveOrderAsync(Guid orderId, Guid approvedBy)
        {
            try
            {
                var order = await _orderRepository.GetOrderWithDetailsAsync(orderId);
                if (order == null) return (false, "Order not found");
                // Only orders still "Pending" can be approved; otherwise the message shows the
                // current status in lower case, e.g. "Order is already rejected".
                if (order.ApprovalStatus != "Pending") return (false, $"Order is already {order.ApprovalStatus.ToLower()}");

                // The approval itself is done by the repository; a false result skips every
                // notification and returns "Failed to approve order".
                var result = await _orderRepository.ApproveOrderAsync(orderId, approvedBy);
                
                // The customer and their executive come from the order loaded before the approval
                // call, through the User and CreatedBySalesExecutive navigation properties.
                var doctor = order.User;
                var salesExecutive = doctor?.CreatedBySalesExecutive;

                if (result)
                {
                    try
                    {
                        // Mapped from the order object read before the repository approved it.
                        var orderResponse = MapToOrderResponseDto(order);
                        if (doctor != null)
                        {
                            await _emailService.SendOrderApprovedEmailAsync(salesExecutive, doctor, orderResponse, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to send order approval email: {ex.Message}");
                    }

                    try
                    {
                        // SMS goes out only when the customer has a mobile number; without one,
                        // the executive gets no SMS either.
                        if (doctor != null && !string.IsNullOrEmpty(doctor.MobileNumber))
                        {
                            var contactNumber = salesExecutive?.MobileNumber;
                            // The executive's number is sent as the contact number, or an empty
                            // string when there is no executive or number.
                            await _smsService.SendOrderConfirmationSmsAsync(doctor.MobileNumber, order.OrderNumber, order.TotalAmount, contactNumber ?? "");

                            if (!string.IsNullOrEmpty(contactNumber))
                            {
                                // The executive receives the same confirmation, with their own
                                // number as the contact.
                                await _smsService.SendOrderConfirmationSmsAsync(contactNumber, order.OrderNumber, order.TotalAmount, contactNumber);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to send order approval SMS: {ex.Message}");
                    }

                    try
                    {
                        // Sends the order file once approved; UploadOrderToFtpAsync rethrows, so
                        // the error is caught and logged here.
                        await UploadOrderToFtpAsync(order);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to auto-upload order {order.OrderNumber} to FTP: {ex.Message}");
                    }

                    // Success is reported once the repository approved the order, whatever
                    // happened to email, SMS or FTP.
                    return (true, "Order approved successfully");
                }
                return (false, "Failed to approve order");
            }
            catch (Exception ex)
            {
                return (false, $"Error approving order: {ex.Message}");
            }
        }

        /// <summary>
        /// Rejects only orders still pending approval; the reason and the rejecting user go to the
        /// repository.
        /// </summary>
        public async Task<(bool Success, string Message)> RejectOrderAsync(Guid orderId, Guid rejectedBy, string rejectionReason)
        {
            try
            {
                var order = await _orderRepository.GetOrderWithDetailsAsync(orderId);
                if (order == null) return (false, "Order not found");
                // An already approved or rejected order cannot be rejected again; the message
                // names its current status.
                if (order.ApprovalStatus != "Pending") return (false, $"Order is already {order.ApprovalStatus.ToLower()}");

                var result = await _orderRepository.RejectOrderAsync(orderId, rejectedBy, rejectionReason);
                return result ? (true, "Order rejected successfully") : (false, "Failed to reject order");
            }
            catch (Exception ex)
            {
                return (false, $"Error rejecting order: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Sets OrderStatus on approved orders only; any status string is passed to the repository
        /// as given.
        /// </summary>
        public async Task<(bool Success, string Message)> UpdateOrderStatusAsync(Guid orderId, string orderStatus)
        {
            try
            {
                var order = await _orderRepository.GetOrderWithDetailsAsync(orderId);
                if (order == null) return (false, "Order not found");
                if (order.ApprovalStatus != "Approved")
                    return (false, "Order must be approved before status can be updated");

                var result = await _orderRepository.UpdateOrderStatusAsync(orderId, orderStatus);
                return result ? (true, "Order status updated successfully") : (false, "Failed to update order status");
            }
            catch (Exception ex)
            {
                return (false, $"Error updating order status: {ex.Message}");
            }
        }

        /// <summary>
        /// Updates payment status through the repository with no check of the order's current
        /// state; SMS and the repeat order follow only for "Paid" or "Completed", compared
        /// case-insensitively.
        /// </summary>
        public async Task<(bool Success, string Message)> UpdatePaymentStatusAsync(Guid orderId, string paymentStatus, string? paymentId = null)
        {
            try
            {
                var order = await _orderRepository.GetOrderWithDetailsAsync(orderId);
                if (order == null) return (false, "Order not found");
                
                var result = await _orderRepository.UpdatePaymentStatusAsync(orderId, paymentStatus, paymentId);
                
                if (result)
                {
                    // Send SMS notification for payment completion (best-effort)
                    if (paymentStatus.Equals("Paid", StringComparison.OrdinalIgnoreCase) || 
                        paymentStatus.Equals("Completed", StringComparison.OrdinalIgnoreCase))
                    {
                        // The SMS has its own try/catch, so a failed message does not stop the
                        // repeat-order step below.
                        try
                        {
                            var doctor = order.User;
                            if (doctor != null && !string.IsNullOrEmpty(doctor.MobileNumber))
                            {
                                // The amount in the SMS is the order's TotalAmount, not the amount
                                // just paid.
                                await _smsService.SendPaymentReceivedSmsAsync(doctor.MobileNumber, order.TotalAmount, order.OrderNumber);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Failed to send payment SMS: {ex.Message}");
                        }

                        // Auto-generate new order if conditions are met
                        try
                        {
                            // The customer is loaded again here, so the checks below see current
                            // documents and license date.
                            var user = await _customerRepository.GetByIdAsync(order.UserId);
                            if (user != null)
                            {
                                // A repeat order needs documents on file, no other unpaid orders
                                // (the current order is passed so the repository can set it aside)
                                // and a license that has not expired.
                                var allDocumentsUploaded = AreAllDocumentsUploaded(user);
                                var hasPending = await _orderRepository.HasPendingPaymentsAsync(order.UserId, order.OrderId);
                                // A license with no valid-until date counts as not expired;
                                // otherwise it is compared with the current UTC time.
                                var licenseExpired = user.LicenseValidDate.HasValue && user.LicenseValidDate.Value < DateTime.UtcNow;

                                // Exact, case-sensitive match: only CustomerType "Doctor" skips
                                // the license check.
                                if (user.CustomerType == "Doctor")
                                {
                                    licenseExpired = false;
                                }

                                // When all three conditions hold, a new pending order is built
                                // from the paid order's items; otherwise the customer gets an
                                // email with the reason.
                                if (allDocumentsUploaded && !hasPending && !licenseExpired)
                                {
                                    string? divCode = null;
                                    // The division code is the part of the old order number before
                                    // its first dash, e.g. "ABC-0042" gives "ABC"; a number
                                    // without a dash passes null.
                                    if (order.OrderNumber != null && order.OrderNumber.Contains('-'))
                                    {
                                        divCode = order.OrderNumber.Split('-')[0];
                                    }
                                    // If no order number comes back, no order is created and no
                                    // email is sent for this case.
                                    var newOrderNumber = await _orderRepository.GenerateOrderNumberAsync(divCode);
                                    if (!string.IsNullOrEmpty(newOrderNumber))
                                    {
                                        // By default the new order copies the old items and totals
                                        // unchanged.
                                        var newCartDetails = order.CartDetails;
                                        var newTotalAmount = order.TotalAmount;
                                        var newDiscountAmount = order.DiscountAmount;

                                        if (!string.IsNullOrEmpty(order.CartDetails))
                                        {
                                            var cartItems = JsonSerializer.Deserialize<List<OrderItemDto>>(order.CartDetails);
                                            if (cartItems != null)
                                            {
                                                bool isModified = false;
                                                foreach (var item in cartItems)
                                                {
                                                    // Items ordered as "Self" (trimmed, any case) are
                                                    // switched to "CNF" for the repeat order; other
                                                    // items are copied as they are.
                                                    if (item.OrderBySelfCnf?.Trim().Equals("Self", StringComparison.OrdinalIgnoreCase) == true)
                                                    {
                                                        item.OrderBySelfCnf = "CNF";
                                                        isModified = true;
                                                        // A switched item with quantity 1 is raised to the
                                                        // product's MOQ. Example: MOQ 10, Price 200,
                                                        // DiscountedPrice 180 gives Quantity 10 and
                                                        // TotalPrice 1800.
                                                        if (item.Quantity == 1)
                                                        {
                                                            var productResult = await _productService.GetProductByIdAsync(item.ProductId);
                                                            if (productResult.Success && productResult.Product != null)
                                                            {
                                                                item.Quantity = productResult.Product.MOQ;
                                                                // A null or zero DiscountedPrice fails the
                                                                // comparison, so the list price is used instead.
                                                                var effectivePrice = item.DiscountedPrice > 0 ? item.DiscountedPrice.Value : item.Price;
                                                                item.TotalPrice = item.Quantity * effectivePrice;
                                                            }
                                                        }
                                                    }
                                                }

                                                // Totals are recomputed only when an item changed;
                                                // otherwise the old order's TotalAmount and
                                                // DiscountAmount are reused as they are.
                                                if (isModified)
                                                {
                                                    newCartDetails = JsonSerializer.Serialize(cartItems);
                                                    newTotalAmount = cartItems.Sum(x => x.TotalPrice);
                                                    // Discount per item is list price times quantity
                                                    // minus TotalPrice, counted only for items that have
                                                    // a DiscountPercentage.
                                                    newDiscountAmount = cartItems.Sum(x => x.DiscountPercentage.HasValue ? ((x.Price * x.Quantity) - x.TotalPrice) : 0);
                                                }
                                            }
                                        }

                                        // The repeat order starts unpaid and pending in every
                                        // status, has no PaymentId or PaymentDate, and is flagged
                                        // IsOrderAutoGenerated, which UpdateOrderQuantitiesAsync
                                        // requires before it allows edits.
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
                                            PaymentMethod = order.PaymentMethod,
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

                                        await _orderRepository.AddAsync(newOrder);
                                        // Saved at once, before the notifications below, so a
                                        // later failure does not remove the new order.
                                        await _orderRepository.SaveChangesAsync();

                                        // Looked up only for the email's TMName and recipient.
                                        User? salesExecutive = null;
                                        if (user.CreatedBySalesExecutiveId.HasValue)
                                        {
                                            salesExecutive = await _customerRepository.GetByIdAsync(user.CreatedBySalesExecutiveId.Value);
                                        }

                                        // Upload is tied to the approval status, like in
                                        // PlaceOrderAsync.
                                        if (newOrder.ApprovalStatus == "Approved")
                                        {
                                            try
                                            {
                                                newOrder.User = user;
                                                await UploadOrderToFtpAsync(newOrder);
                                            }
                                            catch (Exception ex)
                                            {
                                                Console.WriteLine($"Failed to auto-upload order {newOrder.OrderNumber} to FTP: {ex.Message}");
                                            }
                                        }

                                        // Items are read back from the stored CartDetails, so the
                                        // email shows exactly what was saved; a parse failure
                                        // leaves the list empty.
                                        var newOrderItems = new List<OrderItemDto>();
                                        if (!string.IsNullOrEmpty(newOrder.CartDetails))
                                        {
                                            try
                                            {
                                                newOrderItems = JsonSerializer.Deserialize<List<OrderItemDto>>(newOrder.CartDetails) ?? new List<OrderItemDto>();
                                            }
                                            catch (Exception ex)
                                            {
                                                Console.WriteLine($"Failed to deserialize cart details for order {newOrder.OrderNumber}: {ex.Message}");
                                            }
                                        }

                                        // Built separately from MapToOrderResponseDto and leaves
                                        // ShippingAddress unset.
                                        var newOrderResponse = new OrderResponseDto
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
                                            PaymentId = newOrder.PaymentId,
                                            PaymentDate = newOrder.PaymentDate,
                                            OrderStatus = newOrder.OrderStatus,
                                            ApprovalStatus = newOrder.ApprovalStatus,
                                            Notes = newOrder.Notes,
                                            CustomerName = user?.FullName ?? string.Empty,
                                            TMName = salesExecutive?.FullName ?? string.Empty,
                                            Items = newOrderItems,
                                            CreatedAt = newOrder.CreatedAt
                                        };

                                        // The email depends on the new order's approval status: a
                                        // success email for approved orders, a pending-approval
                                        // email otherwise.
                                        try
                                        {
                                            if (user != null)
                                            {
                                                if (newOrder.ApprovalStatus == "Approved")
                                                {
                                                    await _emailService.SendOrderSuccessEmailAsync(salesExecutive, user, newOrderResponse, null);
                                                }
                                                else
                                                {
                                                    await _emailService.SendOrderPendingApprovalEmailAsync(salesExecutive, user, newOrderResponse, null);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Console.WriteLine($"Failed to send order success email: {ex.Message}");
                                        }
                                    }
                                }
                                else
                                {
                                    // Only one reason is given, in a fixed order: missing
                                    // documents first, then expired license, then other pending
                                    // payments. Example: documents missing and license expired
                                    // gives "Required documents are missing."
                                    var failureReason = !allDocumentsUploaded ? "Required documents are missing." : (licenseExpired ? "Drug license has expired." : "User has other pending payments.");
                                    try
                                    {
                                        // The email cites the paid order's number, since no new
                                        // order exists.
                                        await _emailService.SendAutoOrderGenerationFailedEmailAsync(user, failureReason, order.OrderNumber, null);
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine($"Failed to send auto order generation failure email: {ex.Message}");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the repeat-order step is only logged; the payment
                            // update has already succeeded and the method still reports success.
                            Console.WriteLine($"Failed to auto-generate new order on payment: {ex.Message}");
                        }
                    }
                    
                    return (true, "Payment status updated successfully");
                }
                return (false, "Failed to update payment status");
            }
            catch (Exception ex)
            {
                return (false, $"Error updating payment status: {ex.Message}");
            }
        }

        /// <summary>
        /// Decides whether the customer has the documents needed for a repeat order, based on
        /// CustomerType.
        /// </summary>
        private bool AreAllDocumentsUploaded(User user)
        {
            // A null user is treated as missing documents.
            if (user == null) return false;

            // Trimmed and lowercased, so " Hospital " and "HOSPITAL" both match below.
            var type = user.CustomerType?.Trim().ToLower();

            // Doctor-pharmacy customers need both a drug license file and a signed agreement.
            if (type == "doctorpharmacy")
            {
                return !string.IsNullOrWhiteSpace(user.DrugLicenseFilePath) && 
                       !string.IsNullOrWhiteSpace(user.SignedAgreementFilePath);
            }

            // Hospitals need the same two files as doctor-pharmacy customers.
            if (type == "hospital")
            {
                return !string.IsNullOrWhiteSpace(user.DrugLicenseFilePath) && 
                       !string.IsNullOrWhiteSpace(user.SignedAgreementFilePath);
            }

            // Every other type, including a null CustomerType, needs only the signed agreement.
            return !string.IsNullOrWhiteSpace(user.SignedAgreementFilePath);
        }

        /// <summary>
        /// Lists non-rejected orders and attaches each order's invoice PDF, if FTP has one, as
        /// Base64.
        /// </summary>
        public async Task<(bool Success, string Message, List<OrderResponseDto> Orders)> GetAllOrdersExcludingRejectedAsync(Guid? salesExecutiveId = null, OrderFilterDto? filter = null)
        {
            try
            {
                var orders = await _orderRepository.GetAllOrdersExcludingRejectedAsync(salesExecutiveId, filter);
                var orderDtos = orders.Select(MapToOrderResponseDto).ToList();

                // Download invoices from FTP
                var orderNumbers = orderDtos
                    .Where(x => !string.IsNullOrEmpty(x.OrderNumber))
                    .Select(x => x.OrderNumber + ".pdf")
                    .ToList();
                
                // One batch download for all listed orders; the result is a map keyed by file
                // name, e.g. "ABC-0042.pdf".
                var invoices = await _ftpService.DownloadFilesAsync(orderNumbers, "/Invoices");

                foreach (var order in orderDtos)
                {
                    var fileName = order.OrderNumber + ".pdf";
                    // Orders with no invoice on FTP keep InvoiceBase64 and InvoiceContentType
                    // unset, so the caller must allow for both cases.
                    if (invoices.TryGetValue(fileName, out var fileBytes))
                    {
                        // Base64 makes the payload about a third larger than the PDF bytes, and
                        // every listed order with an invoice is sent this way.
                        order.InvoiceBase64 = Convert.ToBase64String(fileBytes);
                        order.InvoiceContentType = "application/pdf";
                    }
                }

                return (true, "Orders retrieved successfully", orderDtos);
            }
            catch (Exception ex)
            {
                return (false, $"Error retrieving orders: {ex.Message}", new List<OrderResponseDto>());
            }
        }

        /// <summary>
        /// Like GetAllOrdersExcludingRejectedAsync, but for one page, with summary counts and the
        /// pending total taken from the same repository call.
        /// </summary>
        public async Task<(bool Success, string Message, PaginatedResultDto<OrderResponseDto>? Orders)> GetPaginatedOrdersAsync(Guid? salesExecutiveId = null, OrderFilterDto? filter = null)
        {
            try
            {
                // The tuple is unpacked by position, so this order must match the repository's
                // return order exactly.
                var (orders, totalCount, allOrdersCount, totalPendingAmount, pendingPaymentsCount, paidPaymentsCount, pendingApprovalCount) = await _orderRepository.GetPaginatedOrdersAsync(salesExecutiveId, filter);
                var orderDtos = orders.Select(MapToOrderResponseDto).ToList();

                // Download invoices from FTP
                var orderNumbers = orderDtos
                    .Where(x => !string.IsNullOrEmpty(x.OrderNumber))
                    .Select(x => x.OrderNumber + ".pdf")
                    .ToList();
                
                var invoices = await _ftpService.DownloadFilesAsync(orderNumbers, "/Invoices");

                foreach (var order in orderDtos)
                {
                    var fileName = order.OrderNumber + ".pdf";
                    if (invoices.TryGetValue(fileName, out var fileBytes))
                    {
                        order.InvoiceBase64 = Convert.ToBase64String(fileBytes);
                        order.InvoiceContentType = "application/pdf";
                    }
                }

                // PageNumber and PageSize echo the filter, or 1 and 10 when there is no filter;
                // they only describe the result and are not used to slice it here.
                var result = new PaginatedResultDto<OrderResponseDto>
                {
                    Items = orderDtos,
                    TotalCount = totalCount,
                    PageNumber = filter?.PageNumber ?? 1,
                    PageSize = filter?.PageSize ?? 10,
                    TotalPendingAmount = totalPendingAmount,
                    PendingPaymentsCount = pendingPaymentsCount,
                    PaidPaymentsCount = paidPaymentsCount,
                    PendingApprovalCount = pendingApprovalCount,
                    AllOrdersCount = allOrdersCount
                };

                return (true, "Orders retrieved successfully", result);
            }
            catch (Exception ex)
            {
                // On error an empty result object is returned rather than null, even though the
                // tuple type allows null.
                return (false, $"Error retrieving orders: {ex.Message}", new PaginatedResultDto<OrderResponseDto>());
            }
        }

        /// <summary>
        /// Converts a stored order into the response shape, parsing CartDetails and working out the
        /// time values.
        /// </summary>
        private OrderResponseDto MapToOrderResponseDto(Order order)
        {
            var items = new List<OrderItemDto>();
            // Missing CartDetails gives an empty item list, and malformed JSON is caught below
            // with the same result, so mapping never fails because of the items.
            if (!string.IsNullOrEmpty(order.CartDetails))
            {
                try
                {
                    items = JsonSerializer.Deserialize<List<OrderItemDto>>(order.CartDetails) ?? new List<OrderItemDto>();
                }
                catch
                {
                    items = new List<OrderItemDto>();
                }
            }

            // OrderFulFillBy defaults to "CNF" when empty. PendingSince is the whole number of
            // hours since creation, as a string, and only for pending orders; e.g. 50.7 hours
            // gives "50". OutstandingDays counts from approval when an approval date exists,
            // otherwise from creation; negative spans are clamped to 0.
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
                Notes = order.Notes,
                OrderFulFillBy = string.IsNullOrEmpty(order.OrderFulFillBy) ? "CNF" : order.OrderFulFillBy,
                CustomerName = order.User?.FullName ?? string.Empty,
                TMName = order.User?.CreatedBySalesExecutive?.FullName ?? string.Empty,
                PendingSince = order.ApprovalStatus == "Pending" ? Math.Max(0, Math.Floor((DateTime.UtcNow - order.CreatedAt).TotalHours)).ToString() : "",
                OutstandingDays = order.ApprovalStatus == "Approved" && order.ApprovedDate.HasValue ? Math.Max(0, (int)(DateTime.UtcNow - order.ApprovedDate.Value).TotalDays) : Math.Max(0, (int)(DateTime.UtcNow - order.CreatedAt).TotalDays),
                InvoiceFileName = order.OrderNumber + ".pdf",
                Items = items,
                LRNumber = order.LRNumber,
                DeliveryDate = order.DeliveryDate,
                ShippingAddress = order.ShippingAddress != null ? new ShippingAddressDto
                {
                    AddressId = order.ShippingAddress.AddressId,
                    Street = order.ShippingAddress.Street,
                    City = order.ShippingAddress.City,
                    State = order.ShippingAddress.State,
                    StateCode = order.ShippingAddress.StateCode,
                    Pincode = order.ShippingAddress.Pincode,
                    GstNumber = order.ShippingAddress.GstNumber,
                    IsDefault = order.ShippingAddress.IsDefault
                } : null,
                CreatedAt = order.CreatedAt,
                UpdatedAt = order.UpdatedAt,
                IsOrderAutoGenerated = order.IsOrderAutoGenerated,
                CcAvenueOrderId = order.CcAvenueOrderId,
                CcAvenueBankRefNo = order.CcAvenueBankRefNo
            };
        }

        /// <summary>
        /// Turns the repository's raw counts and sums into a dashboard with percentages, an average
        /// and day counts.
        /// </summary>
        public async Task<(bool Success, string Message, DoctorDashboardDto? Dashboard)> GetDoctorDashboardStatsAsync(Guid doctorId, string userName, DateTime? startDate = null, DateTime? endDate = null)
        {
            try
            {
                // Unpacked by position; adding or reordering values in the repository's tuple
                // means changing this line to match.
                var (totalOrders, inProgressOrders, deliveredOrders, pendingOrders, processingOrders, shippedOrders, pendingPaymentAmount, totalPaidAmount, lastOrderDate, lastPaymentDate, totalSpent, recentOrderNumber, recentOrderDate, pendingApprovalOrders, approvedOrders, rejectedOrders) = await _orderRepository.GetDoctorDashboardStatsAsync(doctorId, startDate, endDate);

                // Zero orders gives 0 instead of dividing by zero. Example: 3 delivered of 8 gives
                // 37.5, stored after rounding to one decimal.
                var deliveryPercentage = totalOrders > 0 ? ((decimal)deliveredOrders / totalOrders) * 100 : 0;
                var inProgressPercentage = totalOrders > 0 ? ((decimal)inProgressOrders / totalOrders) * 100 : 0;
                // Example: totalSpent 1000 over 3 orders gives 333.33 once rounded to two
                // decimals.
                var averageOrderValue = totalOrders > 0 ? totalSpent / totalOrders : 0;

                // Whole days, truncated; null when there has been no order, or no payment for the
                // next value.
                int? daysSinceLastBill = lastOrderDate.HasValue ? (int)(DateTime.UtcNow - lastOrderDate.Value).TotalDays : (int?)null;
                int? paymentPendingDays = lastPaymentDate.HasValue ? (int)(DateTime.UtcNow - lastPaymentDate.Value).TotalDays : (int?)null;

                var dashboard = new DoctorDashboardDto
                {
                    TotalOrders = totalOrders,
                    InProgressOrders = inProgressOrders,
                    DeliveredOrders = deliveredOrders,
                    PendingPayment = pendingPaymentAmount,
                    TotalPaid = totalPaidAmount,
                    LastBilledDate = lastOrderDate,
                    DaysSinceLastBill = daysSinceLastBill,
                    PaymentPendingDays = paymentPendingDays,
                    DeliveryPercentage = Math.Round(deliveryPercentage, 1),
                    InProgressPercentage = Math.Round(inProgressPercentage, 1),
                    TotalOrderValue = totalSpent,
                    AverageOrderValue = Math.Round(averageOrderValue, 2),
                    RecentOrderNumber = recentOrderNumber,
                    RecentOrderDate = recentOrderDate,
                    PendingApprovalOrders = pendingApprovalOrders,
                    ApprovedOrders = approvedOrders,
                    RejectedOrders = rejectedOrders,
                    OrderStatusSummary = new OrderStatusSummaryDto
                    {
                        Pending = pendingOrders,
                        Processing = processingOrders,
                        Shipped = shippedOrders,
                        Delivered = deliveredOrders
                    },
                    UserName = userName
                };

                return (true, "Dashboard statistics retrieved successfully", dashboard);
            }
            catch (Exception ex)
            {
                return (false, $"Error retrieving dashboard statistics: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Returns the invoice PDF for an order from FTP; every failure, missing or erroneous,
        /// becomes three nulls.
        /// </summary>
        public async Task<(byte[]? FileBytes, string? FileName, string? ContentType)> GetOrderInvoiceAsync(Guid orderId)
        {
            try
            {
                var order = await _orderRepository.GetByIdAsync(orderId);
                // An order without a number cannot have an invoice file, so it is treated as
                // missing.
                if (order == null || string.IsNullOrEmpty(order.OrderNumber))
                    return (null, null, null);

                var fileName = order.OrderNumber + ".pdf";
                // Fetched from "/Invoices" under "{OrderNumber}.pdf"; a null result is reported as
                // not found.
                var fileBytes = await _ftpService.DownloadFileAsync(fileName, "/Invoices");

                if (fileBytes == null) return (null, null, null);

                // Maps the file extension to a MIME type: ".pdf" gives "application/pdf", anything
                // else the generic binary type.
                var extension = Path.GetExtension(fileName).ToLowerInvariant();
                string contentType = extension switch
                {
                    ".pdf" => "application/pdf",
                    _ => "application/octet-stream"
                };

                return (fileBytes, fileName, contentType);
            }
            catch (Exception)
            {
                // Exceptions are swallowed, so a caller cannot tell a download error from a
                // missing invoice.
                return (null, null, null);
            }
        }

        /// <summary>
        /// Reads a pipe-separated payment file row by row. A row either adds a part payment or
        /// completes the order, which then goes through the same SMS and repeat-order logic as
        /// UpdatePaymentStatusAsync. Rows fail one by one and the loop goes on.
        /// </summary>
        public async Task<(bool Success, string Message)> ImportPaymentsFromCsvAsync(Stream fileStream, Guid adminUserId)
        {
            try
            {
                using (var reader = new StreamReader(fileStream))
                {
                    var headerLine = await reader.ReadLineAsync();
                    // The header check is loose: the lowercased header only has to contain "order
                    // id" and "date" somewhere, and column order is not checked.
                    if (string.IsNullOrWhiteSpace(headerLine) || !headerLine.ToLower().Contains("order id") || !headerLine.ToLower().Contains("date"))
                    {
                        return (false, "Invalid CSV header format. Expected header: Order ID|Date|Amount Received|Remarks (using | as separator)");
                    }

                    int processedCount = 0;
                    int failedCount = 0;
                    var errorMessages = new List<string>();

                    // Each data row is handled on its own; a bad row adds to failedCount and an
                    // error message, then the loop moves on.
                    while (!reader.EndOfStream)
                    {
                        var line = await reader.ReadLineAsync();
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        // Columns: order number, date, amount; any later columns, such as remarks,
                        // are ignored.
                        var columns = line.Split('|');
                        // Fewer than three fields fails the row, and the whole line goes into the
                        // error list.
                        if (columns.Length < 3)
                        {
                            failedCount++;
                            errorMessages.Add($"Invalid format at line: {line}");
                            continue;
                        }

                        var orderNumber = columns[0].Trim();
                        var dateStr = columns[1].Trim();
                        // Stays null when the date column is empty or cannot be parsed.
                        var paymentDate = (DateTime?)null;

                        if (!string.IsNullOrWhiteSpace(dateStr))
                        {
                            // The exact formats are tried first. A date such as "03-04-2024" fits
                            // dd-MM-yyyy, which comes before MM-dd-yyyy in the list, so it reads
                            // as 3 April; "01/02/2024" fits MM/dd/yyyy first and reads as 2
                            // January.
                            var formats = new[] { "dd-MM-yyyy", "MM/dd/yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "MM-dd-yyyy" };
                            if (DateTime.TryParseExact(dateStr, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate))
                            {
                                var now = DateTime.UtcNow;
                                // Only the calendar date is kept; the time of day is set to the
                                // current UTC time and the result is marked UTC.
                                paymentDate = new DateTime(parsedDate.Year, parsedDate.Month, parsedDate.Day, now.Hour, now.Minute, now.Second, DateTimeKind.Utc);
                            }
                            else if (DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime generalParsed))
                            {
                                // Fallback for any other layout the invariant culture accepts,
                                // with the same date-plus-current-time rule.
                                var now = DateTime.UtcNow;
                                paymentDate = new DateTime(generalParsed.Year, generalParsed.Month, generalParsed.Day, now.Hour, now.Minute, now.Second, DateTimeKind.Utc);
                            }
                        }

                        // An unknown order number fails the row without touching anything else.
                        var order = await _orderRepository.GetByOrderNumberAsync(orderNumber);
                        if (order == null)
                        {
                            failedCount++;
                            errorMessages.Add($"Order number {orderNumber} not found.");
                            continue;
                        }

                        // An amount received short of the pending amount is a part payment: it is
                        // added to the order, which stays pending for the rest
                        if (decimal.TryParse(columns[2].Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amountReceived)
                            && amountReceived < order.PendingAmount)
                        {
                            // Example: PendingAmount 1000 and 400 received gives PaidAmount up by
                            // 400 and PendingAmount 600. Payment status is unchanged, and no SMS
                            // or repeat order follows.
                            order.PaidAmount += amountReceived;
                            order.PendingAmount -= amountReceived;
                            // Without a parsed date, the part payment is stamped with the current
                            // UTC time.
                            order.PaymentDate = paymentDate ?? DateTime.UtcNow;
                            order.UpdatedAt = DateTime.UtcNow;
                            await _orderRepository.UpdateAsync(order);
                            // Part payments are saved one row at a time, unlike repeat orders,
                            // which are saved once after the loop.
                            await _orderRepository.SaveChangesAsync();
                            processedCount++;
                            continue;
                        }

                        // Reached when the amount does not parse or is at least the pending
                        // amount; the order is marked "Completed" and the amount read from the
                        // file is not passed on.
                        var result = await _orderRepository.UpdatePaymentStatusAsync(order.OrderId, "Completed", null, paymentDate);
                        if (!result)
                        {
                            failedCount++;
                            errorMessages.Add($"Failed to update payment status for {orderNumber}.");
                            continue;
                        }

                        // The customer is needed for the SMS, the document checks and the repeat
                        // order; if missing, the row counts as failed even though the payment is
                        // already marked completed.
                        var user = await _customerRepository.GetByIdAsync(order.UserId);
                        if (user == null)
                        {
                            failedCount++;
                            errorMessages.Add($"User not found for order {orderNumber}.");
                            continue;
                        }

                        // Send SMS notification for payment completion (best-effort)
                        try
                        {
                            if (!string.IsNullOrEmpty(user.MobileNumber))
                            {
                                // The SMS quotes the order's TotalAmount, as in
                                // UpdatePaymentStatusAsync.
                                await _smsService.SendPaymentReceivedSmsAsync(user.MobileNumber, order.TotalAmount, order.OrderNumber);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Failed to send payment SMS during CSV import: {ex.Message}");
                        }

                        // Auto-generate new order if conditions are met
                        var allDocumentsUploaded = AreAllDocumentsUploaded(user);
                        // Same conditions as in UpdatePaymentStatusAsync, including the
                        // exact-match "Doctor" license exemption below.
                        var hasPending = await _orderRepository.HasPendingPaymentsAsync(order.UserId, order.OrderId);
                        var licenseExpired = user.LicenseValidDate.HasValue && user.LicenseValidDate.Value < DateTime.UtcNow;

                        if (user.CustomerType == "Doctor")
                        {
                            licenseExpired = false;
                        }

                        // When a condition fails, the customer gets the reason by email and the
                        // row is counted as failed, although its payment update has already gone
                        // through.
                        if (!allDocumentsUploaded || hasPending || licenseExpired)
                        {
                            var failureReason = !allDocumentsUploaded ? "Required documents are missing." : (licenseExpired ? "Drug license has expired." : "User has other pending payments.");
                            try
                            {
                                await _emailService.SendAutoOrderGenerationFailedEmailAsync(user, failureReason, order.OrderNumber, null);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Failed to send auto order generation failure email: {ex.Message}");
                            }

                            failedCount++;
                            errorMessages.Add($"New order not generated for {orderNumber} - {failureReason}");
                            continue;
                        }

                        string? divCode = null;
                        if (order.OrderNumber != null && order.OrderNumber.Contains('-'))
                        {
                            divCode = order.OrderNumber.Split('-')[0];
                        }
                        // Division code from the part of the old number before the first dash, as
                        // in UpdatePaymentStatusAsync; an empty result fails the row.
                        var newOrderNumber = await _orderRepository.GenerateOrderNumberAsync(divCode);
                        if (string.IsNullOrEmpty(newOrderNumber))
                        {
                            failedCount++;
                            errorMessages.Add($"Failed to generate new order number for {orderNumber}.");
                            continue;
                        }

                        // Old items and totals are copied unless an item is switched below.
                        var newCartDetails = order.CartDetails;
                        var newTotalAmount = order.TotalAmount;
                        var newDiscountAmount = order.DiscountAmount;

                        if (!string.IsNullOrEmpty(order.CartDetails))
                        {
                            var cartItems = JsonSerializer.Deserialize<List<OrderItemDto>>(order.CartDetails);
                            if (cartItems != null)
                            {
                                bool isModified = false;
                                foreach (var item in cartItems)
                                {
                                    // Same rewrite as in UpdatePaymentStatusAsync: "Self" items
                                    // become "CNF", and a quantity of 1 is raised to the product's
                                    // MOQ.
                                    if (item.OrderBySelfCnf?.Trim().Equals("Self", StringComparison.OrdinalIgnoreCase) == true)
                                    {
                                        item.OrderBySelfCnf = "CNF";
                                        isModified = true;

                                        if (item.Quantity == 1)
                                        {
                                            var productResult = await _productService.GetProductByIdAsync(item.ProductId);
                                            if (productResult.Success && productResult.Product != null)
                                            {
                                                item.Quantity = productResult.Product.MOQ;
                                                // A null or zero DiscountedPrice falls back to the
                                                // list price.
                                                var effectivePrice = item.DiscountedPrice > 0 ? item.DiscountedPrice.Value : item.Price;
                                                item.TotalPrice = effectivePrice * item.Quantity;
                                            }
                                        }
                                    }
                                }

                                // Totals are recomputed only when at least one item changed.
                                if (isModified)
                                {
                                    newCartDetails = JsonSerializer.Serialize(cartItems);
                                    newTotalAmount = cartItems.Sum(x => x.TotalPrice);
                                    newDiscountAmount = cartItems.Sum(x => x.DiscountPercentage.HasValue ? ((x.Price * x.Quantity) - x.TotalPrice) : 0);
                                }
                            }
                        }

                        // Built with the same fields and pending statuses as the repeat order in
                        // UpdatePaymentStatusAsync.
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
                            PaymentMethod = order.PaymentMethod,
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

                        // Only added here; it is written by the single SaveChangesAsync after the
                        // loop, which runs because this row increments processedCount.
                        await _orderRepository.AddAsync(newOrder);

                        // Looked up only for the email's TMName and recipient.
                        User? salesExecutive = null;
                        if (user.CreatedBySalesExecutiveId.HasValue)
                        {
                            salesExecutive = await _customerRepository.GetByIdAsync(user.CreatedBySalesExecutiveId.Value);
                        }

                        // Upload depends on the approval status, like the other order-creation
                        // paths.
                        if (newOrder.ApprovalStatus == "Approved")
                        {
                            try
                            {
                                newOrder.User = user;
                                await UploadOrderToFtpAsync(newOrder);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Failed to auto-upload order {newOrder.OrderNumber} to FTP: {ex.Message}");
                            }
                        }

                        // Items are read from the new order's CartDetails, so the email lists the
                        // stored quantities and totals.
                        var newOrderItems = new List<OrderItemDto>();
                        if (!string.IsNullOrEmpty(newOrder.CartDetails))
                        {
                            try
                            {
                                newOrderItems = JsonSerializer.Deserialize<List<OrderItemDto>>(newOrder.CartDetails) ?? new List<OrderItemDto>();
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Failed to deserialize cart details for order {newOrder.OrderNumber}: {ex.Message}");
                            }
                        }

                        var newOrderResponse = new OrderResponseDto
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
                            PaymentId = newOrder.PaymentId,
                            PaymentDate = newOrder.PaymentDate,
                            OrderStatus = newOrder.OrderStatus,
                            ApprovalStatus = newOrder.ApprovalStatus,
                            Notes = newOrder.Notes,
                            CustomerName = user.FullName ?? string.Empty,
                            TMName = salesExecutive?.FullName ?? string.Empty,
                            Items = newOrderItems,
                            CreatedAt = newOrder.CreatedAt
                        };

                        // The email depends on the new order's approval status; failures are
                        // logged and do not fail the row.
                        try
                        {
                            if (newOrder.ApprovalStatus == "Approved")
                            {
                                await _emailService.SendOrderSuccessEmailAsync(salesExecutive, user, newOrderResponse, null);
                            }
                            else
                            {
                                await _emailService.SendOrderPendingApprovalEmailAsync(salesExecutive, user, newOrderResponse, null);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Failed to send order success email: {ex.Message}");
                        }

                        // Counts rows whose payment was completed and whose repeat order was
                        // created.
                        processedCount++;
                    }

                    if (processedCount > 0)
                    {
                        // A single save covers every repeat order added in the loop.
                        await _orderRepository.SaveChangesAsync();
                    }

                    // At most the first three errors are shown, with "..." added when there are
                    // more. Example: five errors gives three joined by "; " and then "...".
                    var resultMessage = $"Import completed. Successfully processed: {processedCount}, Failed: {failedCount}.";
                    if (errorMessages.Any())
                    {
                        resultMessage += $" Errors: {string.Join("; ", errorMessages.Take(3))}";
                        if (errorMessages.Count > 3) resultMessage += "...";
                    }

                    // The import counts as a success when at least one row was processed, even if
                    // others failed.
                    return (processedCount > 0, resultMessage);
                }
            }
            catch (Exception ex)
            {
                return (false, $"Error importing payments: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads a pipe-separated file of order number, LR number and delivery date, and marks each
        /// approved order as delivered.
        /// </summary>
        public async Task<(bool Success, string Message)> ImportDeliveriesFromCsvAsync(Stream fileStream, Guid adminUserId)
        {
            try
            {
                using (var reader = new StreamReader(fileStream))
                {
                    var headerLine = await reader.ReadLineAsync();
                    // The lowercased header must contain "ordernumber" and "lrnumber"; the date
                    // column name is not checked.
                    if (string.IsNullOrWhiteSpace(headerLine) || !headerLine.ToLower().Contains("ordernumber") || !headerLine.ToLower().Contains("lrnumber"))
                    {
                        return (false, "Invalid CSV header format. Expected header: OrderNumber|LRNumber|DeliveryDate (using | as separator)");
                    }

                    int processedCount = 0;
                    int failedCount = 0;
                    var errorMessages = new List<string>();

                    while (!reader.EndOfStream)
                    {
                        var line = await reader.ReadLineAsync();
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        var columns = line.Split('|');
                        // All three columns are required, although the date may be empty.
                        if (columns.Length < 3)
                        {
                            failedCount++;
                            errorMessages.Add($"Invalid format at line: {line}");
                            continue;
                        }

                        var orderNumber = columns[0].Trim();
                        var lrNumber = columns[1].Trim();
                        var dateStr = columns[2].Trim();
                        // Null when the date is empty or unparsable; that null is passed to the
                        // repository.
                        var deliveryDate = (DateTime?)null;

                        if (!string.IsNullOrWhiteSpace(dateStr))
                        {
                            // Same format list and order as the payment import, so ambiguous dates
                            // resolve the same way.
                            var formats = new[] { "dd-MM-yyyy", "MM/dd/yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "MM-dd-yyyy" };
                            if (DateTime.TryParseExact(dateStr, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate))
                            {
                                var nowTime = DateTime.UtcNow;
                                // The calendar date is kept and the current UTC time of day is
                                // used, marked as UTC.
                                deliveryDate = new DateTime(parsedDate.Year, parsedDate.Month, parsedDate.Day, nowTime.Hour, nowTime.Minute, nowTime.Second, DateTimeKind.Utc);
                            }
                            else if (DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime generalParsed))
                            {
                                var nowTime = DateTime.UtcNow;
                                deliveryDate = new DateTime(generalParsed.Year, generalParsed.Month, generalParsed.Day, nowTime.Hour, nowTime.Minute, nowTime.Second, DateTimeKind.Utc);
                            }
                        }

                        var order = await _orderRepository.GetByOrderNumberAsync(orderNumber);
                        if (order == null)
                        {
                            failedCount++;
                            errorMessages.Add($"Order number {orderNumber} not found.");
                            continue;
                        }

                        // Ensure the order is approved before marking as delivered
                        if (order.ApprovalStatus != "Approved")
                        {
                            // Unapproved orders are skipped and the message shows their current
                            // approval status.
                            failedCount++;
                            errorMessages.Add($"Order {orderNumber} is not approved. Current status: {order.ApprovalStatus}");
                            continue;
                        }

                        // Sets the order to "Delivered" with the LR number and date; the write is
                        // saved by the single SaveChangesAsync after the loop.
                        var result = await _orderRepository.UpdateDeliveryStatusAsync(order.OrderId, "Delivered", lrNumber, deliveryDate);
                        
                        if (result)
                        {
                            // Only rows the repository reports as updated are counted.
                            processedCount++;
                        }
                        else
                        {
                            failedCount++;
                            errorMessages.Add($"Failed to update delivery status for {orderNumber}.");
                        }
                    }

                    if (processedCount > 0)
                    {
                        // Runs only when at least one row was processed, since that is the only
                        // case with changes to write.
                        await _orderRepository.SaveChangesAsync();
                    }

                    var resultMessage = $"Import completed. Successfully processed: {processedCount}, Failed: {failedCount}.";
                    if (errorMessages.Any())
                    {
                        resultMessage += $" Errors: {string.Join("; ", errorMessages.Take(3))}";
                        if (errorMessages.Count > 3) resultMessage += "...";
                    }

                    // Same result rules as the payment import: success when any row was processed,
                    // and at most three errors shown.
                    return (processedCount > 0, resultMessage);
                }
            }
            catch (Exception ex)
            {
                return (false, $"Error importing deliveries: {ex.Message}");
            }
        }

        /// <summary>
        /// Escapes pipe characters in field values for the pipe-separated order CSV
        /// </summary>
        private string EscapeCsvField(string field)
        {
            // Null or empty gives an empty string. Line breaks are flattened as well, e.g.
            // "A|B\r\nC" becomes "A-B C", so a value cannot break a row of the file.
            if (string.IsNullOrEmpty(field))
                return "";
            
            // Replace pipe characters with dash
            return field.Replace("|", "-").Replace("\n", " ").Replace("\r", "").Trim();
        }

        /// <summary>
        /// Generates Order CSV content from order details
        /// Format: Header row, then one row per item
        /// </summary>
        private async Task<string> GenerateOrderCsvAsync(Order order)
        {
            // Builds the upload file: one fixed header and one row per CartDetails item, with the
            // customer columns repeated on each row.
            var csv = new StringBuilder();
            
            // Order CSV Header - Format: _id|division_code|customer_code|customer_id|cfa_code|product_code|product_name|FINAL_ORDER_QTY|product_price|batch_no|tm_inventory
            csv.AppendLine("_id|division_code|customer_code|customer_id|cfa_code|product_code|product_name|FINAL_ORDER_QTY|product_price|batch_no|tm_inventory");
            
            // Get user details if not already loaded
            if (string.IsNullOrEmpty(order.User?.FullName ?? "") && order.UserId != Guid.Empty)
            {
                // The user is reloaded only when the attached user is missing or has no FullName,
                // so callers that attach a loaded user avoid this query.
                var user = await _customerRepository.GetByIdAsync(order.UserId);
                if (user != null)
                {
                    order.User = user;
                }
            }
            
            // Process Cart Details (JSON) to get order items
            if (!string.IsNullOrEmpty(order.CartDetails))
            {
                // The case-insensitive option does not affect JsonElement.TryGetProperty, which is
                // case-sensitive, so each field below is tried under both PascalCase and camelCase
                // names.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var cartItems = JsonSerializer.Deserialize<List<JsonElement>>(order.CartDetails, options);
                
                if (cartItems != null)
                {
                    foreach (var item in cartItems)
                    {
                        // Extract product_id from JsonElement first
                        Guid productId = Guid.Empty;
                        // The product id may be a JSON string or another value that JsonElement
                        // can read as a Guid; if neither works it stays Guid.Empty.
                        if (item.TryGetProperty("ProductId", out var productIdEl) || item.TryGetProperty("productId", out productIdEl))
                        {
                            // Handle both string and Guid kinds
                            if (productIdEl.ValueKind == JsonValueKind.String && Guid.TryParse(productIdEl.GetString(), out var productIdGuid))
                            {
                                productId = productIdGuid;
                            }
                            else if (productIdEl.TryGetGuid(out var parsedGuid))
                            {
                                productId = parsedGuid;
                            }
                        }
                        
                        // Extract other item data
                        string productCode = "";
                        string productName = "";
                        int quantity = 0;
                        decimal price = 0;
                        string batchNo = "";
                        string tmInventory = "";
                        
                        if (item.TryGetProperty("ProductCode", out var productCodeEl) || item.TryGetProperty("productCode", out productCodeEl))
                        {
                            productCode = productCodeEl.GetString() ?? "";
                        }
                        if (item.TryGetProperty("ProductName", out var productNameEl) || item.TryGetProperty("productName", out productNameEl))
                        {
                            productName = productNameEl.GetString() ?? "";
                        }
                        if (item.TryGetProperty("Quantity", out var quantityEl) || item.TryGetProperty("quantity", out quantityEl))
                        {
                            // GetInt32 and GetDecimal throw on values that are not numbers; the
                            // exception leaves the method and is logged and rethrown by
                            // UploadOrderToFtpAsync.
                            quantity = quantityEl.GetInt32();
                        }
                        if (item.TryGetProperty("Price", out var priceEl) || item.TryGetProperty("price", out priceEl))
                        {
                            price = priceEl.GetDecimal();
                        }
                        if (item.TryGetProperty("BatchNo", out var batchNoEl) || item.TryGetProperty("batchNo", out batchNoEl))
                        {
                            batchNo = batchNoEl.GetString() ?? "";
                        }
                        if (item.TryGetProperty("OrderBySelfCnf", out var tmInvEl) || item.TryGetProperty("orderBySelfCnf", out tmInvEl))
                        {
                            // The tm_inventory column is filled from the item's OrderBySelfCnf
                            // value, e.g. "Self" or "CNF".
                            tmInventory = tmInvEl.GetString() ?? "";
                        }
                        
                        // Fetch product from database to get correct DivisionCode
                        string divisionCode = "";
                        // Each item with a known id costs one catalog lookup. The catalog's
                        // division code always replaces the empty default, and its product code
                        // replaces the snapshot's when non-empty. Items without an id keep an
                        // empty division code.
                        if (productId != Guid.Empty)
                        {
                            var productResult = await _productService.GetProductByIdAsync(productId);
                            if (productResult.Success && productResult.Product != null)
                            {
                                divisionCode = productResult.Product.DivisionCode ?? "";
                                
                                // Also sync ProductCode if available from product catalog
                                if (!string.IsNullOrEmpty(productResult.Product.ProductCode))
                                {
                                    productCode = productResult.Product.ProductCode;
                                }
                            }
                        }

                        // Write order item row with escaped values
                        csv.AppendLine($"{order?.OrderNumber}|" +
                                      $"{EscapeCsvField(divisionCode)}|" +
                                      $"{order?.User?.CustomerCode}|" +
                                      $"{order?.User?.UserId}|" +
                                      $"{order?.User?.CfaCode}|" +
                                      $"{productCode}|" +
                                      $"{EscapeCsvField(productName)}|" +
                                      $"{quantity}|" +
                                      $"{price}|" +
                                      $"{batchNo}|" +
                                      $"{tmInventory}");
                    }
                }
            }
            
            // Empty or null CartDetails produces a file with only the header line.
            return csv.ToString();
        }

        /// <summary>
        /// Auto-uploads order CSV to FTP using the same format as manual uploads
        /// </summary>
        private async Task UploadOrderToFtpAsync(Order order)
        {
            // Builds the order CSV and uploads it to "/Orders" as "Order_{OrderNumber}.csv".
            try
            {
                // Generate CSV content using the same format as manual upload
                var csvContent = await GenerateOrderCsvAsync(order);
                
                // Encoded as UTF-8 bytes for the FTP service.
                var bytes = Encoding.UTF8.GetBytes(csvContent);
                var fileName = $"Order_{order.OrderNumber}.csv";

                // A false result is only logged; unlike an exception, it does not reach the
                // caller.
                var success = await _ftpService.UploadFileAsync(bytes, fileName, "/Orders");
                if (success)
                {
                    Console.WriteLine($"Successfully auto-uploaded {fileName} to FTP");
                }
                else
                {
                    Console.WriteLine($"Failed to auto-upload {fileName} to FTP");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in UploadOrderToFtpAsync for order {order?.OrderNumber}: {ex.Message}");
                // Rethrown after logging, so each caller's own try/catch logs it again and carries
                // on.
                throw;
            }
        }

        public async Task<(bool Success, string Message)> UpdateOrderQuantitiesAsync(UpdateQuantityRequest request)
        {
            try
            {
                var order = await _orderRepository.GetOrderWithDetailsAsync(request.OrderId);
                if (order == null)
                {
                    return (false, "Order not found");
                }

                if (order.OrderStatus.ToLower() != "pending" || order.ApprovalStatus.ToLower() != "pending" || !order.IsOrderAutoGenerated)
                {
                    return (false, "Order is not eligible for quantity update");
                }

                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Read with case-insensitive names, unlike the other places that parse
                // CartDetails.
                var cartItems = JsonSerializer.Deserialize<List<OrderItemDto>>(order.CartDetails, options);
                // A JSON null gives this message; an empty array passes and yields zero totals.
                if (cartItems == null)
                {
                    return (false, "No items in order");
                }

                decimal newTotalAmount = 0;
                decimal newDiscountAmount = 0;

                foreach (var item in cartItems)
                {
                    // Items are matched by ProductId, first match only; items not in the request
                    // keep their quantity, and request entries for products not in the order are
                    // ignored.
                    var updateItem = request.Items.FirstOrDefault(x => x.ProductId == item.ProductId);
                    if (updateItem != null)
                    {
                        // Any failed check returns before the save, so quantities already changed
                        // on earlier items in memory are never written.
                        if (updateItem.Quantity <= 0)
                        {
                            return (false, $"Quantity for {item.ProductName} must be greater than 0");
                        }

                        var productResult = await _productService.GetProductByIdAsync(item.ProductId);
                        // When the catalog lookup fails, the MOQ and maximum checks are skipped
                        // and the requested quantity is still applied.
                        if (productResult.Success && productResult.Product != null)
                        {
                            var moq = productResult.Product.MOQ;
                            // MOQ rules apply only above 1. Example: MOQ 6 accepts 12 but refuses
                            // 14, since 14 % 6 = 2.
                            if (moq > 1 && updateItem.Quantity % moq != 0)
                            {
                                return (false, $"Quantity for {item.ProductName} must be a multiple of {moq}");
                            }

                            // Validate maximum order quantity per product
                            if (productResult.Product.MaxOrderQty.HasValue && updateItem.Quantity > productResult.Product.MaxOrderQty.Value)
                            {
                                // A quantity equal to MaxOrderQty is allowed; only larger values
                                // are refused.
                                return (false, $"Quantity for {item.ProductName} cannot exceed {productResult.Product.MaxOrderQty.Value}");
                            }
                        }

                        item.Quantity = updateItem.Quantity;
                        // A null or zero DiscountedPrice falls back to the list price. Example:
                        // DiscountedPrice 45 and quantity 12 gives TotalPrice 540.
                        var effectivePrice = item.DiscountedPrice > 0 ? item.DiscountedPrice.Value : item.Price;
                        item.TotalPrice = item.Quantity * effectivePrice;
                    }

                    // Totals cover every item, edited or not.
                    newTotalAmount += item.TotalPrice;
                    // Discount counts only items whose percentage is above zero, e.g. Price 50,
                    // quantity 12 and TotalPrice 540 adds 60.
                    if (item.DiscountPercentage.HasValue && item.DiscountPercentage.Value > 0)
                    {
                        newDiscountAmount += (item.Price * item.Quantity - item.TotalPrice);
                    }
                }

                // Upload the new proof file if provided, once the quantities have passed their checks;
                // the old one is deleted once the order is saved
                var oldProofFilePath = order.ProofFilePath;
                // The proof file is saved only after every quantity check has passed, so a refused
                // request stores no file.
                if (request.ProofFile != null && !string.IsNullOrEmpty(request.ProofFile.FileData))
                {
                    // Save the new file physically
                    var savedProofImgPath = await _fileService.SaveFileAsync(
                        request.ProofFile.FileData, 
                        request.ProofFile.FileName ?? $"order_{order.OrderNumber}_proof.pdf", 
                        request.ProofFile.FileType ?? "application/pdf", 
                        "");
                    
                    // The order now points at the new file; the old path was kept above so the
                    // file can be deleted after the save.
                    order.ProofFilePath = savedProofImgPath;
                }
                else
                {
                    // Without a proof file nothing is saved, even when all quantities are valid.
                    return (false, "Proof file is required when updating quantities.");
                }

                order.CartDetails = JsonSerializer.Serialize(cartItems);
                order.TotalAmount = newTotalAmount;
                order.DiscountAmount = newDiscountAmount;
                
                // Money already paid is kept. Example: total now 1200 with 300 paid gives
                // PendingAmount 900.
                order.PendingAmount = order.TotalAmount - order.PaidAmount;
                

                order.UpdatedAt = DateTime.UtcNow;

                await _orderRepository.UpdateAsync(order);
                // Saved before the old file is deleted, so the stored order always points at a
                // file that still exists.
                await _orderRepository.SaveChangesAsync();

                // Delete old physical file if it exists
                if (!string.IsNullOrEmpty(oldProofFilePath))
                {
                    // Deleted only when the order had a proof file before this edit.
                    await _fileService.DeleteFileAsync(oldProofFilePath);
                }

                return (true, "Order quantities updated successfully");
            }
            catch (Exception ex)
            {
                // Errors from the proof-file save or deletion also end here; by the time the
                // deletion runs, the order has already been saved.
                return (false, $"Error updating order quantity: {ex.Message}");
            }
        }
    }
}
