using System.Text.Json.Serialization;

namespace GeekMovies.Models;

/// <summary>
/// A movie as the server lists it; the display fields sit in XFields.
/// </summary>
public class NewsItem
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleIntConverter))]
    public int Id { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("alt_name")]
    public string? AltName { get; set; }

    [JsonPropertyName("full_story")]
    public string? FullStory { get; set; }

    /// <summary>
    /// Comma-joined category and genre ids, such as "1,7".
    /// </summary>
    [JsonPropertyName("category")]
    public string? Category { get; set; }

    [JsonPropertyName("xfields")]
    public XFields XFields { get; set; } = new();
}

public class XFields
{
    [JsonPropertyName("title_ru")]
    public string? TitleRu { get; set; }

    [JsonPropertyName("poster")]
    public string? Poster { get; set; }

    [JsonPropertyName("banner")]
    public string? Banner { get; set; }

    [JsonPropertyName("year")]
    public string? Year { get; set; }

    [JsonPropertyName("genres")]
    public string? Genres { get; set; }

    [JsonPropertyName("countries")]
    public string? Countries { get; set; }

    [JsonPropertyName("rating_kp")]
    public string? RatingKp { get; set; }

    [JsonPropertyName("rating_imdb")]
    public string? RatingImdb { get; set; }

    [JsonPropertyName("quality")]
    public string? Quality { get; set; }

    [JsonPropertyName("time")]
    public string? Time { get; set; }

    [JsonPropertyName("age")]
    public string? Age { get; set; }

    [JsonPropertyName("video_type")]
    public string? VideoType { get; set; }

    /// <summary>
    /// Comma-separated actor names; a name is also the actor's id for actor.php.
    /// </summary>
    [JsonPropertyName("actors")]
    public string? Actors { get; set; }

    [JsonPropertyName("kinopoisk_id")]
    public string? KinopoiskId { get; set; }
}

/// <summary>
/// A single movie as movie.php returns it; it has the same fields as a listed one.
/// </summary>
public class MovieDetails : NewsItem
{
}

public class MovieDetailsResponse
{
    [JsonPropertyName("movie")]
    public MovieDetails? Movie { get; set; }
}
