/*
 * Stores uploaded files as flat top-level files under one root directory, each named by a
 * generated ID. A JSON index file in the same root holds each file's display name and virtual
 * folder, the set of virtual folder paths, and tombstoned IDs. Uploads stream into a pending file
 * with size and signature checks, are registered in the index, and are then moved to their ID
 * name. Every index change goes through UpdateIndexAsync, which serializes writers per root,
 * re-reads the index, applies a callback and replaces the file, while plain reads take no lock.
 * Listing and browsing enumerate real files on disk and overlay index metadata; folders exist only
 * as "/"-separated index paths addressed by "dir:" IDs.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace MIVEMEX.Core.Files;

/// <summary>File store using opaque IDs for files below the configured root.</summary>
public sealed class FSLocalFileStorage: IFSFileManagerStorage
{
    // Index and pending files live in-tree, so scans must explicitly exclude all internal names.
    private const string IndexFileName = ".mivemex-manager.json";
    /// <summary>
    /// IsInternalId matches any ID starting with this prefix, so pending uploads are hidden from
    /// listing, opening and deletion.
    /// </summary>
    private const string PendingFilePrefix = ".mivemex-upload-";
    /// <summary>
    /// Static and keyed by resolved root, so every instance pointing at the same root shares one
    /// gate; roots differing only in letter case share it too.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly FSUploadPolicy _policy;
    private readonly string _root;

    /// <summary>Creates storage from typed upload and host environment settings.</summary>
    public FSLocalFileStorage(IOptions<FSUploadPolicy> options, IHostEnvironment environment)
    {
        _policy = options.Value;
        // Resolved once per instance; a relative RootPath such as "uploads" becomes an absolute
        // path under the content root.
        _root = ResolveRoot(options.Value.RootPath, environment.ContentRootPath);
    }

    /// <inheritdoc />
    public Task<FSStoredFile> SaveAsync(
        string fileName,
        string contentType,
        Stream content,
        CancellationToken cancellationToken = default
    ) => SaveInDirectoryAsync(fileName, contentType, content, null, cancellationToken);

    /// <inheritdoc />
    public async Task<FSStoredFile> SaveInDirectoryAsync(
        string fileName,
        string contentType,
        Stream content,
        string? directory,
        CancellationToken cancellationToken = default
    )
    {
        // Validates and trims the display name before any I/O, throwing ArgumentException for
        // separators, "." or "..".
        var safeName = NormalizeName(fileName);
        var target = NormalizeDirectory(directory);
        // An early, unlocked check so a missing folder fails before streaming; it is repeated
        // inside the index update.
        if (target.Length > 0 && !ReadIndex().Directories.Contains(target))
        {
            throw new IOException("Target directory does not exist.");
        }
        ArgumentNullException.ThrowIfNull(content);
        // Checks the raw caller name rather than safeName, which differs from it only by trimming.
        if (FSActiveContentPolicy.IsActive(fileName) && !_policy.AllowActiveContent)
        {
            throw new InvalidDataException("Active content is not allowed.");
        }

        // The ID is opaque and never contains the user-controlled name; only the approved
        // extension is retained.
        var extension = FSUploadSecurity.NormalizeExtension(Path.GetExtension(fileName));
        if (!_policy.NormalizedExtensions().Contains(extension))
        {
            throw new InvalidDataException("File extension is not allowed.");
        }
        // Seeking is needed both for the Length check below and for rewinding before the copy.
        if (!content.CanSeek) throw new InvalidDataException("A seekable stream is required for signature validation.");
        // Uses the stream's reported length; the copy loop enforces the same limit on the bytes
        // actually read.
        if (content.Length <= 0 || content.Length > _policy.MaxFileSizeBytes)
        {
            throw new InvalidDataException("File size is outside the configured limit.");
        }

        Directory.CreateDirectory(_root);
        var id = FSUploadSecurity.CreateOpaqueFileId(extension);
        var path = FSUploadSecurity.ResolveConfinedPath(_root, id);
        // The pending name carries the internal prefix, so a half-written upload never appears as
        // a publishable file.
        var pending = FSUploadSecurity.ResolveConfinedPath(_root, PendingFilePrefix + id + ".tmp");
        // Rewinds so the whole stream is copied even if the caller already read from it.
        content.Position = 0;
        // A refused or failed upload leaves no pending file behind.
        try
        {
            // CreateNew refuses an existing pending path, and ReadWrite lets the signature check
            // read back what was written.
            await using (var destination = new FileStream(
                pending,
                    FileMode.CreateNew,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    81920,
                    FileOptions.Asynchronous
            ))
            {
                // The hard cap prevents bypassing a bad reported length with an oversized stream.
                var buffer = new byte[81920];
                long remaining = _policy.MaxFileSizeBytes;
                while (true)
                {
                    // One spare byte makes an extra read the definitive oversize signal.
                    var count = remaining >= buffer.Length ? buffer.Length : (int)remaining + 1;
                    var read = await content.ReadAsync(buffer.AsMemory(0, count), cancellationToken);
                    if (read == 0) break;
                    if (read > remaining) throw new InvalidDataException("File size is outside the configured limit.");
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    remaining -= read;
                }

                // Catches a stream that reported a positive length but yielded no bytes.
                if (destination.Length == 0) throw new InvalidDataException("Empty files are not allowed.");
                // Rewinds the written copy so the signature is checked from its first byte.
                destination.Position = 0;
                if (_policy.RequireKnownSignature &&
                    !FSUploadValidator.HasValidSignature(destination, extension))
                    throw new InvalidDataException("File signature is invalid.");
                await destination.FlushAsync(cancellationToken);
            }

            // The index entry is written while the file still has its pending name; only
            // afterwards is the file moved to its final ID name.
            await UpdateIndexAsync(index =>
            {
                // The folder may have been deleted since the check above.
                if (target.Length > 0 && !index.Directories.Contains(target))
                    throw new IOException("Target directory does not exist.");
                index.Files[id] = new FileMetadata(safeName, target);
            }, cancellationToken);
            // overwrite is false, so an existing file with the same ID makes the move throw
            // instead of replacing it.
            File.Move(pending, path, overwrite: false);
        }
        catch
        {
            // Runs for any failure in the try block, including rejected size, a bad signature,
            // cancellation or a failed index update; File.Delete does not throw when the pending
            // file does not exist.
            File.Delete(pending);
            throw;
        }
        // Size and timestamp come from the moved file on disk, not from the input stream.
        var info = new FileInfo(path);
        return new FSStoredFile(
            id,
            safeName,
            info.Length,
            info.LastWriteTimeUtc,
            contentType
        );
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<FSStoredFile>> ListAsync(CancellationToken cancellationToken = default)
    {
        // A missing root yields an empty list without creating the directory.
        if (!Directory.Exists(_root))
        {
            return Task.FromResult<IReadOnlyList<FSStoredFile>>([]);
        }

        // Only top-level regular files are publishable; the index is the sole durable name source.
        var index = ReadIndex();
        // Files without an index entry keep their on-disk name as display name; content type is
        // always null because it is not stored. The newest files come first.
        return Task.FromResult<IReadOnlyList<FSStoredFile>>(Directory
            .EnumerateFiles(_root, "*", SearchOption.TopDirectoryOnly)
            .Where(IsPublishableFile)
            .Where(path => !index.RemovedFiles.Contains(Path.GetFileName(path)))
            .Select(path => new FileInfo(path))
            .OrderByDescending(info => info.LastWriteTimeUtc)
            .Select(info => new FSStoredFile(
                info.Name,
                index.Files.GetValueOrDefault(info.Name)?.Name ?? info.Name,
                info.Length,
                info.LastWriteTimeUtc,
                null
                ))
            .ToArray());
    }

    /// <inheritdoc />
    public Task<Stream?> OpenReadAsync(string id, CancellationToken cancellationToken = default)
    {
        // Internal names are refused before any path is resolved, so the index and pending files
        // can never be opened by ID.
        if (IsInternalId(id)) return Task.FromResult<Stream?>(null);
        var path = FSUploadSecurity.ResolveConfinedPath(_root, id);
        // A tombstone wins immediately, while the physical file is deliberately left for a later
        // cleanup after any download already holding the returned stream has completed.
        if (ReadIndex().RemovedFiles.Contains(id)) return Task.FromResult<Stream?>(null);
        return Task.FromResult<Stream?>(
            File.Exists(path)
                ? new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    81920,
                    FileOptions.Asynchronous
                )
                : null
        );
    }

    /// <inheritdoc />
    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        if (IsInternalId(id)) return false;
        // Only IDs with a physical file can be tombstoned.
        if (!File.Exists(FSUploadSecurity.ResolveConfinedPath(_root, id))) return false;

        var removed = false;
        await UpdateIndexAsync(index =>
        {
            // HashSet.Add returns false for an ID that is already tombstoned, so a second delete
            // reports false.
            if (index.RemovedFiles.Add(id))
            {
                // A tombstone blocks the old ID immediately. The physical file remains until later
                // retention cleanup coordinates with downloads already holding its read stream.
                index.Files.Remove(id);
                removed = true;
            }
        }, cancellationToken);
        return removed;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<FSFileSystemEntry>> BrowseAsync(
        string? directory = null,
        string? search = null,
        CancellationToken cancellationToken = default)
    {
        // With a search term, matching is global by display name across all folders; without one,
        // only direct children of the current folder are returned.
        var current = NormalizeDirectory(directory);
        // A whitespace-only search trims to "" rather than null, and Contains("") matches
        // everything, so every folder and file is returned.
        var query = search?.Trim();
        var index = ReadIndex();
        var entries = new List<FSFileSystemEntry>();
        // Folders exist only as paths in the index.
        foreach (var folder in index.Directories.Where(folder =>
            IsMatch(folder, current, query)))
        {
            // The entry ID is "dir:" plus the full path, which is what RenameAsync and
            // DeleteEntryAsync expect.
            entries.Add(new FSFileSystemEntry(
                "dir:" + folder,
                Path.GetFileName(folder),
                true,
                Parent(folder),
                0,
                DateTimeOffset.MinValue,
                null));
        }

        if (Directory.Exists(_root))
        {
            foreach (var path in Directory
                .EnumerateFiles(_root, "*", SearchOption.TopDirectoryOnly)
                .Where(IsPublishableFile)
                .Where(path => !index.RemovedFiles.Contains(Path.GetFileName(path))))
            {
                var info = new FileInfo(path);
                // Files missing from the index appear at the root under their ID.
                var metadata = index.Files.GetValueOrDefault(info.Name) ?? new FileMetadata(info.Name, string.Empty);
                if ((query is null && metadata.Directory == current) ||
                    (query is not null && metadata.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
                {
                    entries.Add(new FSFileSystemEntry(
                        info.Name,
                        metadata.Name,
                        false,
                        metadata.Directory,
                        info.Length,
                        info.LastWriteTimeUtc,
                        null));
                }
            }
        }
        // Descending on IsDirectory puts folders before files, then each group is ordered by
        // display name with the default string comparer.
        return Task.FromResult<IReadOnlyList<FSFileSystemEntry>>(entries
            .OrderByDescending(x => x.IsDirectory)
            .ThenBy(x => x.Name)
            .ToArray());
    }

    /// <inheritdoc />
    public async Task CreateDirectoryAsync(
        string name,
        string? parentDirectory = null,
        CancellationToken cancellationToken = default)
    {
        var safeName = NormalizeName(name);
        var parent = NormalizeDirectory(parentDirectory);
        // Example: name "b" under parent "a" gives "a/b"; the parent's existence is not checked.
        var path = parent.Length == 0 ? safeName : parent + "/" + safeName;
        // The ordinary conflict preserves no-overwrite semantics for an existing explicit folder.
        await UpdateIndexAsync(index =>
        {
            // Throws a name conflict if a folder or a live file with the same name already sits in
            // the parent.
            EnsureNameAvailable(index, parent, safeName);
            index.Directories.Add(path);
        }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<bool> RenameAsync(string id, string newName, CancellationToken cancellationToken = default)
    {
        var safeName = NormalizeName(newName);
        if (FSActiveContentPolicy.IsActive(safeName) && !_policy.AllowActiveContent)
        {
            throw new InvalidDataException("Active content is not allowed.");
        }

        var changed = false;
        await UpdateIndexAsync(index =>
        {
            // Folder branch: renaming a folder rewrites its own path and every descendant path.
            if (id.StartsWith("dir:", StringComparison.Ordinal))
            {
                // id[4..] strips the "dir:" prefix.
                var oldPath = NormalizeDirectory(id[4..]);
                // The stored path's casing, since the moves below match it ordinally.
                if (!index.Directories.TryGetValue(oldPath, out var storedPath)) return;
                oldPath = storedPath;
                var parent = Parent(oldPath);
                var newPath = parent.Length == 0 ? safeName : parent + "/" + safeName;
                // Passing id as the exception lets a folder be renamed to itself in different
                // letter case.
                EnsureNameAvailable(index, parent, safeName, id);
                // Example: renaming "a/b" to "a/c" maps "a/b/x" to "a/c/x", while "a/bb" stays
                // untouched because the prefix test needs the trailing "/".
                index.Directories = index.Directories
                    .Select(x => x == oldPath || x.StartsWith(oldPath + "/", StringComparison.Ordinal)
                        ? newPath + x[oldPath.Length..]
                        : x)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Keys are copied first because the loop assigns to the dictionary while
                // iterating.
                foreach (var key in index.Files.Keys.ToArray())
                {
                    if (index.Files[key].Directory == oldPath ||
                        index.Files[key].Directory.StartsWith(oldPath + "/", StringComparison.Ordinal))
                    {
                        var old = index.Files[key];
                        index.Files[key] = old with
                        {
                            Directory = newPath + old.Directory[oldPath.Length..]
                        };
                    }
                }
                changed = true;
                return;
            }
            // File branch: only the display name changes, and the ID and physical file stay the
            // same; tombstoned IDs were removed from Files and so return false.
            if (index.Files.TryGetValue(id, out var metadata))
            {
                EnsureNameAvailable(index, metadata.Directory, safeName, id);
                index.Files[id] = metadata with { Name = safeName };
                changed = true;
            }
        }, cancellationToken);
        return changed;
    }

    /// <inheritdoc />
    public async Task<bool> MoveAsync(
        string id,
        string? directory,
        CancellationToken cancellationToken = default)
    {
        // Folders cannot be moved; only file IDs are accepted.
        if (id.StartsWith("dir:", StringComparison.Ordinal)) return false;
        var target = NormalizeDirectory(directory);
        var changed = false;
        await UpdateIndexAsync(index =>
        {
            // Checked under the lock, so a folder deleted concurrently cannot receive the file.
            if (target.Length > 0 && !index.Directories.Contains(target))
                throw new IOException("Target directory does not exist.");
            if (index.Files.TryGetValue(id, out var metadata))
            {
                // The physical file stays at the root; only its virtual folder changes.
                index.Files[id] = metadata with { Directory = target };
                changed = true;
            }
        }, cancellationToken);
        return changed;
    }

    /// <inheritdoc />
    public async Task<bool> DeleteEntryAsync(string id, CancellationToken cancellationToken = default)
    {
        if (IsInternalId(id)) return false;
        if (!id.StartsWith("dir:", StringComparison.Ordinal))
        {
            var path = FSUploadSecurity.ResolveConfinedPath(_root, id);
            if (!File.Exists(path)) return false;

            // File deletion is immediate rather than deferred through a tombstone.
            File.Delete(path);
            await UpdateIndexAsync(index =>
            {
                index.Files.Remove(id);
                // Also clears any tombstone, since the ID no longer names a physical file.
                index.RemovedFiles.Remove(id);
            }, cancellationToken);
            return true;
        }
        var folder = NormalizeDirectory(id[4..]);
        var deleted = false;
        await UpdateIndexAsync(index =>
        {
            // Any subfolder path or any file in the folder or below it blocks deletion; comparison
            // here ignores case.
            if (index.Directories.Any(x => x.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)) ||
                index.Files.Values.Any(x => string.Equals(x.Directory, folder, StringComparison.OrdinalIgnoreCase) ||
                    x.Directory.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)))
            {
                throw new IOException("Directory is not empty.");
            }
            // Remove returns false for an unknown folder, which becomes the result.
            deleted = index.Directories.Remove(folder);
        }, cancellationToken);
        return deleted;
    }

    /// <summary>
    /// A file conflicts only if it is untombstoned and its physical file still exists, so stale
    /// index entries never block a name. exceptId excludes the entry being renamed.
    /// </summary>
    private void EnsureNameAvailable(ManagerIndex index, string directory, string name, string? exceptId = null)
    {
        var candidate = directory.Length == 0 ? name : directory + "/" + name;
        var folderConflict = index.Directories.Any(folder =>
            folder.Equals(candidate, StringComparison.OrdinalIgnoreCase) &&
            !("dir:" + folder).Equals(exceptId, StringComparison.OrdinalIgnoreCase));
        var fileConflict = index.Files.Any(file =>
            !file.Key.Equals(exceptId, StringComparison.OrdinalIgnoreCase) &&
            !index.RemovedFiles.Contains(file.Key) &&
            file.Value.Directory.Equals(directory, StringComparison.OrdinalIgnoreCase) &&
            file.Value.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
            File.Exists(FSUploadSecurity.ResolveConfinedPath(_root, file.Key)));
        if (folderConflict || fileConflict)
        {
            throw new FSFileManagerNameConflictException();
        }
    }

    private static bool IsMatch(string folder, string current, string? query)
    {
        // Search matches the folder's last segment, not its full path.
        if (query is not null) return Path.GetFileName(folder).Contains(query, StringComparison.CurrentCultureIgnoreCase);
        return Parent(folder) == current;
    }

    private static string Parent(string path)
    {
        // Example: "a/b/c" gives "a/b", and "a" gives "" for the root.
        var separator = path.LastIndexOf('/');
        return separator < 0 ? string.Empty : path[..separator];
    }

    private static string NormalizeDirectory(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Example: "\\a//b\\" becomes "a/b"; empty segments vanish and each remaining segment must
        // pass NormalizeName.
        var parts = value.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return string.Join('/', parts.Select(NormalizeName));
    }

    /// <summary>
    /// Null, blank, ".", "..", separators and invalid file-name characters all throw
    /// ArgumentException; otherwise the trimmed name is returned.
    /// </summary>
    private static string NormalizeName(string? value)
    {
        var trimmed = value?.Trim();
        if (trimmed?.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) >= 0)
        {
            throw new ArgumentException("Invalid name.", nameof(value));
        }
        var name = Path.GetFileName(trimmed);
        if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException("Invalid name.", nameof(value));
        }
        return name;
    }

    /// <summary>
    /// A prefix match, so the index's own ".tmp" replacement file is treated as internal too.
    /// </summary>
    private static bool IsInternalId(string id) => id.StartsWith(IndexFileName, StringComparison.OrdinalIgnoreCase) ||
                                                      id.StartsWith(PendingFilePrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reparse points such as symbolic links are excluded from listing and browsing.
    /// </summary>
    private static bool IsPublishableFile(string path) => !IsInternalId(Path.GetFileName(path)) &&
                                                        (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;

    private ManagerIndex ReadIndex()
    {
        var path = FSUploadSecurity.ResolveConfinedPath(_root, IndexFileName);
        // No index file yet means an empty index.
        if (!File.Exists(path)) return new ManagerIndex();
        try
        {
            var index = JsonSerializer.Deserialize<ManagerIndex>(File.ReadAllText(path)) ?? new ManagerIndex();
            // Deserialized collections get the default comparer, so each one is rebuilt to ignore
            // case like a freshly created index.
            index.Directories = new HashSet<string>(index.Directories, StringComparer.OrdinalIgnoreCase);
            index.Files = new Dictionary<string, FileMetadata>(index.Files, StringComparer.OrdinalIgnoreCase);
            index.RemovedFiles = new HashSet<string>(index.RemovedFiles, StringComparer.OrdinalIgnoreCase);
            return index;
        }
        catch (JsonException)
        {
            // Malformed JSON surfaces as InvalidDataException; a literal JSON null becomes an
            // empty index.
            throw new InvalidDataException("The file manager index is invalid.");
        }
    }

    private async Task UpdateIndexAsync(
        Action<ManagerIndex> update,
        CancellationToken cancellationToken
    )
    {
        Directory.CreateDirectory(_root);
        // One semaphore per root, created on first use and shared by all instances for that root.
        var gate = Locks.GetOrAdd(_root, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Reading inside the lock ensures each update starts from the latest written index, so
            // concurrent updates are not lost.
            var index = ReadIndex();
            // If the callback throws, nothing is written and the exception propagates after the
            // gate is released.
            update(index);
            var path = FSUploadSecurity.ResolveConfinedPath(_root, IndexFileName);
            var temporaryPath = FSUploadSecurity.ResolveConfinedPath(_root, ".mivemex-manager.json.tmp");
            // Writing to a temporary file and then moving it over the index replaces the index in
            // one step.
            await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(index), cancellationToken);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            gate.Release();
        }
    }

    private static string ResolveRoot(string configured, string contentRoot) =>
        Path.IsPathRooted(configured)
            ? Path.GetFullPath(configured)
            : Path.GetFullPath(Path.Combine(contentRoot, configured));

    /// <summary>
    /// Serialized as the index file; the case-insensitive defaults match the comparers ReadIndex
    /// restores.
    /// </summary>
    private sealed class ManagerIndex
    {
        public Dictionary<string, FileMetadata> Files { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Directories { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> RemovedFiles { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Directory is "" for the root, or a "/"-separated folder path.
    /// </summary>
    private sealed record FileMetadata(string Name, string Directory);
}
