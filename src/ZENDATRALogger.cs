using System.Text;
using Microsoft.AspNetCore.Hosting;

namespace MelveVo.Plugin.Payments.NexiXPayPayment;

/// <summary>
/// Level of an entry of the plug-in's debug log.
/// </summary>
public enum ZENDATRALogType
{
    Information,
    Warning
}

/// <summary>
/// The plug-in's debug log file (App_Data under the content root). It writes only when called;
/// the callers check the debug setting. Register it as a singleton.
/// </summary>
public class ZENDATRALogger
{
    private readonly string _logFilePath;
    private static readonly SemaphoreSlim _fileLock = new(1, 1);

    public ZENDATRALogger(IWebHostEnvironment webHostEnvironment)
    {
        _logFilePath = Path.Combine(webHostEnvironment.ContentRootPath, "App_Data", $"{PluginLog.SystemName}.log");
    }

    /// <summary>Gets the full path of the log file.</summary>
    public string GetLogFilePath() => _logFilePath;

    /// <summary>Appends a message to the log file.</summary>
    public Task LogMessageAsync(string message) => AddAsync(ZENDATRALogType.Information, message);

    /// <summary>Appends an entry to the log file.</summary>
    /// <param name="type">Entry level</param>
    /// <param name="message">Message</param>
    /// <param name="fullMessage">Further details, if any</param>
    /// <param name="exception">Exception, if any</param>
    /// <param name="addTimestamp">Whether the entry starts with the UTC time</param>
    public async Task AddAsync(ZENDATRALogType type, string message, string fullMessage = null,
        Exception exception = null, bool addTimestamp = true)
    {
        var entry = new StringBuilder();
        if (addTimestamp)
            entry.Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(' ');
        entry.Append('[').Append(type).Append("] ").AppendLine(message);
        if (!string.IsNullOrWhiteSpace(fullMessage))
            entry.AppendLine(fullMessage);
        if (exception != null)
            entry.AppendLine(exception.ToString());

        await _fileLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath)!);
            await File.AppendAllTextAsync(_logFilePath, entry.ToString());
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>Reads the log file; null when there is none.</summary>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        await _fileLock.WaitAsync();
        try
        {
            return File.Exists(_logFilePath) ? await File.ReadAllBytesAsync(_logFilePath) : null;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>Empties the log file.</summary>
    public void ClearLogFile()
    {
        _fileLock.Wait();
        try
        {
            if (File.Exists(_logFilePath))
                File.WriteAllText(_logFilePath, string.Empty);
        }
        finally
        {
            _fileLock.Release();
        }
    }
}
