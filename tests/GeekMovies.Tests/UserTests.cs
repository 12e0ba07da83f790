/*
 * Checks that a session registers once and keeps the id the server gave it, and that favourites
 * can be added, read back across pages and removed. Both tests talk to one shared catalogue
 * process.
 */
using GeekMovies.Services;
using Xunit;

namespace GeekMovies.Tests;

public class UserTests : IClassFixture<StandIn>
{
    private readonly ApiService _api;
    private readonly UserSessionManager _session;

    public UserTests(StandIn standIn)
    {
        _api = standIn.CreateApi();
        _session = new UserSessionManager(_api);
    }

    [Fact]
    public async Task SessionRegistersOnceWithTheServersId()
    {
        var id = await _session.EnsureRegisteredAsync();
        var deviceId = _session.DeviceId;

        // A second call returns the same id.
        Assert.Equal(id, await _session.EnsureRegisteredAsync());
        Assert.Equal(id, _session.UserId);
        Assert.StartsWith("pc_", deviceId);
        // Registering the same device id again directly gives the same id, since the server keeps
        // one id per device.
        Assert.Equal(id, (await _api.RegisterUserAsync(deviceId!)).Id);
    }

    [Fact]
    public async Task FavouritesAreAddedFoundOnEveryPageAndRemoved()
    {
        var userId = await _session.EnsureRegisteredAsync();
        foreach (var movieId in new[] { 4, 2, 9, 11 })
            Assert.True((await _api.AddFavoriteAsync(userId, movieId)).Success);

        // Four favourites take two pages of the stand-in's three.
        Assert.True(await _api.IsFavoriteAsync(userId, 11));
        Assert.False(await _api.IsFavoriteAsync(userId, 1));
        // All pages are gathered, in the order the favourites were added.
        Assert.Equal(new[] { 4, 2, 9, 11 }, (await _api.GetAllFavoritesAsync(userId)).Select(m => m.Id));

        // After removal, 11 no longer counts as a favourite, and the other three keep their order.
        Assert.True((await _api.RemoveFavoriteAsync(userId, 11)).Success);
        Assert.False(await _api.IsFavoriteAsync(userId, 11));
        Assert.Equal(new[] { 4, 2, 9 }, (await _api.GetAllFavoritesAsync(userId)).Select(m => m.Id));
    }
}
