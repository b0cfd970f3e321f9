/*
 * Cart operations for a signed-in user: add a product, change or remove a line, clear the cart,
 * count the lines and total the cart. Each method catches any exception, logs it through the error
 * logger under its own name and returns a failed result tuple instead of throwing. Prices are
 * copied from the product into the cart line when it is added, and totals use those copies, not
 * current product prices. Ownership is checked by comparing the line's UserId with the caller's
 * id.
 */
using DorveLia_DataAccess.Repositories;
using DorveLia_DataAccess.ErrorLogging;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using ObneVex.Interfaces;

namespace ObneVex.Services
{
    public class CartService : ICartService
    {
        private readonly ICartRepository _cartRepository;
        private readonly IProductRepository _productRepository;
        private readonly IErrorLogger _errorLogger;

        public CartService(
            ICartRepository cartRepository,
            IProductRepository productRepository,
            IErrorLogger errorLogger)
        {
            _cartRepository = cartRepository;
            _productRepository = productRepository;
            _errorLogger = errorLogger;
        }

        /// <summary>
        /// Rejects zero or negative quantities and unknown products before touching the cart. A
        /// line of 3 plus an add of 2 becomes 5.
        /// </summary>
        public async Task<(bool Success, string Message, CartItemDto? CartItem)> AddToCartAsync(Guid userId, AddToCartDto dto)
        {
            try
            {
                if (dto.Quantity <= 0)
                {
                    return (false, "Quantity must be greater than zero", null);
                }

                var product = await _productRepository.GetByIdAsync(dto.ProductId);
                if (product == null)
                {
                    return (false, "Product not found", null);
                }

                // The same product again raises the quantity of its line
                var cartItem = (await _cartRepository.GetCartItemsByUserIdAsync(userId))
                    .FirstOrDefault(c => c.ProductId == dto.ProductId);
                if (cartItem == null)
                {
                    cartItem = new Cart
                    {
                        CartId = Guid.NewGuid(),
                        UserId = userId,
                        ProductId = product.ProductId,
                        Quantity = dto.Quantity,
                        CreatedAt = DateTime.UtcNow
                    };
                    // Price and discount are filled below, on this same object, before the save,
                    // so new lines and merged lines both receive them.
                    await _cartRepository.AddAsync(cartItem);
                }
                else
                {
                    // The existing line keeps its CartId and CreatedAt. Only the quantity and
                    // UpdatedAt change here, plus the prices set below.
                    cartItem.Quantity += dto.Quantity;
                    cartItem.UpdatedAt = DateTime.UtcNow;
                }

                // Attaching the product lets MapToCartItemDto fill the name, image and MOQ. The
                // prices are copied again, so a merged line takes the product's current price and
                // discount, not those from when it was first added.
                cartItem.Product = product;
                cartItem.Price = product.Price;
                cartItem.DiscountPercentage = product.DiscountPercentage;
                cartItem.DiscountedPrice = product.DiscountedPrice;

                // One save covers either the insert or the quantity change, together with the
                // price update.
                await _cartRepository.SaveChangesAsync();

                return (true, "Product added to cart successfully", MapToCartItemDto(cartItem));
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "AddToCartAsync");
                return (false, "An error occurred while adding the product to the cart", null);
            }
        }

        /// <summary>
        /// A line belonging to another user gets the same "not found" reply as a missing line, so
        /// the caller cannot tell the two apart.
        /// </summary>
        public async Task<(bool Success, string Message)> RemoveFromCartAsync(Guid userId, Guid cartId)
        {
            try
            {
                var cartItem = await _cartRepository.GetByIdAsync(cartId);
                if (cartItem == null || cartItem.UserId != userId)
                {
                    return (false, "Cart item not found");
                }

                await _cartRepository.RemoveAsync(cartItem);
                await _cartRepository.SaveChangesAsync();

                return (true, "Item removed from cart successfully");
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "RemoveFromCartAsync");
                return (false, "An error occurred while removing the item from the cart");
            }
        }

        /// <summary>
        /// Sums over the stored lines. With price 100, discounted price 90 and quantity 2, SubTotal
        /// gets 200, TotalAmount 180 and DiscountAmount 20. A line with no discounted price adds no
        /// discount. An empty cart returns success with no items and all totals zero.
        /// </summary>
        public async Task<(bool Success, string Message, CartDetailsDto? CartDetails)> GetCartDetailsAsync(Guid userId)
        {
            try
            {
                var cartItems = await _cartRepository.GetCartItemsByUserIdAsync(userId);

                var details = new CartDetailsDto();
                foreach (var cartItem in cartItems)
                {
                    var itemDto = MapToCartItemDto(cartItem);
                    var itemSubTotal = cartItem.Price * cartItem.Quantity;

                    details.Items.Add(itemDto);
                    details.SubTotal += itemSubTotal;
                    details.DiscountAmount += itemSubTotal - itemDto.TotalPrice;
                    details.TotalAmount += itemDto.TotalPrice;
                }
                // Counts lines, not units: two lines of quantity 5 each give 2.
                details.TotalItems = details.Items.Count;

                return (true, "Cart retrieved successfully", details);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetCartDetailsAsync");
                return (false, "An error occurred while retrieving the cart", null);
            }
        }

        /// <summary>
        /// Sets the quantity outright instead of adding to it. The copied prices stay as they were,
        /// so the line keeps the price from when it was last added.
        /// </summary>
        public async Task<(bool Success, string Message, CartItemDto? CartItem)> UpdateCartItemAsync(Guid userId, UpdateCartDto dto)
        {
            try
            {
                if (dto.Quantity <= 0)
                {
                    return (false, "Quantity must be greater than zero", null);
                }

                // Same ownership rule as removal: another user's line reads as not found.
                var cartItem = await _cartRepository.GetByIdAsync(dto.CartId);
                if (cartItem == null || cartItem.UserId != userId)
                {
                    return (false, "Cart item not found", null);
                }

                cartItem.Quantity = dto.Quantity;
                cartItem.UpdatedAt = DateTime.UtcNow;
                await _cartRepository.SaveChangesAsync();

                return (true, "Cart updated successfully", MapToCartItemDto(cartItem));
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "UpdateCartItemAsync");
                return (false, "An error occurred while updating the cart", null);
            }
        }

        /// <summary>
        /// Deletion and persisting are left to the repository. No SaveChangesAsync is called here,
        /// and an empty cart still reports success.
        /// </summary>
        public async Task<(bool Success, string Message)> ClearCartAsync(Guid userId)
        {
            try
            {
                await _cartRepository.ClearCartAsync(userId);
                return (true, "Cart cleared successfully");
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "ClearCartAsync");
                return (false, "An error occurred while clearing the cart");
            }
        }

        /// <summary>
        /// Counts lines, like TotalItems, so quantities are not added up. On error the count is 0
        /// and Success is false.
        /// </summary>
        public async Task<(bool Success, string Message, int Count)> GetCartItemCountAsync(Guid userId)
        {
            try
            {
                var cartItems = await _cartRepository.GetCartItemsByUserIdAsync(userId);
                return (true, "Cart count retrieved successfully", cartItems.Count());
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetCartItemCountAsync");
                return (false, "An error occurred while retrieving the cart count", 0);
            }
        }

        /// <summary>
        /// TotalPrice is DiscountedPrice when set, otherwise Price, times the quantity: discounted
        /// 90, price 100 and quantity 3 give 270. Without a loaded Product, the name becomes empty
        /// and MOQ becomes 0.
        /// </summary>
        private CartItemDto MapToCartItemDto(Cart cartItem)
        {
            return new CartItemDto
            {
                CartId = cartItem.CartId,
                ProductId = cartItem.ProductId,
                ProductName = cartItem.Product?.Name ?? string.Empty,
                ImageUrl = cartItem.Product?.ImageUrl,
                MOQ = cartItem.Product?.MOQ ?? 0,
                Quantity = cartItem.Quantity,
                Price = cartItem.Price,
                DiscountPercentage = cartItem.DiscountPercentage,
                DiscountedPrice = cartItem.DiscountedPrice,
                TotalPrice = (cartItem.DiscountedPrice ?? cartItem.Price) * cartItem.Quantity
            };
        }
    }
}
