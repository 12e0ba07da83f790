using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using GeekMovies.Services;
using Xunit;

// Every test points the services at a stand-in through process-wide environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GeekMovies.Tests;

internal static class WindowsRuntimeOffWindows
{
    /// <summary>
    /// UserSessionManager's Windows.Storage calls fail here and are caught, but CsWinRT's module
    /// object throws the same DllNotFoundException again from its finalizer, which would end the test
    /// host; only that exception is let pass.
    /// </summary>
    [ModuleInitializer]
    internal static void IgnoreWinRtFinalizer() =>
        ExceptionHandling.SetUnhandledExceptionHandler(e =>
            e is DllNotFoundException && e.StackTrace?.Contains("WinRT.WinRTModule.Finalize") == true);
}

/// <summary>
/// Starts the catalogue stand-in on a free loopback port with the given settings, and keeps the
/// files that the services write (history, installer) in a folder of its own.
/// </summary>
public class StandIn : IDisposable
{
    private readonly Process _process;

    public string BaseUrl { get; }

    private static readonly string TempFolder = Path.GetTempPath();

    public string DataFolder { get; } =
        Directory.CreateDirectory(Path.Combine(TempFolder, "geekmovies-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public StandIn() : this(Array.Empty<string>())
    {
    }

    internal StandIn(params string[] settings)
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs")))
            root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root))!;
        var dll = Directory.GetFiles(Path.Combine(root, "stubs", "CatalogStandIn", "bin"), "CatalogStandIn.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/api/dle/";

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { dll, "--urls", $"http://127.0.0.1:{port}" }.Concat(settings))
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();

        using var client = new HttpClient();
        for (var tries = 0; ; tries++)
        {
            try
            {
                client.GetAsync(BaseUrl + "main.php").Result.EnsureSuccessStatusCode();
                break;
            }
            catch (Exception) when (tries < 100 && !_process.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>
    /// An ApiService as the app makes it, pointed at this stand-in.
    /// </summary>
    public ApiService CreateApi()
    {
        Environment.SetEnvironmentVariable("GEEKMOVIES_API_URL", BaseUrl);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
        Environment.SetEnvironmentVariable("TMPDIR", DataFolder);
        return new ApiService();
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.Dispose();
        Directory.Delete(DataFolder, true);
    }
}
