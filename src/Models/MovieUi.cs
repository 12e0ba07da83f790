/*
 * Flattens a listing item or a full movie record from the API into MovieUi, a view model whose
 * fields, apart from the integer Id, are all non-null strings that screens can bind directly. Both
 * ToUi overloads apply the same field mapping and fallbacks, so a change to one should be mirrored
 * in the other. GenreModel holds an optional id with a title, and DownloadProgress holds byte
 * counts, a percentage and a speed.
 */
using GeekMovies.Services;

namespace GeekMovies.Models;

/// <summary>
/// Every string defaults to empty, so an instance built without ToUi is also free of nulls.
/// </summary>
public class MovieUi
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string OriginalTitle { get; set; } = "";
    public string Poster { get; set; } = "";
    public string Banner { get; set; } = "";
    public string Year { get; set; } = "";
    public string Genres { get; set; } = "";
    public string Countries { get; set; } = "";
    public string Description { get; set; } = "";
    public string RatingKp { get; set; } = "";
    public string RatingImdb { get; set; } = "";
    public string Quality { get; set; } = "";
    public string Duration { get; set; } = "";
    public string Age { get; set; } = "";
    public string VideoType { get; set; } = "";
    public string Actors { get; set; } = "";
    public string KinopoiskId { get; set; } = "";
    public string CategoryRaw { get; set; } = "";
}

public static class MovieExtensions
{
    /// <summary>
    /// Prefers XFields.TitleRu and falls back to Title; every other missing source field becomes an
    /// empty string.
    /// </summary>
    public static MovieUi ToUi(this NewsItem item)
    {
        return new MovieUi
        {
            Id = item.Id,
            Title = item.XFields.TitleRu ?? item.Title,
            OriginalTitle = item.AltName ?? "",
            Poster = item.XFields.Poster ?? "",
            Banner = item.XFields.Banner ?? (item.XFields.Poster ?? ""),
            Year = item.XFields.Year ?? "",
            Genres = item.XFields.Genres ?? "",
            Countries = item.XFields.Countries ?? "",
            Description = item.FullStory ?? "",
            RatingKp = item.XFields.RatingKp ?? "",
            RatingImdb = item.XFields.RatingImdb ?? "",
            Quality = item.XFields.Quality ?? "",
            Duration = item.XFields.Time ?? "",
            Age = item.XFields.Age ?? "",
            VideoType = item.XFields.VideoType ?? "",
            Actors = item.XFields.Actors ?? "",
            KinopoiskId = item.XFields.KinopoiskId ?? "",
            CategoryRaw = item.Category ?? ""
        };
    }

    /// <summary>
    /// Same mapping as the NewsItem overload, applied to a MovieDetails record.
    /// </summary>
    public static MovieUi ToUi(this MovieDetails details)
    {
        return new MovieUi
        {
            Id = details.Id,
            Title = details.XFields.TitleRu ?? details.Title,
            OriginalTitle = details.AltName ?? "",
            Poster = details.XFields.Poster ?? "",
            Banner = details.XFields.Banner ?? (details.XFields.Poster ?? ""),
            Year = details.XFields.Year ?? "",
            Genres = details.XFields.Genres ?? "",
            Countries = details.XFields.Countries ?? "",
            Description = details.FullStory ?? "",
            RatingKp = details.XFields.RatingKp ?? "",
            RatingImdb = details.XFields.RatingImdb ?? "",
            Quality = details.XFields.Quality ?? "",
            Duration = details.XFields.Time ?? "",
            Age = details.XFields.Age ?? "",
            VideoType = details.XFields.VideoType ?? "",
            Actors = details.XFields.Actors ?? "",
            KinopoiskId = details.XFields.KinopoiskId ?? "",
            CategoryRaw = details.Category ?? ""
        };
    }
}

public class GenreModel
{
    public int? Id { get; set; }
    public string Title { get; set; } = "";
}
public class DownloadProgress
{
    public int ProgressPercentage { get; set; }
    public long BytesReceived { get; set; }
    public long TotalBytesToReceive { get; set; }
    public double SpeedMbps { get; set; }
}
