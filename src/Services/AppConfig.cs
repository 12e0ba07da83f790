/*
 * Holds three server-reported flags, with Playable true before any check. UpdateFromCheck copies
 * them together, then raises ConfigChanged so subscribers can re-read them.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using GeekMovies.Models;

namespace GeekMovies.Services;

public class AppConfig
{
    public bool Works { get; set; }
    public bool Playable { get; set; } = true;
    public bool Iframe { get; set; }

    public event Action? ConfigChanged;

    public void UpdateFromCheck(AppVersionCheckResult result)
    {
        Works = result.Works;
        Playable = result.Playable;
        Iframe = result.Iframe;
        ConfigChanged?.Invoke();
    }
}
