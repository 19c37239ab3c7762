using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Diagnostics;

namespace TabExplorer.Services;

/// <summary>
/// Checks the update server for a newer release and installs it.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// The version manifest fetched from the server: <c>{"version":"1.0.1","installer":"…"}</c>.
    /// </summary>
    public const string ManifestUrl = "https://updates.example/explore/version.json";

    /// <summary>Product page — "what's new" and release notes.</summary>
    public const string ProductUrl = "https://updates.example/explore";

    /// <summary>
    /// The running version, taken from the build's informational version
    /// (<c>&lt;Version&gt;</c> in the project file). The leading digits with the
    /// git-hash suffix stripped, so it compares cleanly against a manifest version.
    /// </summary>
    public static string CurrentVersion
    {
        get
        {
            var informational = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                // Strip the "+<sha>" build suffix the SDK appends to Core versions.
                int plus = informational.IndexOf('+');
                return plus > 0 ? informational[..plus] : informational;
            }

            Version? asmVersion = Assembly.GetExecutingAssembly().GetName().Version;
            return asmVersion is null ? "1.0.0" : $"{asmVersion.Major}.{asmVersion.Minor}.{asmVersion.Build}";
        }
    }

    /// <summary>The update found by the last <see cref="CheckAsync"/>, or <c>null</c>.</summary>
    public static UpdateInfo? Available { get; private set; }

    /// <summary>Whether an update has been found.</summary>
    public static bool HasUpdate => Available is not null;

    /// <summary>Raised when <see cref="Available"/> is set.</summary>
    public static event EventHandler? Changed;

    /// <summary>
    /// Fetches the manifest and decides whether it is newer. Silent on any network
    /// failure — an unreachable update server should never disturb the user.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
            // Ask for a fresh copy rather than a cached one.
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            string json = await http.GetStringAsync(ManifestUrl).ConfigureAwait(false);
            UpdateInfo? info = JsonSerializer.Deserialize<UpdateInfo>(json);
            if (info is null || string.IsNullOrWhiteSpace(info.Version)) return null;

            if (TryParse(info.Version, out Version? latest) &&
                TryParse(CurrentVersion, out Version? current) &&
                latest > current)
            {
                if (string.IsNullOrWhiteSpace(info.Installer))
                    info.Installer = "https://updates.example/explore/installer.exe";
                Available = info;
                Changed?.Invoke(null, EventArgs.Empty);
                return info;
            }
        }
        catch
        {
            // No network, server down, bad manifest — treated as "no update".
        }
        return null;
    }

    /// <summary>
    /// Downloads the installer to a new file in the temp folder and starts it. Throws, running
    /// nothing, where the manifest names an installer that is not on the update server over https.
    /// </summary>
    public static async Task RunUpdateAsync()
    {
        string? url = Available?.Installer;
        if (string.IsNullOrWhiteSpace(url)) url = "https://updates.example/explore/installer.exe";
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? installer) || installer.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(installer.Host, new Uri(ManifestUrl).Host, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The update's installer is not on the update server: {url}");

        // A new name each time, so no file that was placed or left there beforehand is run.
        string dest = Path.Combine(Path.GetTempPath(), $"TabExplorer-Setup-{Guid.NewGuid():N}.exe");
        using HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
        byte[] bytes = await http.GetByteArrayAsync(installer).ConfigureAwait(false);
        await File.WriteAllBytesAsync(dest, bytes).ConfigureAwait(false);

        // Held open for reading only until the installer has started, so nothing replaces it
        // between the write and the start. UseShellExecute so its UAC elevation prompt appears.
        using (new FileStream(dest, FileMode.Open, FileAccess.Read, FileShare.Read))
            Process.Start(new ProcessStartInfo { FileName = dest, UseShellExecute = true });
    }

    /// <summary>Parses "1.7" or "1.7.0" loosely — a missing third part is patch 0.</summary>
    private static bool TryParse(string value, out Version version)
    {
        string v = value.Trim();
        if (v.Split('.').Length == 2) v += ".0";
        return Version.TryParse(v, out version!);
    }
}
