/*
 * Keeps license key entries as a JSON array in one file, one entry per software name. Each public
 * method takes the same semaphore and then does a full read, or read-modify-write, of the file
 * through ReadAllAsync and WriteAllAsync, so calls through one instance never overlap. Reading
 * treats a missing or blank file as an empty list and accepts a file holding a single object as a
 * one-entry list. Writing always replaces the whole file.
 */
using System.Text.Json;
using Galsanor.License.Abstractions;
using Galsanor.License.Models;

namespace Galsanor.License.Persistence;

/// <summary>
/// File-based implementation of <see cref="ILicenseKeyStore"/>. Reads/writes a JSON array of entries at the
/// given path, so multiple product licenses are supported out of the box.
/// </summary>
public sealed class JsonLicenseKeyStore : ILicenseKeyStore
{
  private static readonly JsonSerializerOptions SerializerOptions = new()
  {
    WriteIndented = true,
  };

  private readonly string _filePath;
  /// <summary>
  /// Taken by every public method and not reentrant, so the private helpers never take it and
  /// public methods must not call each other while holding it.
  /// </summary>
  private readonly SemaphoreSlim _fileLock = new(1, 1);

  /// <param name="filePath">File path, e.g. <c>license.json</c>.</param>
  public JsonLicenseKeyStore(string filePath)
  {
    if (string.IsNullOrWhiteSpace(filePath))
    {
      throw new ArgumentException("Il percorso del file non può essere vuoto.", nameof(filePath));
    }
    _filePath = filePath;
  }

  /// <inheritdoc />
  public async Task SaveAsync(StoredLicenseKeys storedKeys, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(storedKeys);

    await _fileLock.WaitAsync(cancellationToken);
    try
    {
      // Read, change and write happen under one hold of the lock, so two saves cannot lose each
      // other's entries.
      List<StoredLicenseKeys> all = await ReadAllAsync(cancellationToken);

      // Remove existing entries for the same software, before re-inserting the new snapshot
      all.RemoveAll(x => string.Equals(x.SoftwareName, storedKeys.SoftwareName, StringComparison.Ordinal));
      // Because every entry with the same ordinal name was just removed, the list now holds
      // exactly one entry for this software, placed at the end.
      all.Add(storedKeys);

      await WriteAllAsync(all, cancellationToken);
    }
    finally
    {
      _fileLock.Release();
    }
  }

  /// <inheritdoc />
  public async Task<StoredLicenseKeys?> LoadAsync(string softwareName, CancellationToken cancellationToken = default)
  {
    await _fileLock.WaitAsync(cancellationToken);
    try
    {
      List<StoredLicenseKeys> all = await ReadAllAsync(cancellationToken);
      // Matching is ordinal, so "App" and "app" are different entries. The result is null when no
      // entry matches.
      return all.FirstOrDefault(x => string.Equals(x.SoftwareName, softwareName, StringComparison.Ordinal));
    }
    finally
    {
      _fileLock.Release();
    }
  }

  /// <inheritdoc />
  public async Task<IReadOnlyList<StoredLicenseKeys>> LoadAllAsync(CancellationToken cancellationToken = default)
  {
    await _fileLock.WaitAsync(cancellationToken);
    try
    {
      return await ReadAllAsync(cancellationToken);
    }
    finally
    {
      _fileLock.Release();
    }
  }

  /// <summary>
  /// Writes the given licenses only if the store is still empty. Returns <c>true</c> when they were written.
  /// </summary>
  public async Task<bool> InitializeAsync(IReadOnlyList<StoredLicenseKeys> licenses, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(licenses);

    await _fileLock.WaitAsync(cancellationToken);
    try
    {
      List<StoredLicenseKeys> existing = await ReadAllAsync(cancellationToken);
      // Any existing entry blocks the write, so seed data can never overwrite keys that are
      // already stored.
      if (existing.Count > 0)
      {
        return false;
      }

      await WriteAllAsync(licenses, cancellationToken);
      return true;
    }
    finally
    {
      _fileLock.Release();
    }
  }

  private async Task<List<StoredLicenseKeys>> ReadAllAsync(CancellationToken cancellationToken)
  {
    if (!File.Exists(_filePath))
    {
      return new List<StoredLicenseKeys>();
    }

    string json = await File.ReadAllTextAsync(_filePath, cancellationToken);
    if (string.IsNullOrWhiteSpace(json))
    {
      return new List<StoredLicenseKeys>();
    }

    try
    {
      // A file whose JSON is the literal null deserializes to null and is returned as an empty
      // list.
      return JsonSerializer.Deserialize<List<StoredLicenseKeys>>(json, SerializerOptions) ?? new List<StoredLicenseKeys>();
    }
    catch (JsonException)
    {
      // Per-installation file format (a single StoredLicenseKeys object) is also supported.
      StoredLicenseKeys? single = JsonSerializer.Deserialize<StoredLicenseKeys>(json, SerializerOptions);
      // This second parse is outside the try, so a file that is neither an array nor an object
      // makes the JsonException reach the caller.
      return single is null ? new List<StoredLicenseKeys>() : new List<StoredLicenseKeys> { single };
    }
  }

  private async Task WriteAllAsync(IEnumerable<StoredLicenseKeys> licenses, CancellationToken cancellationToken)
  {
    // For a bare name such as license.json the directory is empty, so no folder is created.
    string? directory = Path.GetDirectoryName(_filePath);
    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
    {
      Directory.CreateDirectory(directory);
    }

    // File.Create truncates any existing file before the new array is written, so every write
    // replaces the file's full contents.
    await using FileStream stream = File.Create(_filePath);
    await JsonSerializer.SerializeAsync(stream, licenses, SerializerOptions, cancellationToken);
  }
}
