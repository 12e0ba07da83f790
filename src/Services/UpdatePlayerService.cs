namespace GeekMovies.Services;

/// <summary>
/// The player check at launch: the registration reply's works, playable and iframe flags go into
/// AppConfig, which raises ConfigChanged. App calls it synchronously on a pool thread.
/// </summary>
public class UpdatePlayerService
{
    private readonly UserSessionManager _sessionManager;
    private readonly AppConfig _appConfig;

    public UpdatePlayerService(UserSessionManager sessionManager, AppConfig appConfig)
    {
        _sessionManager = sessionManager;
        _appConfig = appConfig;
    }

    public void CheckAndRun()
    {
        var result = _sessionManager.EnsureRegisteredAndCheckUpdateAsync().GetAwaiter().GetResult();
        _appConfig.UpdateFromCheck(result);
    }
}
