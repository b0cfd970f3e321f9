/*
 * Reads and changes news articles through the context, hiding soft-deleted ones from every read.
 * AddAsync, UpdateAsync and SoftDeleteAsync only change tracked entities, and SaveChangesAsync
 * writes them.
 */
using DorveLia_DataAccess.Data;
using DorveLia_Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace DorveLia_DataAccess.Repositories;

public class NewsArticleRepository : INewsArticleRepository
{
    private readonly ApplicationDbContext _context;

    public NewsArticleRepository(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<NewsArticle?> GetByIdAsync(Guid articleId)
    {
        return await _context.NewsArticles.FirstOrDefaultAsync(a => a.ArticleId == articleId && !a.IsDeleted);
    }

    public async Task<IEnumerable<NewsArticle>> GetAllAsync()
    {
        return await _context.NewsArticles.Where(a => !a.IsDeleted).OrderByDescending(a => a.CreatedAt).ToListAsync();
    }

    public async Task<IEnumerable<NewsArticle>> GetPublishedArticlesAsync()
    {
        // Published articles come newest first by PublishedAt, whereas GetAllAsync sorts by
        // CreatedAt and includes drafts.
        return await _context.NewsArticles
            .Where(a => a.IsPublished && !a.IsDeleted)
            .OrderByDescending(a => a.PublishedAt)
            .ToListAsync();
    }

    public async Task AddAsync(NewsArticle article)
    {
        await _context.NewsArticles.AddAsync(article);
    }

    public Task UpdateAsync(NewsArticle article)
    {
        // Update marks every column modified for the next save.
        _context.NewsArticles.Update(article);
        return Task.CompletedTask;
    }

    public async Task SoftDeleteAsync(Guid articleId)
    {
        // FindAsync ignores IsDeleted, so deleting twice just moves UpdatedAt again; an unknown id
        // does nothing.
        var article = await _context.NewsArticles.FindAsync(articleId);
        if (article != null)
        {
            article.IsDeleted = true;
            article.UpdatedAt = DateTime.UtcNow;
        }
    }

    public async Task SaveChangesAsync()
    {
        await _context.SaveChangesAsync();
    }
}
