/*
 * Exposes create, update, soft-delete and read operations for news articles behind a service
 * interface, turning request DTOs into NewsArticle entities and entities back into response DTOs.
 * Each public method works through the injected repository, saving explicitly after each write,
 * and then maps the result with one shared private mapper. No method lets an exception escape its
 * try block: each logs it with its own method name and returns a tuple whose Success flag is
 * false, with a null payload where the method has one.
 */
using DorveLia_DataAccess.ErrorLogging;
using DorveLia_DataAccess.Repositories;
using DorveLia_Models.DTOs;
using DorveLia_Models.Entities;
using ObneVex.Interfaces;

namespace ObneVex.Services
{
    public class NewsArticleService : INewsArticleService
    {
        /// <summary>
        /// Every public method reads and writes only through this repository, and every write is
        /// followed by its SaveChangesAsync.
        /// </summary>
        private readonly INewsArticleRepository _newsArticleRepository;
        private readonly IErrorLogger _errorLogger;

        public NewsArticleService(
            INewsArticleRepository newsArticleRepository,
            IErrorLogger errorLogger)
        {
            _newsArticleRepository = newsArticleRepository;
            _errorLogger = errorLogger;
        }

        /// <summary>
        /// Builds a new entity with a fresh Guid as its ArticleId, then adds and saves it. The
        /// response is mapped from the in-memory entity rather than read back from the repository.
        /// </summary>
        public async Task<(bool Success, string Message, NewsArticleResponseDto? Article)> CreateArticleAsync(CreateNewsArticleDto dto)
        {
            try
            {
                var article = new NewsArticle
                {
                    ArticleId = Guid.NewGuid(),
                    Title = dto.Title,
                    Content = dto.Content,
                    ImageData = dto.ImageData,
                    ImageContentType = dto.ImageContentType,
                    Author = dto.Author,
                    IsPublished = dto.IsPublished,
                    PublishedAt = dto.IsPublished ? DateTime.UtcNow : null,
                    CreatedAt = DateTime.UtcNow,
                    IsDeleted = false
                };

                await _newsArticleRepository.AddAsync(article);
                // AddAsync alone is not followed by a save, so the article is persisted only after
                // this call.
                await _newsArticleRepository.SaveChangesAsync();

                var response = MapToResponseDto(article);
                return (true, "Article created successfully", response);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "CreateArticleAsync");
                return (false, "An error occurred while creating the article", null);
            }
        }

        /// <summary>
        /// Loads the article, overwrites its editable fields from the DTO, adjusts the timestamps,
        /// then updates and saves it. A missing id returns a failure without touching the store.
        /// </summary>
        public async Task<(bool Success, string Message, NewsArticleResponseDto? Article)> UpdateArticleAsync(UpdateNewsArticleDto dto)
        {
            try
            {
                var existingArticle = await _newsArticleRepository.GetByIdAsync(dto.ArticleId);
                if (existingArticle == null)
                {
                    return (false, "Article not found", null);
                }

                // This is captured before IsPublished is overwritten below, because the
                // first-publish check needs the old value.
                var wasUnpublished = !existingArticle.IsPublished;
                var isBeingPublished = dto.IsPublished;

                existingArticle.Title = dto.Title;
                existingArticle.Content = dto.Content;
                
                // Update image if new image provided, otherwise keep existing
                if (!string.IsNullOrEmpty(dto.ImageData))
                {
                    existingArticle.ImageData = dto.ImageData;
                    // The content type changes only together with new image data, so an update
                    // without an image leaves both fields as they were.
                    existingArticle.ImageContentType = dto.ImageContentType;
                }
                
                existingArticle.Author = dto.Author;
                existingArticle.IsPublished = dto.IsPublished;
                
                // Set PublishedAt only when publishing for the first time
                if (wasUnpublished && isBeingPublished && !existingArticle.PublishedAt.HasValue)
                {
                    existingArticle.PublishedAt = DateTime.UtcNow;
                }
                
                // UpdatedAt is set on every successful update, even when no field value actually
                // changed.
                existingArticle.UpdatedAt = DateTime.UtcNow;

                await _newsArticleRepository.UpdateAsync(existingArticle);
                await _newsArticleRepository.SaveChangesAsync();

                var response = MapToResponseDto(existingArticle);
                return (true, "Article updated successfully", response);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "UpdateArticleAsync");
                return (false, "An error occurred while updating the article", null);
            }
        }

        /// <summary>
        /// Checks that the id resolves before calling SoftDeleteAsync, so an unknown id returns
        /// "Article not found" instead of reaching the delete.
        /// </summary>
        public async Task<(bool Success, string Message)> DeleteArticleAsync(Guid articleId)
        {
            try
            {
                var article = await _newsArticleRepository.GetByIdAsync(articleId);
                if (article == null)
                {
                    return (false, "Article not found");
                }

                await _newsArticleRepository.SoftDeleteAsync(articleId);
                await _newsArticleRepository.SaveChangesAsync();

                return (true, "Article deleted successfully");
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "DeleteArticleAsync");
                return (false, "An error occurred while deleting the article");
            }
        }

        /// <summary>
        /// A null from the repository becomes a failure tuple with the message "Article not found",
        /// not an exception.
        /// </summary>
        public async Task<(bool Success, string Message, NewsArticleResponseDto? Article)> GetArticleByIdAsync(Guid articleId)
        {
            try
            {
                var article = await _newsArticleRepository.GetByIdAsync(articleId);
                if (article == null)
                {
                    return (false, "Article not found", null);
                }

                var response = MapToResponseDto(article);
                return (true, "Article retrieved successfully", response);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetArticleByIdAsync");
                return (false, "An error occurred while retrieving the article", null);
            }
        }

        public async Task<(bool Success, string Message, IEnumerable<NewsArticleResponseDto>? Articles)> GetAllArticlesAsync()
        {
            try
            {
                var articles = await _newsArticleRepository.GetAllAsync();
                // Select is deferred, so each DTO is built only when the caller enumerates the
                // returned sequence.
                var response = articles.Select(MapToResponseDto);
                return (true, "Articles retrieved successfully", response);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetAllArticlesAsync");
                return (false, "An error occurred while retrieving articles", null);
            }
        }

        /// <summary>
        /// The repository's query decides which articles count as published. The mapping step here
        /// is the same as in GetAllArticlesAsync.
        /// </summary>
        public async Task<(bool Success, string Message, IEnumerable<NewsArticleResponseDto>? Articles)> GetPublishedArticlesAsync()
        {
            try
            {
                var articles = await _newsArticleRepository.GetPublishedArticlesAsync();
                var response = articles.Select(MapToResponseDto);
                return (true, "Published articles retrieved successfully", response);
            }
            catch (Exception ex)
            {
                await _errorLogger.LogErrorAsync(ex, "GetPublishedArticlesAsync");
                return (false, "An error occurred while retrieving published articles", null);
            }
        }

        /// <summary>
        /// Copies every field one to one, including the image data and all timestamps. It is used
        /// for both single results and sequences so that all responses share one shape.
        /// </summary>
        private NewsArticleResponseDto MapToResponseDto(NewsArticle article)
        {
            return new NewsArticleResponseDto
            {
                ArticleId = article.ArticleId,
                Title = article.Title,
                Content = article.Content,
                ImageData = article.ImageData,
                ImageContentType = article.ImageContentType,
                Author = article.Author,
                IsPublished = article.IsPublished,
                PublishedAt = article.PublishedAt,
                CreatedAt = article.CreatedAt,
                UpdatedAt = article.UpdatedAt
            };
        }
    }
}
