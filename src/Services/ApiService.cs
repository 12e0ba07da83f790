/*
 * Wraps the catalog server's HTTP endpoints behind typed async calls. Two HttpClients share one
 * base address, read from BaseUrl at construction. The first serves catalog reads; the second is
 * rooted at the "pc/" sub-path and serves the per-user calls for registration and favourites. Each
 * request method sends one GET or POST, lets EnsureSuccessStatusCode throw on a non-2xx status,
 * and deserializes the body with the shared options, substituting an empty response object when
 * the body is JSON null. IsFavoriteAsync and GetAllFavoritesAsync page through GetFavoritesAsync
 * rather than calling the server directly.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using GeekMovies.Models;

namespace GeekMovies.Services;

public class ApiService
{
    /// <summary>
    /// Relative paths such as "main.php" resolve against BaseUrl, so BaseUrl must end in "/" or its
    /// last path segment is replaced.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly HttpClient _pcHttpClient;
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// The server's base address; the GEEKMOVIES_API_URL environment variable points it elsewhere,
    /// such as at the stand-in.
    /// </summary>
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable("GEEKMOVIES_API_URL") ?? "https://moviecatalog.example/api/dle/";

    public ApiService()
    {
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(BaseUrl),
            Timeout = TimeSpan.FromSeconds(30)
        };

        _pcHttpClient = new HttpClient
        {
            BaseAddress = new Uri(new Uri(BaseUrl), "pc/"),
            Timeout = TimeSpan.FromSeconds(30)
        };

        // Case-insensitive matching lets server JSON such as "news" bind to a News property. The
        // null-ignoring setting only affects serialization done with these options.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
    }

    public async Task<MainResponse> GetMainAsync()
    {
        var response = await _httpClient.GetAsync("main.php");
        // Throws HttpRequestException on a non-success status, so callers see failures as
        // exceptions rather than as empty results.
        response.EnsureSuccessStatusCode();
        
        // ReadFromJsonAsync yields null only for a literal JSON null body. Malformed JSON throws
        // JsonException instead of reaching the fallback.
        return await response.Content.ReadFromJsonAsync<MainResponse>(_jsonOptions) 
            ?? new MainResponse();
    }

    public async Task<CategoryResponse> GetCategoryAsync(string id, int page = 1)
    {
        var response = await _httpClient.GetAsync($"category.php?id={id}&page={page}");
        response.EnsureSuccessStatusCode();
        
        return await response.Content.ReadFromJsonAsync<CategoryResponse>(_jsonOptions) 
            ?? new CategoryResponse();
    }

    public async Task<MovieDetailsResponse> GetMovieDetailsAsync(int id)
    {
        var response = await _httpClient.GetAsync($"movie.php?id={id}");
        response.EnsureSuccessStatusCode();
        
        return await response.Content.ReadFromJsonAsync<MovieDetailsResponse>(_jsonOptions) 
            ?? new MovieDetailsResponse();
    }

    public async Task<CategoryResponse> SearchAsync(string query, int page = 1)
    {
        // Percent-encodes the query so spaces or '&' cannot split it into extra parameters: "a&b
        // c" is sent as "a%26b%20c".
        var encodedQuery = Uri.EscapeDataString(query);
        var response = await _httpClient.GetAsync($"search.php?q={encodedQuery}&page={page}");
        response.EnsureSuccessStatusCode();
        
        return await response.Content.ReadFromJsonAsync<CategoryResponse>(_jsonOptions) 
            ?? new CategoryResponse();
    }

    public async Task<RegisterUserResponse> RegisterUserAsync(string deviceId)
    {
        var encodedDeviceId = Uri.EscapeDataString(deviceId);
        var response = await _pcHttpClient.GetAsync($"register_user.php?device_id={encodedDeviceId}");
        response.EnsureSuccessStatusCode();
        
        return await response.Content.ReadFromJsonAsync<RegisterUserResponse>(_jsonOptions) 
            ?? new RegisterUserResponse();
    }

    public async Task<CategoryResponse> GetFavoritesAsync(int userId, int page = 1)
    {
        var response = await _pcHttpClient.GetAsync($"get_favorites.php?user_id={userId}&page={page}");
        response.EnsureSuccessStatusCode();
        
        return await response.Content.ReadFromJsonAsync<CategoryResponse>(_jsonOptions) 
            ?? new CategoryResponse();
    }

    public async Task<FavoriteActionResponse> AddFavoriteAsync(int userId, int movieId)
    {
        // The body is serialized with default serializer settings, not _jsonOptions, so property
        // names follow FavoriteActionRequest's own naming.
        var request = new FavoriteActionRequest
        {
            UserId = userId,
            MovieId = movieId
        };
        
        var content = new StringContent(
            JsonSerializer.Serialize(request),
            Encoding.UTF8,
            "application/json"
        );
        
        var response = await _pcHttpClient.PostAsync("add_favorite.php", content);
        response.EnsureSuccessStatusCode();
        
        return await response.Content.ReadFromJsonAsync<FavoriteActionResponse>(_jsonOptions) 
            ?? new FavoriteActionResponse();
    }

    public async Task<FavoriteActionResponse> RemoveFavoriteAsync(int userId, int movieId)
    {
        var request = new FavoriteActionRequest
        {
            UserId = userId,
            MovieId = movieId
        };
        
        var content = new StringContent(
            JsonSerializer.Serialize(request),
            Encoding.UTF8,
            "application/json"
        );
        
        var response = await _pcHttpClient.PostAsync("remove_favorite.php", content);
        response.EnsureSuccessStatusCode();
        
        return await response.Content.ReadFromJsonAsync<FavoriteActionResponse>(_jsonOptions) 
            ?? new FavoriteActionResponse();
    }

    public async Task<CategoryResponse> GetActorMoviesAsync(string actorId, int page = 1)
    {
        var response = await _httpClient.GetAsync($"actor.php?id={actorId}&page={page}");
        response.EnsureSuccessStatusCode();
        
        return await response.Content.ReadFromJsonAsync<CategoryResponse>(_jsonOptions) 
            ?? new CategoryResponse();
    }

    /// <summary>
    /// Walks the favourite pages in order and returns on the first page that contains movieId, so a
    /// hit on page 1 costs one request. The walk stops at the last page, or right away when the
    /// server reports zero pages. With TotalPages 3 and no match, pages 1, 2 and 3 are fetched and
    /// false is returned. Any request failure propagates.
    /// </summary>
    public async Task<bool> IsFavoriteAsync(int userId, int movieId)
    {
        var page = 1;
        while (true)
        {
            var response = await GetFavoritesAsync(userId, page);
            if (response.News.Any(n => n.Id == movieId))
                return true;
            
            if (page >= response.Pagination.TotalPages || response.Pagination.TotalPages == 0)
                break;
            page++;
        }
        return false;
    }

    /// <summary>
    /// Uses the same page walk as IsFavoriteAsync and concatenates each page's items as MovieUi in
    /// server order. One failed page throws and discards the pages already collected.
    /// </summary>
    public async Task<List<MovieUi>> GetAllFavoritesAsync(int userId)
    {
        var result = new List<MovieUi>();
        var page = 1;
        while (true)
        {
            var response = await GetFavoritesAsync(userId, page);
            result.AddRange(response.News.Select(n => n.ToUi()));
            
            if (page >= response.Pagination.TotalPages || response.Pagination.TotalPages == 0)
                break;
            page++;
        }
        return result;
    }

    public async Task<CategoryResponse> GetHistoryAsync(string ids)
    {
        // ids is inserted verbatim; HistoryService passes a comma-separated list such as "7,5,9".
        var response = await _httpClient.GetAsync($"get_history.php?history={ids}");
        response.EnsureSuccessStatusCode();
        
        return await response.Content.ReadFromJsonAsync<CategoryResponse>(_jsonOptions) 
            ?? new CategoryResponse();
    }
}
