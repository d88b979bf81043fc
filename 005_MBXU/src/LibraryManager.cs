/*
 * Keeps a registry of libraries in a master SQLite index and creates, opens, renames and removes
 * them. Each library is its own SQLite database file named after its Guid inside the base
 * directory, and the master index records its name, path, timestamps and online flag.
 * InitializeAsync must run first: it creates the directory and master database and sets the
 * context every other public method checks through EnsureInitialized. Lookups use FindAsync, which
 * returns a tracked entity, so changing its fields and calling SaveChangesAsync writes them back.
 */
using Microsoft.EntityFrameworkCore;
using System.IO;
using Path = System.IO.Path;
using MBXU.MasterIndex;

namespace MBXU;

public class LibraryManager : IDisposable
{
    private readonly string _baseDirectory;
    private readonly string _masterDbPath;
    /// <summary>
    /// Null until InitializeAsync runs; one context is kept for the manager's whole life and
    /// disposed with it.
    /// </summary>
    private MasterIndexContext? _masterContext;
    private bool _disposed;

    public LibraryManager(string baseDirectory)
    {
        _baseDirectory = baseDirectory;
        _masterDbPath = Path.Combine(baseDirectory, "MasterIndex.db");
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        Directory.CreateDirectory(_baseDirectory);
        _masterContext = new MasterIndexContext(_masterDbPath);
        await _masterContext.Database.EnsureCreatedAsync(ct);
        MbxuLog.Info($"LibraryManager initialized: master index at {_masterDbPath}");
    }

    public async Task<LibraryEntry> CreateLibraryAsync(string name, CancellationToken ct = default)
    {
        EnsureInitialized();

        var entry = new LibraryEntry
        {
            Id = Guid.NewGuid(),
            Name = name,
            CreatedAt = DateTime.UtcNow,
            LastOpenedAt = DateTime.UtcNow,
            IsOnline = true
        };
        // The Guid-based file name keeps two libraries with the same display name from sharing a
        // file.
        entry.Path = Path.Combine(_baseDirectory, $"{entry.Id}.db");

        // The library database file is created and its schema ensured before the master row is
        // saved, so a failed save leaves the file with no entry.
        using (var libContext = new MbxuContext(entry.Path))
        {
            await libContext.Database.EnsureCreatedAsync(ct);
        }

        _masterContext!.Libraries.Add(entry);
        await _masterContext.SaveChangesAsync(ct);

        MbxuLog.Info($"Library created: {entry.Name} ({entry.Id}) at {entry.Path}");
        return entry;
    }

    /// <summary>
    /// The returned context is new and owned by the caller, who must dispose it; disposing the
    /// manager does not dispose it.
    /// </summary>
    public async Task<MbxuContext> OpenLibraryAsync(Guid libraryId, CancellationToken ct = default)
    {
        EnsureInitialized();

        var entry = await _masterContext!.Libraries.FindAsync(new object[] { libraryId }, ct)
            ?? throw new KeyNotFoundException($"Library {libraryId} not found in master index.");

        // A missing file is recorded as offline in the master index before the exception is
        // thrown, so the flag persists even though the open fails.
        if (!File.Exists(entry.Path))
        {
            entry.IsOnline = false;
            await _masterContext.SaveChangesAsync(ct);
            MbxuLog.Warn($"Library {entry.Name} ({libraryId}) database missing at {entry.Path}; marked offline");
            throw new FileNotFoundException($"Library database not found at {entry.Path}. Marked offline.");
        }

        entry.LastOpenedAt = DateTime.UtcNow;
        await _masterContext.SaveChangesAsync(ct);

        MbxuLog.Debug($"Library opened: {entry.Name} ({libraryId})");
        return new MbxuContext(entry.Path);
    }

    public async Task<List<LibraryEntry>> ListLibrariesAsync(CancellationToken ct = default)
    {
        EnsureInitialized();
        // AsNoTracking returns detached copies, so edits to them are not saved, unlike the tracked
        // entity from GetLibraryAsync.
        return await _masterContext!.Libraries.AsNoTracking()
            .OrderBy(x => x.Name)
            .ToListAsync(ct);
    }

    public async Task<LibraryEntry?> GetLibraryAsync(Guid libraryId, CancellationToken ct = default)
    {
        EnsureInitialized();
        return await _masterContext!.Libraries.FindAsync(new object[] { libraryId }, ct);
    }

    public async Task RenameLibraryAsync(Guid libraryId, string newName, CancellationToken ct = default)
    {
        EnsureInitialized();

        var entry = await _masterContext!.Libraries.FindAsync(new object[] { libraryId }, ct)
            ?? throw new KeyNotFoundException($"Library {libraryId} not found.");
        entry.Name = newName;
        await _masterContext.SaveChangesAsync(ct);
    }

    public async Task RemoveLibraryAsync(Guid libraryId, bool deleteFile = false, CancellationToken ct = default)
    {
        EnsureInitialized();

        var entry = await _masterContext!.Libraries.FindAsync(new object[] { libraryId }, ct)
            ?? throw new KeyNotFoundException($"Library {libraryId} not found.");

        // The master entry is removed and saved before the file is deleted, so if the delete
        // throws the library is already gone from the index.
        _masterContext.Libraries.Remove(entry);
        await _masterContext.SaveChangesAsync(ct);

        if (deleteFile && File.Exists(entry.Path))
        {
            File.Delete(entry.Path);
        }
    }

    public async Task SetOnlineStatusAsync(Guid libraryId, bool isOnline, CancellationToken ct = default)
    {
        EnsureInitialized();

        var entry = await _masterContext!.Libraries.FindAsync(new object[] { libraryId }, ct)
            ?? throw new KeyNotFoundException($"Library {libraryId} not found.");
        entry.IsOnline = isOnline;
        await _masterContext.SaveChangesAsync(ct);
    }

    private void EnsureInitialized()
    {
        // Disposal is checked before initialization, so a disposed manager throws
        // ObjectDisposedException even if it was never initialized.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_masterContext == null)
        {
            throw new InvalidOperationException("Call InitializeAsync before using LibraryManager.");
        }
    }

    public void Dispose()
    {
        // Repeated calls return early, so the master context is disposed at most once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _masterContext?.Dispose();
        MbxuLog.Debug($"LibraryManager disposed ({_masterDbPath})");
    }
}
