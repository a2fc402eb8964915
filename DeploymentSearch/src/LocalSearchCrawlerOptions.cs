namespace Deployment.Search;

public class LocalSearchCrawlerOptions
{
    /// <summary>
    /// How often the update scheduler runs the crawler.
    /// </summary>
    public TimeSpan UpdateInterval { get; set; } = TimeSpan.FromMinutes(15);
}
