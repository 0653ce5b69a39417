using System;

namespace cydetra.Services;

/// <summary>The log every helper writes to; the view models implement it.</summary>
public interface ILogger
{
    void LogInfo(string message);
    void LogWarning(string message);
    void LogError(string message, Exception? ex = null);
    void LogDebug(string message);
    void LogInternalOnly(string message);
    void UpdateFlashProgress(long bytesWritten, long totalBytes);
}
