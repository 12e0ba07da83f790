/*
 * Keeps a most-recent-first list of at most 50 movie IDs in a JSON file under local application
 * data, and turns it into movies through ApiService.GetHistoryAsync. Every operation rereads the
 * file and every write replaces it whole, so there is no in-memory copy to keep in sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using GeekMovies.Models;

namespace GeekMovies.Services;

public class HistoryService
{
    private readonly string _historyFilePath;
    private readonly ApiService _apiService;
    private const int MaxHistoryCount = 50;

    public HistoryService(ApiService apiService)
    {
        _apiService = apiService;
        var localFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GeekMovies");
        if (!Directory.Exists(localFolder))
        {
            Directory.CreateDirectory(localFolder);
        }
        _historyFilePath = Path.Combine(localFolder, "history.json");
    }

    /// <summary>
    /// Removing before inserting keeps IDs unique and moves a repeat to the front: [5,7,9] plus 7
    /// gives [7,5,9]. A new ID on a full list of 50 pushes out the last, oldest entry.
    /// </summary>
    public async Task AddToHistoryAsync(int movieId)
    {
        var history = await GetHistoryIdsAsync();
        history.RemoveAll(id => id == movieId);
        history.Insert(0, movieId);
        if (history.Count > MaxHistoryCount)
        {
            history = history.Take(MaxHistoryCount).ToList();
        }
        await SaveHistoryAsync(history);
    }

    public async Task<List<int>> GetHistoryIdsAsync()
    {
        if (!File.Exists(_historyFilePath))
        {
            return new List<int>();
        }

        try
        {
            var json = await File.ReadAllTextAsync(_historyFilePath);
            return JsonSerializer.Deserialize<List<int>>(json) ?? new List<int>();
        }
        catch
        {
            return new List<int>();
        }
    }

    public async Task<List<MovieUi>> GetHistoryMoviesAsync()
    {
        var ids = await GetHistoryIdsAsync();
        if (ids.Count == 0)
        {
            return new List<MovieUi>();
        }

        try
        {
            // Any failure, including network or server errors, yields an empty list. The result
            // order is the server's, not necessarily the history's.
            var idsString = string.Join(",", ids);
            var response = await _apiService.GetHistoryAsync(idsString);
            return response.News.Select(n => n.ToUi()).ToList();
        }
        catch (Exception)
        {
            return new List<MovieUi>();
        }
    }

    public async Task ClearHistoryAsync()
    {
        await SaveHistoryAsync(new List<int>());
    }

    public async Task<bool> IsInHistoryAsync(int movieId)
    {
        var history = await GetHistoryIdsAsync();
        return history.Contains(movieId);
    }

    private async Task SaveHistoryAsync(List<int> history)
    {
        var json = JsonSerializer.Serialize(history);
        await File.WriteAllTextAsync(_historyFilePath, json);
    }
}
