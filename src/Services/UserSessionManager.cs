/*
 * Keeps a device id in a local app-storage file, generating it from hashed machine details when
 * the file is empty, and registers it through ApiService to get a user id, caching both in fields.
 * EnsureRegisteredAsync reuses the cache once both are set; EnsureRegisteredAndCheckUpdateAsync
 * always calls the server and also returns the latest version and playback flags.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using GeekMovies.Models;
using Windows.Storage;
using Microsoft.Win32;

namespace GeekMovies.Services;

public class UserSessionManager
{
    private readonly ApiService _apiService;
    private int? _userId;
    private string? _deviceId;
    private const string DeviceIdFileName = "device_id.txt";

    public int? UserId => _userId;

    public string? DeviceId => _deviceId;

    public UserSessionManager(ApiService apiService)
    {
        _apiService = apiService;
    }
    
    public async Task<int> EnsureRegisteredAsync()
    {
        // After a first successful call, later calls return the cached id without reading the file
        // or calling the server.
        if (_userId.HasValue && !string.IsNullOrEmpty(_deviceId)) return _userId.Value;
        
        _deviceId = await GetDeviceIdAsync();
        var result = await _apiService.RegisterUserAsync(_deviceId);
        _userId = result.Id;
        // The server's device id replaces the local one in memory only; the file keeps what was
        // saved.
        _deviceId = result.DeviceId;
        return result.Id;
    }

    public async Task<AppVersionCheckResult> EnsureRegisteredAndCheckUpdateAsync()
    {
        // Always re-registers, and unlike EnsureRegisteredAsync keeps the local device id rather
        // than the server's.
        _deviceId = await GetDeviceIdAsync();
        var result = await _apiService.RegisterUserAsync(_deviceId);
        _userId = result.Id;

        return new AppVersionCheckResult
        {
            UserId = result.Id,
            LatestVersion = result.LatestVersion,
            Works = result.Works,
            Playable = result.Playable,
            Iframe = result.Iframe
        };
    }
    
    private async Task<string> GetDeviceIdAsync()
    {
        var deviceId = await LoadDeviceIdAsync();
        
        // LoadDeviceIdAsync creates an empty file when none exists, so an empty result also leads
        // to a new id.
        if (!string.IsNullOrEmpty(deviceId))
            return deviceId;
        
        var newId = GenerateDeviceId();
        await SaveDeviceIdAsync(newId);
        
        return newId;
    }
    
    private string GenerateDeviceId()
    {
        try
        {
            var builder = new StringBuilder();
            var machineGuid = GetMachineId();
            if (!string.IsNullOrEmpty(machineGuid))
                builder.Append(machineGuid);

            builder.Append(Environment.MachineName);
            builder.Append(Environment.UserName);
            builder.Append(Environment.OSVersion.VersionString);

            var raw = builder.ToString();
            // Keeps the first 16 of SHA-256's 32 bytes, giving "pc_" plus 32 lowercase hex digits;
            // the same machine, user and OS version give the same id.
            var hash = BitConverter.ToString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)), 0, 16)
                .Replace("-", "")
                .ToLower();
            
            return $"pc_{hash}";
        }
        catch
        {
            // The fallback is a random GUID in N format, also 32 hex digits, which stays stable
            // only once saved.
            return $"pc_{Guid.NewGuid():N}";
        }
    }

    private string? GetMachineId()
    {
        try
        {
            // A missing key, missing value or access error gives null, and the hash is then built
            // without it.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString();
        }
        catch
        {
            return null;
        }
    }
    
    private async Task<string?> LoadDeviceIdAsync()
    {
        try
        {
            var localFolder = ApplicationData.Current.LocalFolder;
            var file = await localFolder.CreateFileAsync(DeviceIdFileName, CreationCollisionOption.OpenIfExists);
            return await FileIO.ReadTextAsync(file);
        }
        catch
        {
            return null;
        }
    }
    
    private async Task SaveDeviceIdAsync(string deviceId)
    {
        try
        {
            var localFolder = ApplicationData.Current.LocalFolder;
            var file = await localFolder.CreateFileAsync(DeviceIdFileName, CreationCollisionOption.ReplaceExisting);
            // Failures are ignored, so the id then lasts only for this session and a new one is
            // generated on the next start.
            await FileIO.WriteTextAsync(file, deviceId);
        }
        catch
        {
        }
    }
}
