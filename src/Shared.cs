/*
 * Installs and launches one per-user copy of the bridge executable, stores its pairing settings
 * and pairs it with a server. BridgeInstall.Prepare runs first. A published executable started
 * from elsewhere copies itself into the data directory, starts that copy and returns false. The
 * installed copy takes a named mutex, registers startup and link entries, and clears old update
 * downloads. BridgeSettings keeps the server URL and token in settings.json in the same directory
 * and completes its Changed task on each save. BridgePairing sends a pairing code to the server
 * and saves the returned token through BridgeSettings.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

internal record PairRequest([property: JsonPropertyName("server_url")] string ServerUrl, [property: JsonPropertyName("code")] string Code);
internal record PairResult(bool Paired, string? TerminalCode, string? Message);
internal record ThaiIdCardData(
    [property: JsonPropertyName("id_card_number")] string IdCardNumber,
    [property: JsonPropertyName("full_name")] string FullName,
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("subdistrict")] string Subdistrict,
    [property: JsonPropertyName("district")] string District,
    [property: JsonPropertyName("province")] string Province,
    [property: JsonPropertyName("photo")] string? Photo);
internal record CardEvent(long Version, bool CardPresent, ThaiIdCardData? Card = null);

internal static class BridgeInstall
{
    public static string DataDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrineNix");
    public const string LinkScheme = "prinenix";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "PrineNix";
    static Mutex? singleInstance;
    static string InstalledExe => Path.Combine(DataDirectory, "PrineNix.exe");
    public static string UpdateDirectory => Path.Combine(DataDirectory, "update");
    /// <summary>
    /// A single-file published app reports an empty Assembly.Location, so this is true only for
    /// that kind of deployment.
    /// </summary>
    public static bool IsPublishedExe => string.IsNullOrEmpty(typeof(BridgeInstall).Assembly.Location);

    /// <summary>
    /// Returns true only when this process should go on running, meaning it is the installed copy
    /// and the first instance in the session.
    /// </summary>
    public static bool Prepare()
    {
        Directory.CreateDirectory(DataDirectory);
        var currentExe = Environment.ProcessPath ?? string.Empty;
        // Paths are compared case-insensitively, as Windows paths are. A copy run from any other
        // folder replaces the installed file and hands over to it.
        if (IsPublishedExe && !string.Equals(currentExe, InstalledExe, StringComparison.OrdinalIgnoreCase))
        {
            // A running installed copy holds its file open, so it is stopped before File.Copy
            // overwrites it.
            StopInstalledCopy();
            File.Copy(currentExe, InstalledExe, true);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(InstalledExe) { UseShellExecute = false, WorkingDirectory = DataDirectory });
            return false;
        }

        // The mutex is kept in a static field so it stays owned for the whole life of the process.
        singleInstance = new Mutex(true, @"Local\PrineNix", out var createdNew);
        if (!createdNew)
            return false;
        if (IsPublishedExe && OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so that a folder name with spaces still starts the right file at
            // logon.
            key.SetValue(RunValue, $"\"{InstalledExe}\"");
            RegisterLink();
            DeleteUpdateDownloads();
        }
        return true;
    }

    static void DeleteUpdateDownloads()
    {
        try
        {
            if (Directory.Exists(UpdateDirectory))
                Directory.Delete(UpdateDirectory, true);
        }
        catch (Exception)
        {
            // A stale update folder must never prevent the installed bridge from starting.
        }
    }

    static void RegisterLink()
    {
        if (!OperatingSystem.IsWindows())
            return;

        // Registers the prinenix: scheme for the current user. The command passes the whole link
        // to the installed exe as "%1".
        using var root = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{LinkScheme}");
        root.SetValue("", "URL:PrineNix");
        root.SetValue(@"URL Protocol", "");
        using var icon = root.CreateSubKey(@"DefaultIcon");
        icon.SetValue("", $"\"{InstalledExe}\",0");
        using var command = root.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{InstalledExe}\" \"%1\"");
    }

    static void StopInstalledCopy()
    {
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("PrineNix"))
        {
            try
            {
                // Skips this process so a copy never kills itself. Reading MainModule can throw
                // for other processes, and the empty catch swallows that.
                if (process.Id == Environment.ProcessId) continue;
                if (string.Equals(process.MainModule?.FileName, InstalledExe, StringComparison.OrdinalIgnoreCase))
                {
                    process.Kill();
                    // Waits up to 5 seconds for the process to exit so its file lock is released
                    // before the copy.
                    process.WaitForExit(5000);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                process.Dispose();
            }
        }
    }
}

internal sealed class BridgeSettings
{
    private record Stored([property: JsonPropertyName("server_url")] string? ServerUrl, [property: JsonPropertyName("token")] string? Token);
    readonly string path = Path.Combine(BridgeInstall.DataDirectory, "settings.json");
    readonly object sync = new();
    Stored stored;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Changed does not resume on the thread
    /// that called Save.
    /// </summary>
    TaskCompletionSource changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public BridgeSettings(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        stored = Load() ?? Legacy(configuration);
    }

    public string? ServerUrl { get { lock (sync) return stored.ServerUrl; } }
    public string? Token { get { lock (sync) return stored.Token; } }
    public bool Paired => !string.IsNullOrWhiteSpace(ServerUrl) && !string.IsNullOrWhiteSpace(Token);
    public string? RelayError { get; set; }
    public Task Changed { get { lock (sync) return changed.Task; } }

    public void Save(string serverUrl, string? token)
    {
        TaskCompletionSource old;
        lock (sync)
        {
            stored = new Stored(serverUrl.TrimEnd('/'), token);
            File.WriteAllText(path, JsonSerializer.Serialize(stored));
            // The pending task is swapped under the lock and completed outside it. Waiters from
            // before the save are woken, and later readers get a new, unfinished task.
            old = changed;
            changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        old.TrySetResult();
    }
    /// <summary>
    /// Keeps the URL and drops the token, which makes Paired false. Does nothing when no URL is
    /// stored.
    /// </summary>
    public void ClearToken() { var url = ServerUrl; if (url is not null) Save(url, null); }

    /// <summary>
    /// A missing, unreadable or malformed file gives null, and the constructor then falls back to
    /// Legacy.
    /// </summary>
    Stored? Load() { try { return File.Exists(path) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(path)) : null; } catch (Exception) { return null; } }

    Stored Legacy(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        var url = configuration["ServerUrl"]?.TrimEnd('/');
        var tokenFile = Path.Combine(AppContext.BaseDirectory, "bridge-token.txt");
        var token = configuration["BridgeToken"];
        // The BridgeToken setting wins. Otherwise the trimmed contents of bridge-token.txt beside
        // the executable are used.
        if (string.IsNullOrWhiteSpace(token) && File.Exists(tokenFile)) token = File.ReadAllText(tokenFile).Trim();
        var migrated = new Stored(url, string.IsNullOrWhiteSpace(token) ? null : token);
        // The result is written only when a URL exists, so without one this migration runs again
        // at the next start.
        if (migrated.ServerUrl is not null) File.WriteAllText(path, JsonSerializer.Serialize(migrated));
        return migrated;
    }
}

internal sealed class BridgePairing(System.Net.Http.IHttpClientFactory httpClientFactory, BridgeSettings settings)
{
    public async Task<PairResult> Pair(string serverUrl, string code, CancellationToken cancellationToken)
    {
        var client = httpClientFactory.CreateClient();
        client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await client.PostAsJsonAsync($"{serverUrl}/api/bridge/activate", new { code }, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            string? error = null;
            // A failure body that is not JSON leaves error null, and the fixed fallback message is
            // returned.
            try { using var failure = JsonDocument.Parse(body); error = ServerMessage(failure.RootElement); } catch (JsonException) { }
            return new(false, null, error ?? "จับคู่ไม่สำเร็จ กรุณาลองอีกครั้ง");
        }
        using var document = JsonDocument.Parse(body);
        // GetProperty throws if access_token is absent. A JSON null token is saved as null,
        // leaving Paired false.
        var token = document.RootElement.GetProperty("access_token").GetString();
        settings.Save(serverUrl, token);
        // The terminal code is optional and is null when terminal or terminal.code is missing.
        var terminal = document.RootElement.TryGetProperty("terminal", out var item) && item.TryGetProperty("code", out var value) ? value.GetString() : null;
        return new(true, terminal, null);
    }

    /// <summary>
    /// Prefers the first message of the first field in "errors" whose array is non-empty. For
    /// example, {"errors":{"code":["Invalid"]},"message":"x"} gives "Invalid". Otherwise it returns
    /// the top-level "message".
    /// </summary>
    static string? ServerMessage(JsonElement root)
    {
        if (root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Object)
            foreach (var field in errors.EnumerateObject())
                if (field.Value.ValueKind == JsonValueKind.Array && field.Value.GetArrayLength() > 0)
                    return field.Value[0].GetString();
        return root.TryGetProperty("message", out var message) ? message.GetString() : null;
    }
}
