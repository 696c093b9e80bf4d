/*
 * Appends each log line to a file named by startup time and also queues it in memory for upload.
 * Nothing is sent until Configure sets the server and token and starts the timer, and lines logged
 * before that wait in the queue. Each tick takes up to 200 lines, and a batch whose post throws
 * goes back to the end of the queue.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace DorraVan.Services.P2P;

/// <summary>
/// Client-side logging service.
/// - Writes logs to local files named log_YYYY-MM-DD_HH-mm-ss.txt in the logs folder
/// - Uploads pending logs to the server every 30 seconds via POST /upload-log
/// </summary>
public class LogService : IDisposable
{
    private readonly string _logDir;
    private readonly string _logFile;
    private readonly ConcurrentQueue<string> _uploadQueue = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private System.Threading.Timer? _uploadTimer;
    private string _clientId = "";
    private string _baseUrl = "";
    private string _apiToken = "";
    private readonly object _fileLock = new();

    public LogService()
    {
        _logDir = Path.Combine(P2PEngine.DataDir, "logs");
        Directory.CreateDirectory(_logDir);
        // New log file for every app run — timestamp at startup
        var ts = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        _logFile = Path.Combine(_logDir, $"log_{ts}.txt");
        // Runs before this run's file exists, since the first Log call creates it, so the five
        // newest earlier files are kept and the new one makes six.
        CleanOldLogs();
    }

    public string LogDirectory => _logDir;

    public void Configure(string clientId, string baseUrl, string apiToken)
    {
        _clientId = clientId;
        _baseUrl = baseUrl.TrimEnd('/');
        if (!_baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !_baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            _baseUrl = "http://" + _baseUrl;
        _apiToken = apiToken;

        // Cleared first so a repeated Configure replaces the token header instead of adding a
        // second one.
        _http.DefaultRequestHeaders.Clear();
        _http.DefaultRequestHeaders.Add(ApiClient.TokenHeader, _apiToken);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MoonlightP2P/3.1");

        // Only one timer lives at a time; the first upload fires 30 s after the latest Configure.
        _uploadTimer?.Dispose();
        _uploadTimer = new System.Threading.Timer(async _ => await UploadPendingAsync(), null,
            TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    public void Log(string level, string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss} [{level}] {message}";

        lock (_fileLock)
        {
            try { File.AppendAllText(_logFile, line + Environment.NewLine); }
            catch { }
        }

        _uploadQueue.Enqueue(line);
    }

    private async Task UploadPendingAsync()
    {
        if (string.IsNullOrWhiteSpace(_baseUrl) || _uploadQueue.IsEmpty) return;

        var batch = new List<string>();
        // With 450 lines queued, successive ticks send 200, 200 and then 50.
        while (batch.Count < 200 && _uploadQueue.TryDequeue(out var line))
            batch.Add(line);

        if (batch.Count == 0) return;

        try
        {
            var payload = new { clientId = _clientId, lines = batch };
            await _http.PostAsJsonAsync($"{_baseUrl}/upload-log", payload);
        }
        catch
        {
            // Re-queue on failure
            foreach (var line in batch)
                _uploadQueue.Enqueue(line);
        }
    }

    /// <summary>
    /// Sends a single batch of at most 200 lines, not the whole queue.
    /// </summary>
    public async Task FlushAsync()
    {
        await UploadPendingAsync();
    }

    private void CleanOldLogs()
    {
        try
        {
            // Keep only the latest 5 log files, delete the rest
            var logFiles = Directory.GetFiles(_logDir, "log_*.txt")
                .OrderByDescending(f => f)
                .Skip(5);
            foreach (var old in logFiles.ToList())
            {
                try { File.Delete(old); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Queued lines are not sent here; call FlushAsync first to send one more batch.
    /// </summary>
    public void Dispose()
    {
        _uploadTimer?.Dispose();
        _http.Dispose();
    }
}
