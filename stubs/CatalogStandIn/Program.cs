// Stand-in for the GeekMovies catalogue server, which can't be had here. It is a small working
// replacement, not the real server: it serves every endpoint that ApiService and UpdateService call,
// under the same paths, from the made-up movies in data.json. Users and favourites are kept in memory
// until it stops; the settings in appsettings.json (or --Catalog:Name=value) give the page size, the
// flags that register_user returns and the latest version, whose installer it makes up at start.
// Start: dotnet run --project stubs/CatalogStandIn -- --urls http://127.0.0.1:5080
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
var app = builder.Build();
var settings = app.Configuration.GetSection("Catalog");
var pageSize = settings.GetValue("PageSize", 3);
var movies = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!
    .AsArray().Select(node => node!.AsObject()).ToList();
var users = new Dictionary<string, int>();
var favorites = new Dictionary<int, List<int>>();
var installer = new byte[settings.GetValue("InstallerSize", 1 << 20)];
new Random(5).NextBytes(installer);

int IdOf(JsonObject movie) => (int)movie["id"]!;
string Field(JsonObject movie, string name) => (string?)(movie[name] ?? movie["xfields"]![name]) ?? "";
IEnumerable<string> Split(string value) => value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
JsonObject? Find(int id) => movies.FirstOrDefault(movie => IdOf(movie) == id);

object Page(IEnumerable<JsonObject> found, int page)
{
    var list = found.ToList();
    page = Math.Max(page, 1);
    return new
    {
        news = list.Skip((page - 1) * pageSize).Take(pageSize),
        pagination = new
        {
            current_page = page,
            per_page = pageSize,
            total_items = list.Count,
            total_pages = (list.Count + pageSize - 1) / pageSize
        }
    };
}

List<int> FavoritesOf(int userId)
{
    if (!favorites.TryGetValue(userId, out var list))
        favorites[userId] = list = new List<int>();
    return list;
}

var api = app.MapGroup("/api/dle");

api.MapGet("main.php", () => new
{
    news = movies.OrderByDescending(IdOf).Take(settings.GetValue("MainCount", 12))
});

// "1" is a category; "1,7" is category 1 with genre 7: a movie must carry every id.
api.MapGet("category.php", (string id, int? page) =>
    Page(movies.Where(movie => Split(id).All(Split(Field(movie, "category")).Contains)), page ?? 1));

api.MapGet("movie.php", (int id) => Find(id) is { } movie ? Results.Json(new { movie }) : Results.NotFound());

api.MapGet("search.php", (string q, int? page) =>
    Page(movies.Where(movie => new[] { "title", "alt_name", "title_ru" }
        .Any(name => Field(movie, name).Contains(q.Trim(), StringComparison.OrdinalIgnoreCase))), page ?? 1));

// The actor's id is the name as it stands in the movies' actors field.
api.MapGet("actor.php", (string id, int? page) =>
    Page(movies.Where(movie => Split(Field(movie, "actors")).Contains(id.Trim())), page ?? 1));

// The movies of a comma-joined id list, in the list's order, on one page.
api.MapGet("get_history.php", (string history) =>
{
    var found = Split(history).Select(id => int.TryParse(id, out var movieId) ? Find(movieId) : null)
        .OfType<JsonObject>().ToList();
    return new
    {
        news = found,
        pagination = new { current_page = 1, per_page = found.Count, total_items = found.Count, total_pages = 1 }
    };
});

var pc = api.MapGroup("/pc");

// One stable user id per device id.
pc.MapGet("register_user.php", (string device_id) =>
{
    int id;
    lock (users)
    {
        if (!users.TryGetValue(device_id, out id))
            users[device_id] = id = users.Count + 1;
    }
    return new
    {
        id,
        login = $"user{id}",
        device_id,
        latest_version = settings["LatestVersion"],
        playable = settings.GetValue("Playable", true),
        works = settings.GetValue("Works", true),
        iframe = settings.GetValue("Iframe", false)
    };
});

// Oldest first, as they were added.
pc.MapGet("get_favorites.php", (int user_id, int? page) =>
{
    lock (favorites)
        return Page(FavoritesOf(user_id).Select(Find).OfType<JsonObject>().ToList(), page ?? 1);
});

pc.MapPost("add_favorite.php", (JsonObject body) =>
{
    var movieId = (int)body["movie_id"]!;
    lock (favorites)
    {
        var list = FavoritesOf((int)body["user_id"]!);
        var added = Find(movieId) != null && !list.Contains(movieId);
        if (added)
            list.Add(movieId);
        return new { success = added };
    }
});

pc.MapPost("remove_favorite.php", (JsonObject body) =>
{
    lock (favorites)
        return new { success = FavoritesOf((int)body["user_id"]!).Remove((int)body["movie_id"]!) };
});

// The installer of the latest version: made-up bytes, sent with their length.
pc.MapGet("download_update.php", (string version) =>
    version == settings["LatestVersion"]
        ? Results.File(installer, "application/octet-stream", $"GeekMovies-Setup-{version}.exe")
        : Results.NotFound());

app.Run();
