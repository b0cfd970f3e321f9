/*
 * Manages products: it creates, updates, soft-deletes and reads them, and returns (Success,
 * Message, payload) tuples instead of throwing. Each public method catches any exception, logs it
 * with the method's name through the error logger, and returns a failure tuple with a general
 * message. Writes follow the same steps: fetch or build the entity, change it, pass it to the
 * repository, then call SaveChangesAsync. Create and update work out the discounted price from
 * price and percentage with the same rounding. The inventory read gets employee codes from the
 * user repository, uses them to ask the product repository for batch stock, and sends every result
 * through the one private mapper.
 */
using DorveLia_DataAccess.Repositories;
using DorveLia_DataAccess.ErrorLogging;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using ObneVex.Interfaces;

namespace ObneVex.Services
{
    public class ProductService : IProductService
    {
        private readonly IProductRepository _productRepository;
        private readonly IUserRepository _userRepository;
        private readonly IErrorLogger _errorLogger;

        /// <summary>
        /// Dependencies are stored exactly as injected, with no null checks, so a missing
        /// registration shows up only when a method first uses that repository or logger.
        /// </summary>
        public ProductService(
            IProductRepository productRepository, 
            IUserRepository userRepository,
            IErrorLogger errorLogger)
        {
            _productRepository = productRepository;
            _userRepository = userRepository;
            _errorLogger = errorLogger;
        }

        public async Task<(bool Success, string Message, ProductResponseDto? Product)> CreateProductAsync(CreateProductDto dto)
        {
            try
            {
                // Validate MaxOrderQty must be >= MOQ if provided
                if (dto.MaxOrderQty.HasValue && dto.MaxOrderQty.Value < dto.MOQ)
                {
                    return (false, "Max Order Quantity must be greater than or equal to MOQ", null);
                }

                // Calculate DiscountedPrice if DiscountPercentage is provided
                decimal? discountedPrice = null;
                // A null or zero percentage leaves DiscountedPrice null rather than equal to
                // Price. Example: Price 199 at 15% gives 29.85 off, so 169.15, which rounds to
                // 169.
                if (dto.DiscountPercentage.HasValue && dto.DiscountPercentage.Value > 0)
                {
                    var discountAmount = (dto.Price * dto.DiscountPercentage.Value) / 100;
                    var calculatedPrice = dto.Price - discountAmount;
                    // Rounds to whole units and moves midpoints away from zero. Price 25 at 10%
                    // gives 22.5, which becomes 23 here, whereas the default banker's rounding
                    // would give 22.
                    discountedPrice = Math.Round(calculatedPrice, 0, MidpointRounding.AwayFromZero);
                }

                // A new Guid is made here rather than by the store, so the response built from
                // this same object already carries the id once saving succeeds.
                var product = new Product
                {
                    ProductId = Guid.NewGuid(),
                    Name = dto.Name,
                    Subtitle = dto.Subtitle,
                    Description = dto.Description,
                    PackSize = dto.PackSize,
                    ImageUrl = dto.ImageUrl,
                    MOQ = dto.MOQ,
                    Price = dto.Price,
                    DiscountPercentage = dto.DiscountPercentage,
                    DiscountedPrice = discountedPrice,
                    DivisionCode = dto.DivisionCode,
                    ProductCode = dto.ProductCode,
                    MaxOrderQty = dto.MaxOrderQty,
                    CreatedAt = DateTime.UtcNow,
                    IsDeleted = false
                };

                // AddAsync only stages the entity; nothing is stored until SaveChangesAsync. If
                // saving throws, the catch below reports failure.
                await _productRepository.AddAsync(product);
                await _productRepository.SaveChangesAsync();

                var responseDto = MapToResponseDto(product);
                return (true, "Product created successfully", responseDto);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "CreateProductAsync");
                return (false, "An error occurred while creating the product", null);
            }
        }

        public async Task<(bool Success, string Message, ProductResponseDto? Product)> UpdateProductAsync(UpdateProductDto dto)
        {
            try
            {
                var existingProduct = await _productRepository.GetByIdAsync(dto.ProductId);
                if (existingProduct == null)
                {
                    return (false, "Product not found", null);
                }

                // Determine the final MOQ and MaxOrderQty values after update
                int finalMOQ = dto.MOQ ?? existingProduct.MOQ;
                int? finalMaxOrderQty = dto.MaxOrderQty ?? existingProduct.MaxOrderQty;

                // Validate MaxOrderQty must be >= MOQ if provided
                if (finalMaxOrderQty.HasValue && finalMaxOrderQty.Value < finalMOQ)
                {
                    return (false, "Max Order Quantity must be greater than or equal to MOQ", null);
                }

                // Update only provided fields
                if (!string.IsNullOrEmpty(dto.Name))
                {
                    existingProduct.Name = dto.Name;
                }

                if (dto.Subtitle != null)
                {
                    existingProduct.Subtitle = dto.Subtitle;
                }

                if (dto.Description != null)
                {
                    existingProduct.Description = dto.Description;
                }

                if (dto.PackSize != null)
                {
                    existingProduct.PackSize = dto.PackSize;
                }

                if (dto.ImageUrl != null)
                {
                    existingProduct.ImageUrl = dto.ImageUrl;
                }

                if (dto.MOQ.HasValue)
                {
                    existingProduct.MOQ = dto.MOQ.Value;
                }

                if (dto.Price.HasValue)
                {
                    existingProduct.Price = dto.Price.Value;
                }

                // A percentage can be set here but not cleared to null through this request.
                // Sending 0 is what removes the discount, because the block below then sets
                // DiscountedPrice to null.
                if (dto.DiscountPercentage.HasValue)
                {
                    existingProduct.DiscountPercentage = dto.DiscountPercentage.Value;
                }

                // Calculate DiscountedPrice if DiscountPercentage is provided
                if (existingProduct.DiscountPercentage.HasValue && existingProduct.DiscountPercentage.Value > 0)
                {
                    var discountAmount = (existingProduct.Price * existingProduct.DiscountPercentage.Value) / 100;
                    var calculatedPrice = existingProduct.Price - discountAmount;
                    existingProduct.DiscountedPrice = Math.Round(calculatedPrice, 0, MidpointRounding.AwayFromZero);
                }
                else
                {
                    existingProduct.DiscountedPrice = null;
                }

                if (dto.DivisionCode != null)
                {
                    existingProduct.DivisionCode = dto.DivisionCode;
                }

                if (dto.ProductCode != null)
                {
                    existingProduct.ProductCode = dto.ProductCode;
                }

                if (dto.MaxOrderQty.HasValue)
                {
                    existingProduct.MaxOrderQty = dto.MaxOrderQty.Value;
                }

                existingProduct.UpdatedAt = DateTime.UtcNow;

                // UpdatedAt is set just before this call. Create leaves it unset, so a product
                // never updated shows a null UpdatedAt in responses if the entity allows it.
                await _productRepository.UpdateAsync(existingProduct);
                await _productRepository.SaveChangesAsync();

                var responseDto = MapToResponseDto(existingProduct);
                return (true, "Product updated successfully", responseDto);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "UpdateProductAsync");
                return (false, "An error occurred while updating the product", null);
            }
        }

        public async Task<(bool Success, string Message)> DeleteProductAsync(Guid productId)
        {
            try
            {
                // Checking that the product exists first lets a missing id return "Product not
                // found" instead of relying on how SoftDeleteAsync handles an unknown id.
                var product = await _productRepository.GetByIdAsync(productId);
                if (product == null)
                {
                    return (false, "Product not found");
                }

                await _productRepository.SoftDeleteAsync(productId);
                await _productRepository.SaveChangesAsync();

                return (true, "Product deleted successfully");
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "DeleteProductAsync");
                return (false, "An error occurred while deleting the product");
            }
        }

        public async Task<(bool Success, string Message, ProductResponseDto? Product)> GetProductByIdAsync(Guid productId)
        {
            try
            {
                var product = await _productRepository.GetByIdAsync(productId);
                if (product == null)
                {
                    return (false, "Product not found", null);
                }

                var responseDto = MapToResponseDto(product);
                return (true, "Product retrieved successfully", responseDto);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetProductByIdAsync");
                return (false, "An error occurred while retrieving the product", null);
            }
        }

        public async Task<(bool Success, string Message, IEnumerable<ProductResponseDto>? Products)> GetAllProductsAsync()
        {
            try
            {
                var products = await _productRepository.GetAllAsync();
                // Select is deferred, so the products are mapped each time the caller enumerates
                // the result, not inside this method.
                var responseDtos = products.Select(MapToResponseDto);
                return (true, "Products retrieved successfully", responseDtos);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetAllProductsAsync");
                return (false, "An error occurred while retrieving products", null);
            }
        }

        public async Task<(bool Success, string Message, IEnumerable<ProductResponseDto>? Products)> GetAllProductsWithInventoryAsync(Guid userId)
        {
            try
           {
                // Get user's details
                var user = await _userRepository.GetByIdAsync(userId);
                // A user marked deleted is treated the same as one that does not exist.
                if (user == null || user.IsDeleted)
                {
                    return (false, "User not found", null);
                }

                // Get employee codes for this user and users reporting to them
                var empCodes = new List<string>();
                
                // Add user's own employee code if not null
                if (!string.IsNullOrEmpty(user.EmpCode))
                {
                    empCodes.Add(user.EmpCode);
                }

                // Get reporting user employee codes based on mobile number (ReportingTo)
                var reportingEmpCodes = await _userRepository.GetReportingEmpCodesByMobileAsync(user.MobileNumber);
                
                // Add reporting user employee codes to the list
                foreach (var empCode in reportingEmpCodes)
                {
                    // Removes duplicates so the same code is not sent to the product query twice,
                    // for example when the user's own code also comes back as a reporting code.
                    // Comparison uses string equality, which is case-sensitive.
                    if (!empCodes.Contains(empCode))
                    {
                        empCodes.Add(empCode);
                    }
                }

                // This path returns every product from GetAllAsync with no inventory attached, so
                // Inventory is not set by this method there.
                if (!empCodes.Any())
                {
                    // If no employee codes found, return all products (fallback for users without emp codes)
                    var allProducts = await _productRepository.GetAllAsync();
                    var fallbackResponseDtos = allProducts.Select(MapToResponseDto);
                    return (true, "Products retrieved successfully (no employee codes found)", fallbackResponseDtos);
                }

                // Get products with inventory for these employee codes
                var productsWithInventory = await _productRepository.GetProductsWithInventoryAsync(empCodes);
                
                // On this path each DTO gets a non-null Inventory list, with one entry per batch.
                // Null Inventories becomes an empty list, so callers can loop over it without a
                // null check. This mapping is also deferred until the result is enumerated.
                var responseDtosWithInventory = productsWithInventory.Select(pi =>
                {
                    var dto = MapToResponseDto(pi.Product);
                    
                    // Add inventory information
                    dto.Inventory = pi.Inventories?.Select(inv => new ProductInventoryBatchDto
                    {
                        BatchNo = inv.BatchNo,
                        Qty = inv.Qty
                    }).ToList() ?? new List<ProductInventoryBatchDto>();
                    
                    return dto;
                });

                return (true, "Products retrieved successfully with inventory", responseDtosWithInventory);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetAllProductsWithInventoryAsync");
                return (false, "An error occurred while retrieving products with inventory", null);
            }
        }

        /// <summary>
        /// Copies fields one for one. IsDeleted is not exposed, and Inventory is left for the
        /// caller to fill.
        /// </summary>
        private ProductResponseDto MapToResponseDto(Product product)
        {
            return new ProductResponseDto
            {
                ProductId = product.ProductId,
                Name = product.Name,
                Subtitle = product.Subtitle,
                Description = product.Description,
                PackSize = product.PackSize,
                ImageUrl = product.ImageUrl,
                MOQ = product.MOQ,
                Price = product.Price,
                DiscountPercentage = product.DiscountPercentage,
                DiscountedPrice = product.DiscountedPrice,
                CreatedAt = product.CreatedAt,
                UpdatedAt = product.UpdatedAt,
                DivisionCode = product.DivisionCode,
                ProductCode = product.ProductCode,
                MaxOrderQty = product.MaxOrderQty
            };
        }
    }
}
