using System.Security.Cryptography;
using System.Text;

namespace WELVORO.Core.Concurrency;

/// <summary>
/// Cross-process coordination lock backed by an exclusively opened lock file that is released automatically when the
/// process exits or the handle is disposed.
/// </summary>
public sealed class CrossProcessFileLock : IDisposable
{
  private FileStream? stream;

  private CrossProcessFileLock(FileStream stream)
  {
    this.stream = stream;
  }

  /// <summary>
  /// 400 attempts 50 ms apart give roughly 20 seconds before a TimeoutException.
  /// </summary>
  public static ValueTask<CrossProcessFileLock> AcquireAsync(
    string lockDirectory,
    string key,
    CancellationToken cancellationToken = default) =>
    AcquireWithRetriesAsync(lockDirectory, key, 400, cancellationToken);

  /// <summary>
  /// Retries every 50 ms until the lock is free or the token is cancelled.
  /// </summary>
  public static ValueTask<CrossProcessFileLock> AcquireUntilAvailableAsync(
    string lockDirectory,
    string key,
    CancellationToken cancellationToken = default) =>
    AcquireWithRetriesAsync(lockDirectory, key, null, cancellationToken);

  private static async ValueTask<CrossProcessFileLock> AcquireWithRetriesAsync(
    string lockDirectory,
    string key,
    int? maxAttempts,
    CancellationToken cancellationToken)
  {
    string path = GetLockPath(lockDirectory, key);
    int attempts = 0;
    while (true)
    {
      try
      {
        // The path is passed by ref, so a switch to the hashed name carries over to later attempts
        // and to the timeout message.
        return TryAcquire(ref path);
      }
      catch (IOException ex) when (IsLockContention(ex))
      {
      }

      // Only contention is retried. Any other IOException propagates at once.
      attempts++;
      if (maxAttempts.HasValue && attempts >= maxAttempts.Value)
        throw new TimeoutException($"Timed out waiting for filesystem lock '{path}'.");

      await Task.Delay(TimeSpan.FromMilliseconds(50), cancellationToken).ConfigureAwait(false);
    }
  }

  /// <summary>
  /// Attempts to acquire a coordination lock without waiting. A null return means the lock is currently owned
  /// by another process; filesystem failures still throw normally.
  /// </summary>
  public static CrossProcessFileLock? TryAcquire(string lockDirectory, string key)
  {
    string path = GetLockPath(lockDirectory, key);
    try
    {
      return TryAcquire(ref path);
    }
    catch (IOException ex) when (IsLockContention(ex))
    {
      return null;
    }
  }

  /// <summary>
  /// Waits up to the timeout, 50 ms between attempts, for the lock of a directory as a whole; null
  /// when another process still holds it then.
  /// </summary>
  public static CrossProcessFileLock? TryAcquire(string lockDirectory, TimeSpan timeout)
  {
    DateTime deadline = DateTime.UtcNow + timeout;
    while (true)
    {
      CrossProcessFileLock? acquired = TryAcquire(lockDirectory, "directory");
      if (acquired is not null || DateTime.UtcNow >= deadline)
        return acquired;
      Thread.Sleep(50);
    }
  }

  public void Dispose()
  {
    // Interlocked ensures repeated or concurrent Dispose calls close the handle only once.
    Interlocked.Exchange(ref stream, null)?.Dispose();
  }

  private static string GetLockPath(string lockDirectory, string key)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(lockDirectory);
    ArgumentException.ThrowIfNullOrWhiteSpace(key);

    Directory.CreateDirectory(lockDirectory);
    // Characters other than letters and digits become '_', so keys such as "a.b" and "a-b" share
    // one lock file.
    string fileNameKey = string.Create(key.Length, key, static (span, source) =>
    {
      for (int i = 0; i < source.Length; i++)
        span[i] = char.IsLetterOrDigit(source[i]) ? source[i] : '_';
    });
    string fileName = fileNameKey + ".lock";
    // This limit is counted in UTF-16 characters. Longer names use a hash of the key instead.
    return Path.Combine(lockDirectory, fileName.Length > 255 ? HashedFileName(fileNameKey) : fileName);
  }

  private static CrossProcessFileLock TryAcquire(ref string path)
  {
    try
    {
      // FileShare.None makes every other open fail while this handle lives. The file itself stays
      // on disk.
      return new CrossProcessFileLock(File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
    }
    catch (PathTooLongException) when (Encoding.UTF8.GetByteCount(Path.GetFileName(path)) > 255)
    {
      path = Path.Combine(Path.GetDirectoryName(path)!, HashedFileName(Path.GetFileNameWithoutExtension(path)));
      return new CrossProcessFileLock(File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
    }
  }

  private static string HashedFileName(string key)
  {
    // Upper-casing makes hashed names ignore key case. The result is always 73 characters: "key_",
    // 64 hex digits and ".lock".
    byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(key.ToUpperInvariant()));
    return $"key_{Convert.ToHexString(hash)}.lock";
  }

  private static bool IsLockContention(IOException ex)
  {
    if (OperatingSystem.IsWindows())
    {
      int error = ex.HResult;
      // ERROR_LOCK_VIOLATION or ERROR_SHARING_VIOLATION, expressed as HRESULTs.
      return error == unchecked((int)0x80070021) || error == unchecked((int)0x80070020);
    }

    return ex.HResult == (OperatingSystem.IsLinux() || OperatingSystem.IsAndroid() ? 11 : 35);
  }
}
