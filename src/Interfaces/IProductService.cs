/*
 * Declares product create, update, delete and read operations. Each returns a Success flag and
 * message, and most also return response DTOs.
 */
using DorveLia_Models.DTOs;

namespace ObneVex.Interfaces;

public interface IProductService
{
    Task<(bool Success, string Message, ProductResponseDto? Product)> CreateProductAsync(CreateProductDto dto);
    Task<(bool Success, string Message, ProductResponseDto? Product)> UpdateProductAsync(UpdateProductDto dto);
    Task<(bool Success, string Message)> DeleteProductAsync(Guid productId);
    Task<(bool Success, string Message, ProductResponseDto? Product)> GetProductByIdAsync(Guid productId);
    Task<(bool Success, string Message, IEnumerable<ProductResponseDto>? Products)> GetAllProductsAsync();
    /// <summary>
    /// Unlike GetAllProductsAsync, this variant takes a user id in addition to returning inventory.
    /// </summary>
    Task<(bool Success, string Message, IEnumerable<ProductResponseDto>? Products)> GetAllProductsWithInventoryAsync(Guid userId);
}
