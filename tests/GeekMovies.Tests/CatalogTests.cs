/*
 * Runs ApiService against the catalogue server that StandIn starts with default settings, where a
 * page holds three movies. The tests cover category paging, search, movie details, actor paging
 * and how FlexibleIntConverter reads numbers. The expected ids and names come from data.json.
 */
using System.Text.Json;
using GeekMovies.Models;
using GeekMovies.Services;
using Xunit;

namespace GeekMovies.Tests;

/// <summary>
/// One StandIn process is shared by every test in this class.
/// </summary>
public class CatalogTests : IClassFixture<StandIn>
{
    private readonly ApiService _api;

    public CatalogTests(StandIn standIn)
    {
        _api = standIn.CreateApi();
    }

    [Fact]
    public async Task CategoryWithGenrePagesThroughItsMovies()
    {
        // As CategoryPage asks for the movies (category 1) of genre 7.
        var first = await _api.GetCategoryAsync("1,7");
        // Four matching movies in pages of three: (4 + 3 − 1) / 3 = 2 pages, three movies on the
        // first and one on the second.
        var next = await _api.GetCategoryAsync("1,7", 2);

        Assert.Equal(2, first.Pagination.TotalPages);
        var ids = first.News.Concat(next.News).Select(n => n.Id).ToList();
        // Sorted, so the check doesn't depend on the order the server returns.
        Assert.Equal(new[] { 2, 3, 5, 6 }, ids.Order());
        Assert.All(first.News.Concat(next.News), n => Assert.Contains("Боевики", n.ToUi().Genres));
    }

    [Fact]
    public async Task SearchFindsTextWithSpacesAndCyrillic()
    {
        // The server trims the query and compares without case, so this matches "Тёмный лес".
        var response = await _api.SearchAsync(" тёмный лес ");

        var movie = Assert.Single(response.News).ToUi();
        Assert.Equal("Тёмный лес", movie.Title);
    }

    [Fact]
    public async Task MovieDetailsCarryTheDisplayFields()
    {
        var movie = (await _api.GetMovieDetailsAsync(5)).Movie!.ToUi();

        Assert.Equal(5, movie.Id);
        Assert.Equal("Граница", movie.Title);
        Assert.Equal("The Border", movie.OriginalTitle);
        Assert.Equal("900005", movie.KinopoiskId);
        Assert.Equal("Иван Петров, Ольга Белова", movie.Actors);
    }

    [Fact]
    public async Task ActorMoviesArePaged()
    {
        // Escaped here, as ActorButton_Click does, because ApiService sends the id as given.
        var actorId = Uri.EscapeDataString("Иван Петров");

        var first = await _api.GetActorMoviesAsync(actorId);
        var next = await _api.GetActorMoviesAsync(actorId, 2);

        Assert.Equal(new[] { 1, 2, 5, 8 }, first.News.Concat(next.News).Select(n => n.Id).Order());
    }

    [Theory]
    [InlineData("7", 7)]
    [InlineData("\"12\"", 12)]
    [InlineData("\"\"", 0)]
    public void FlexibleIntConverterReadsNumbersAndStrings(string json, int expected)
    {
        // Builds, for example, {"total_pages": "12"}; the empty string reads as 0.
        var pagination = JsonSerializer.Deserialize<Pagination>($"{{\"total_pages\": {json}}}")!;

        Assert.Equal(expected, pagination.TotalPages);
    }
}
