/*
 * Tests HistoryService with its history file in the fixture's DataFolder, because CreateApi sets
 * XDG_DATA_HOME. All tests in the class share that file, so each one clears it, overwrites it or
 * fills it past the limit.
 */
using GeekMovies.Services;
using Xunit;

namespace GeekMovies.Tests;

public class HistoryTests : IClassFixture<StandIn>
{
    private readonly StandIn _standIn;
    private readonly HistoryService _history;

    public HistoryTests(StandIn standIn)
    {
        _standIn = standIn;
        _history = new HistoryService(standIn.CreateApi());
    }

    [Fact]
    public async Task ViewsAreKeptNewestFirstAndGiveTheMovies()
    {
        await _history.ClearHistoryAsync();
        // The id 5 is added twice; the second add moves it to the front, so 3, 5, 1, 5 gives 5, 1,
        // 3.
        foreach (var movieId in new[] { 3, 5, 1, 5 })
            await _history.AddToHistoryAsync(movieId);

        Assert.Equal(new[] { 5, 1, 3 }, await _history.GetHistoryIdsAsync());
        Assert.Equal(new[] { 5, 1, 3 }, (await _history.GetHistoryMoviesAsync()).Select(m => m.Id));

        await _history.ClearHistoryAsync();
        Assert.Empty(await _history.GetHistoryMoviesAsync());
    }

    [Fact]
    public async Task HistoryKeepsTheLatestFifty()
    {
        for (var movieId = 1; movieId <= 60; movieId++)
            await _history.AddToHistoryAsync(movieId);

        // After 60 adds only the latest 50 remain, newest first: 60 down to 11.
        Assert.Equal(Enumerable.Range(11, 50).Reverse(), await _history.GetHistoryIdsAsync());
    }

    [Fact]
    public async Task CorruptHistoryFileReadsAsEmpty()
    {
        await _history.AddToHistoryAsync(1);
        // A truncated JSON array, which must read as an empty history rather than throw.
        await File.WriteAllTextAsync(Path.Combine(_standIn.DataFolder, "GeekMovies", "history.json"), "[1, 2");

        Assert.Empty(await _history.GetHistoryIdsAsync());
    }
}
