/*
 * Shapes the server's JSON for movie pages, pagination, user registration and favourite calls,
 * mapping snake_case keys onto properties.
 */
using System.Text.Json.Serialization;

namespace GeekMovies.Models;

/// <summary>
/// A page of movies: category, search, actor, favourites and history replies.
/// </summary>
public class CategoryResponse
{
    [JsonPropertyName("news")]
    public List<NewsItem> News { get; set; } = new();

    [JsonPropertyName("pagination")]
    public Pagination Pagination { get; set; } = new();
}

/// <summary>
/// The home page's movies.
/// </summary>
public class MainResponse
{
    [JsonPropertyName("news")]
    public List<NewsItem> News { get; set; } = new();
}

public class Pagination
{
    /// <summary>
    /// Every pagination field uses FlexibleIntConverter: "3" and 3 both give 3, while an empty or
    /// non-numeric value gives 0.
    /// </summary>
    [JsonPropertyName("current_page")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int CurrentPage { get; set; }
    
    [JsonPropertyName("per_page")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int PerPage { get; set; }
    
    [JsonPropertyName("total_items")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int TotalItems { get; set; }
    
    [JsonPropertyName("total_pages")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int TotalPages { get; set; }
}

public class RegisterUserResponse
{
    /// <summary>
    /// Lenient like the pagination fields, so an unparsable id becomes 0 rather than an error.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Id { get; set; }
    
    [JsonPropertyName("login")]
    public string Login { get; set; } = "";
    
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = "";

    [JsonPropertyName("latest_version")]
    public string? LatestVersion { get; set; }
    
    /// <summary>
    /// True unless the reply says otherwise, as in AppVersionCheckResult.
    /// </summary>
    [JsonPropertyName("playable")]
    public bool Playable { get; set; } = true;

    [JsonPropertyName("works")]
    public bool Works { get; set; }

    [JsonPropertyName("iframe")]
    public bool Iframe { get; set; }
}

public class FavoriteActionRequest
{
    /// <summary>
    /// Written as plain JSON numbers under user_id and movie_id.
    /// </summary>
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("movie_id")]
    public int MovieId { get; set; }
}

public class FavoriteActionResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
}
