/*
 * Writes timestamped debug messages to a per-plugin log file under App_Data, and lets callers
 * clear, locate or read that file. A static semaphore makes writes, clears and reads take turns
 * across all instances. The path is built from PluginLog.SystemName without spaces and cached in a
 * static field. Messages are written only when the instance was created with showDebugInfo set to
 * true, and errors are swallowed.
 */
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.SageAccounting.Logger;

public class ZENDATRALogger(bool showDebugInfo = false)
{
    #region Fields 

    private readonly bool _showDebugInfo = showDebugInfo;
    /// <summary>
    /// Static, so every logger instance shares one lock; a count of 1 admits one holder at a time.
    /// </summary>
    private static readonly SemaphoreSlim _semaphore = new(1, 1);

    private static string _pluginLogPath;
    private const long MaxLogSize = 10 * 1024 * 1024; // 10 MB

    #endregion

    #region Utilities

    private static string ResolveLogFilePath()
    {
        if (_pluginLogPath == null)
        {
            var systemName = PluginLog.SystemName.Replace(" ", "");
            // A name that is empty after removing spaces, such as "  ", falls back to "unknown".
            systemName = systemName.Length == 0 ? "unknown" : systemName;
            _pluginLogPath = EngineContext.Current.Resolve<INopFileProvider>().MapPath("~/App_Data/MelveVo/" + systemName + "/SageLog.log");
        }
        return _pluginLogPath;
    }

    #endregion

    #region Methods

    public async Task LogMessageAsync(string message)
    {
        try
        {
            if (!_showDebugInfo) return;

            // Add date & time to every message
            message = $"{DateTime.Now:dd-MM-yyyy HH:mm:ss}:{Environment.NewLine} {message}";

            await _semaphore.WaitAsync();
            try
            {
                var fileInfo = new FileInfo(ResolveLogFilePath());

                // Once the file passes 10 MB it is deleted, so the next message starts a fresh
                // file.
                if (fileInfo.Exists && fileInfo.Length > MaxLogSize)
                {
                    fileInfo.Delete();
                }
                // Needed on the first write and after a deletion; does nothing if the folder
                // exists.
                Directory.CreateDirectory(fileInfo.DirectoryName!);
                await using var fs = new FileStream(fileInfo.FullName, FileMode.Append, FileAccess.Write, FileShare.Read);
                await using var sw = new StreamWriter(fs);
                await sw.WriteLineAsync(message);
            }
            finally
            {
                _semaphore.Release();
            }
        }
        catch
        {
            // Fail silently—logging should never break the app
        }
    }

    public void ClearLogFile()
    {
        // Blocks the calling thread until the lock is free.
        _semaphore.Wait();
        try
        {
            var fileInfo = new FileInfo(ResolveLogFilePath());
            if (fileInfo.Exists)
                fileInfo.Delete();
        }
        catch
        {
            // Ignore errors
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public string GetLogFilePath() => ResolveLogFilePath();

    /// <summary>
    /// Safely reads the entire log file as a byte array.
    /// Returns null if reading fails or file doesn't exist.
    /// </summary>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        await _semaphore.WaitAsync();
        try
        {
            var logFile = ResolveLogFilePath();
            // A missing file gives null, the same result as a failed read.
            if (!File.Exists(logFile))
                return null;
            
            return await File.ReadAllBytesAsync(logFile);
        }
        catch
        {
            // In a critical logging failure, we avoid throwing
            return null;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    #endregion
}
