/*
 * News article access by id, as a full list or as published articles, with add, update and soft
 * delete; changes are written only by SaveChangesAsync.
 */
using DorveLia_Models.Entities;

namespace DorveLia_DataAccess.Repositories;

public interface INewsArticleRepository
{
    Task<NewsArticle?> GetByIdAsync(Guid articleId);
    Task<IEnumerable<NewsArticle>> GetAllAsync();
    Task<IEnumerable<NewsArticle>> GetPublishedArticlesAsync();
    Task AddAsync(NewsArticle article);
    Task UpdateAsync(NewsArticle article);
    Task SoftDeleteAsync(Guid articleId);
    Task SaveChangesAsync();
}
