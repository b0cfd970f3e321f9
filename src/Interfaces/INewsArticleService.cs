/*
 * Declares create, update, delete and lookup of news articles. Each returns a Success flag and
 * message, and most also return nullable response DTOs.
 */
using DorveLia_Models.DTOs;

namespace ObneVex.Interfaces;

public interface INewsArticleService
{
    Task<(bool Success, string Message, NewsArticleResponseDto? Article)> CreateArticleAsync(CreateNewsArticleDto dto);
    Task<(bool Success, string Message, NewsArticleResponseDto? Article)> UpdateArticleAsync(UpdateNewsArticleDto dto);
    Task<(bool Success, string Message)> DeleteArticleAsync(Guid articleId);
    Task<(bool Success, string Message, NewsArticleResponseDto? Article)> GetArticleByIdAsync(Guid articleId);
    Task<(bool Success, string Message, IEnumerable<NewsArticleResponseDto>? Articles)> GetAllArticlesAsync();
    /// <summary>
    /// This listing is declared separately from GetAllArticlesAsync but returns the same DTO type.
    /// </summary>
    Task<(bool Success, string Message, IEnumerable<NewsArticleResponseDto>? Articles)> GetPublishedArticlesAsync();
}
