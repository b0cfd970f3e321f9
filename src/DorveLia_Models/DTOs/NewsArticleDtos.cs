/*
 * Article DTOs form an inheritance chain: the update shape adds the article id to the create
 * shape, and the response shape adds publish and audit timestamps on top of that.
 */
namespace DorveLia_Models.DTOs;

public class CreateNewsArticleDto
{
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? ImageData { get; set; }
    public string? ImageContentType { get; set; }
    public string? Author { get; set; }
    public bool IsPublished { get; set; }
}

public class UpdateNewsArticleDto : CreateNewsArticleDto
{
    public Guid ArticleId { get; set; }
}

public class NewsArticleResponseDto : UpdateNewsArticleDto
{
    public DateTime? PublishedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
