/*
 * Entity row for a news article. Unlike the article DTOs, it has an IsDeleted flag, so an article
 * can be removed by a soft delete that keeps the row.
 */
namespace DorveLia_Models.Entities;

public class NewsArticle
{
    public Guid ArticleId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? ImageData { get; set; }
    public string? ImageContentType { get; set; }
    public string? Author { get; set; }
    public bool IsPublished { get; set; }
    public DateTime? PublishedAt { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
