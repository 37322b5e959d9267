/*
 * Keeps one image or video per application id in a single directory, together with a JSON manifest
 * that lists the items and carries an opaque revision string. An upload is opened with BeginAsync,
 * filled with ChunkAsync calls at rising offsets, and ended with CommitAsync or CancelAsync.
 * Pending uploads live only in memory and expire after 15 minutes. Every public async operation
 * holds the one-slot semaphore, so manifest reads and writes, cleanup and disk accounting never
 * interleave. Calls that change the manifest first check the caller's revision and then write a
 * new one; asset files that nothing references any longer are deleted.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GizmoV3.Plugin.FenmeNo.Services;

/// <summary>Library-local binary store for game icons and cover media.</summary>
public sealed class GameMediaStore
{
    public const int ImageBytes = 10 * 1024 * 1024;
    public const int VideoBytes = 40 * 1024 * 1024;
    public const int ChunkBytes = 256 * 1024;
    /// <summary>
    /// Counted against everything in the directory (manifest, partial uploads, assets) plus the
    /// declared size of each pending upload; see BeginAsync.
    /// </summary>
    public const long QuotaBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Enforced both when the manifest is read back and when an upload for a new application id is
    /// opened.
    /// </summary>
    public const int MaxItems = 128;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Accepts only lowercase hex, so a digest sent in uppercase fails validation instead of being
    /// normalised.
    /// </summary>
    private static readonly Regex Hash = new("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches Guid "N" strings, the form used for both upload ids and manifest revisions.
    /// </summary>
    private static readonly Regex Id = new("^[a-f0-9]{32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Asset names are the content hash plus an extension, so two uploads with the same bytes and
    /// type share one file.
    /// </summary>
    private static readonly Regex Asset = new("^[a-f0-9]{64}\\.(png|jpg|webp|mp4|webm)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Maps each accepted content type to its file extension, kind and size limit; any type missing
    /// here is rejected everywhere.
    /// </summary>
    private static readonly Dictionary<string, (string Extension, string Kind, int Limit)> Types = new()
    {
        ["image/png"] = ("png", "image", ImageBytes), ["image/jpeg"] = ("jpg", "image", ImageBytes),
        ["image/webp"] = ("webp", "image", ImageBytes), ["video/mp4"] = ("mp4", "video", VideoBytes),
        ["video/webm"] = ("webm", "video", VideoBytes),
    };
    private readonly string _root;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// A plain dictionary that is only touched while _gate is held. Its entries are lost on
    /// restart, and Cleanup then deletes the orphaned .part files.
    /// </summary>
    private readonly Dictionary<string, Upload> _uploads = new();
    private sealed record Upload(GameMediaBegin Request, string AssetId, DateTimeOffset Expires);

    public GameMediaStore(string directory) => _root = Path.GetFullPath(directory);
    private string ManifestPath => Path.Combine(_root, "manifest.json");
    private string UploadPath(string id) => Path.Combine(_root, "upload-" + id + ".part");
    private string AssetPath(string id) => Path.Combine(_root, id);
    public static bool ValidAsset(string value) => value is not null && Asset.IsMatch(value);
    /// <summary>
    /// "empty" is the revision that Read reports when no manifest file exists, so the first write
    /// must send it.
    /// </summary>
    public static bool ValidRevision(string value) => value == "empty" || (value is not null && Id.IsMatch(value));
    public static bool ValidPlacement(string fit, int x, int y)
        => fit is "cover" or "contain" && x is >= 0 and <= 100 && y is >= 0 and <= 100;
    /// <summary>
    /// Walks the root and each existing ancestor and refuses with 503 if any of them is a reparse
    /// point, such as a symlink or junction; only then is the root created.
    /// </summary>
    private void SecureDirectory()
    {
        for (var directory = new DirectoryInfo(_root); directory is not null; directory = directory.Parent)
            if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new GameMediaException("game_media_storage_unavailable", 503);
        Directory.CreateDirectory(_root);
    }
    /// <summary>
    /// A path that does not exist passes; only an existing reparse point is refused.
    /// </summary>
    private static void RegularFile(string path)
    {
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new GameMediaException("game_media_storage_unavailable", 503);
    }
    /// <summary>
    /// The 128 KiB size cap is checked before the text is read. Each item must be self-consistent:
    /// for example, a Sha256 of h with ContentType image/png must have AssetId "h.png", Kind
    /// "image" and Bytes between 1 and 10 MiB. Application ids must be positive and unique.
    /// </summary>
    private GameMediaManifest Read()
    {
        if (!File.Exists(ManifestPath)) return new GameMediaManifest("empty", Array.Empty<GameMediaItem>());
        RegularFile(ManifestPath);
        if (new FileInfo(ManifestPath).Length > 128L * 1024L)
            throw new GameMediaException("game_media_manifest_invalid", 503);
        try
        {
            var manifest = JsonSerializer.Deserialize<GameMediaManifest>(File.ReadAllText(ManifestPath), Json);
            if (manifest is null || !ValidRevision(manifest.Revision) || manifest.Items is null
                || manifest.Items.Count > MaxItems
                || manifest.Items.Select(i => i.ApplicationId).Distinct().Count() != manifest.Items.Count
                || manifest.Items.Any(i => i.ApplicationId <= 0 || !ValidAsset(i.AssetId)
                    || !Hash.IsMatch(i.Sha256) || !i.AssetId.StartsWith(i.Sha256 + ".", StringComparison.Ordinal)
                    || !Types.TryGetValue(i.ContentType, out var type) || i.Kind != type.Kind
                    || !i.AssetId.EndsWith("." + type.Extension, StringComparison.Ordinal)
                    || i.Bytes <= 0 || i.Bytes > type.Limit || !ValidPlacement(i.Fit, i.PositionX, i.PositionY)))
                throw new GameMediaException("game_media_manifest_invalid", 503);
            return manifest;
        }
        catch (JsonException) { throw new GameMediaException("game_media_manifest_invalid", 503); }
    }
    private void CheckRevision(string revision, GameMediaManifest current)
    {
        if (!ValidRevision(revision) || revision != current.Revision)
            throw new GameMediaException("game_media_revision_conflict", 409);
    }
    /// <summary>
    /// First drops expired reservations together with their part files, then deletes any part file
    /// whose id is not pending, such as leftovers from an earlier process.
    /// </summary>
    private void Cleanup()
    {
        foreach (var expired in _uploads.Where(p => p.Value.Expires <= DateTimeOffset.UtcNow).Select(p => p.Key).ToArray())
        { _uploads.Remove(expired); DeleteOwned(UploadPath(expired)); }
        foreach (var path in Directory.EnumerateFiles(_root, "upload-*.part"))
        {
            var file = Path.GetFileName(path);
            // Strips the 7-character "upload-" prefix and the 5-character ".part" suffix, so
            // "upload-<32 hex>.part" yields the bare id.
            var id = file[7..^5];
            if (Id.IsMatch(id) && !_uploads.ContainsKey(id)) DeleteOwned(path);
        }
    }
    private static void DeleteOwned(string path)
    {
        RegularFile(path);
        if (File.Exists(path)) File.Delete(path);
    }
    /// <summary>
    /// Sums only top-level files and throws if any of them is a reparse point.
    /// </summary>
    private long DiskBytes() => Directory.EnumerateFiles(_root).Sum(p => { RegularFile(p); return new FileInfo(p).Length; });
    public async Task<GameMediaManifest> ReadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { SecureDirectory(); return Read(); } finally { _gate.Release(); }
    }

    /// <summary>
    /// Validates the request before taking the lock. The file name is only checked (1 to 180
    /// characters, no separators, colons or control characters) and is not used afterwards.
    /// </summary>
    public async Task<object> BeginAsync(GameMediaBegin request, CancellationToken ct = default)
    {
        if (request.ApplicationId <= 0 || request.FileName is null || request.FileName.Length is < 1 or > 180
            || request.FileName.Any(c => c is '/' or '\\' or ':' || char.IsControl(c))
            || Path.GetFileName(request.FileName) != request.FileName
            || !Types.TryGetValue(request.ContentType ?? "", out var type)
            || request.Bytes < 16 || request.Bytes > type.Limit || !Hash.IsMatch(request.Sha256 ?? ""))
            throw new GameMediaException("game_media_file_invalid", 400);
        await _gate.WaitAsync(ct);
        try
        {
            SecureDirectory();
            // Cleanup and CollectUnused run before the quota check, so expired reservations and
            // orphaned assets do not count against the new upload.
            Cleanup();
            var manifest = Read();
            CollectUnused(manifest);
            CheckRevision(request.Revision, manifest);
            // A full catalog only blocks new application ids; replacing the media of an existing
            // one is still allowed at 128 items.
            if (!manifest.Items.Any(i => i.ApplicationId == request.ApplicationId) && manifest.Items.Count >= MaxItems)
                throw new GameMediaException("game_media_catalog_full", 409);
            // At most two uploads may be pending at once.
            if (_uploads.Count >= 2) throw new GameMediaException("game_media_upload_busy", 429);
            var reserved = _uploads.Values.Sum(u => u.Request.Bytes);
            // Example: 500 MiB on disk, 8 MiB reserved and a 5 MiB request make 513 MiB, which
            // exceeds 512 MiB, so the request is rejected.
            if (DiskBytes() + reserved + request.Bytes > QuotaBytes)
                throw new GameMediaException("game_media_quota_exceeded", 409);
            var id = Guid.NewGuid().ToString("N");
            var expires = DateTimeOffset.UtcNow.AddMinutes(15);
            _uploads.Add(id, new(request, request.Sha256 + "." + type.Extension, expires));
            // CreateNew fails if the part file already exists; the reservation added just above is
            // then rolled back.
            try { using var _ = new FileStream(UploadPath(id), FileMode.CreateNew, FileAccess.Write, FileShare.None); }
            catch { _uploads.Remove(id); throw; }
            return new { status = "ok", uploadId = id, offset = 0, chunkBytes = ChunkBytes, expiresAt = expires };
        }
        finally { _gate.Release(); }
    }

    public async Task<long> ChunkAsync(string id, long offset, string data, CancellationToken ct = default)
    {
        // (262144 + 2) / 3 * 4 = 349528 is the longest base64 text that can decode to 256 KiB, so
        // longer input is refused before decoding.
        if (id is null || !Id.IsMatch(id) || offset < 0 || data is null || data.Length > (ChunkBytes + 2) / 3 * 4)
            throw new GameMediaException("game_media_chunk_invalid", 400);
        byte[] bytes;
        try { bytes = Convert.FromBase64String(data); }
        catch (FormatException) { throw new GameMediaException("game_media_chunk_invalid", 400); }
        if (bytes.Length is < 1 or > ChunkBytes) throw new GameMediaException("game_media_chunk_invalid", 400);
        await _gate.WaitAsync(ct);
        FileStream? file = null;
        try
        {
            SecureDirectory();
            Cleanup();
            if (!_uploads.TryGetValue(id, out var upload))
                throw new GameMediaException("game_media_upload_expired", 410);
            // Written as a subtraction so the end check cannot overflow. With a declared size of
            // 1000 bytes and a 256-byte chunk, the highest allowed offset is 744.
            if (offset > upload.Request.Bytes - bytes.Length)
                throw new GameMediaException("game_media_chunk_invalid", 400);
            var path = UploadPath(id);
            RegularFile(path);
            file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, ChunkBytes, true);
            // A resend that lies wholly inside data already written is compared byte for byte. A
            // match returns the current length and a difference is a conflict, which makes retries
            // idempotent.
            if (offset < file.Length && offset + bytes.Length <= file.Length)
            {
                file.Position = offset;
                var existing = new byte[bytes.Length];
                await file.ReadExactlyAsync(existing, ct);
                if (!existing.AsSpan().SequenceEqual(bytes))
                    throw new GameMediaException("game_media_chunk_conflict", 409);
                return file.Length;
            }
            // Otherwise the chunk must start exactly at the current end. A chunk that starts
            // inside the written data but runs past its end also lands here as a conflict.
            if (offset != file.Length) throw new GameMediaException("game_media_chunk_conflict", 409);
            file.Position = offset;
            await file.WriteAsync(bytes, ct);
            await file.FlushAsync(ct);
            // Returning the file length tells the caller the offset of the next chunk.
            return file.Length;
        }
        finally
        {
            // The file is disposed before the lock is released, so the next caller never finds it
            // still open.
            if (file is not null) await file.DisposeAsync();
            _gate.Release();
        }
    }

    public async Task<GameMediaManifest> CommitAsync(string id, CancellationToken ct = default)
    {
        if (id is null || !Id.IsMatch(id)) throw new GameMediaException("game_media_upload_invalid", 400);
        await _gate.WaitAsync(ct);
        try
        {
            SecureDirectory();
            Cleanup();
            if (!_uploads.TryGetValue(id, out var upload))
                throw new GameMediaException("game_media_upload_expired", 410);
            var manifest = Read();
            // Checks the revision captured at Begin, so any manifest change made between Begin and
            // Commit makes the commit fail with 409.
            CheckRevision(upload.Request.Revision, manifest);
            var path = UploadPath(id);
            RegularFile(path);
            var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkBytes, true);
            try
            {
                if (file.Length != upload.Request.Bytes)
                    throw new GameMediaException("game_media_upload_incomplete", 409);
                // Begin requires at least 16 bytes and the length has just been checked, so this
                // read cannot run short.
                var magic = new byte[16];
                await file.ReadExactlyAsync(magic, ct);
                if (!ValidMagic(upload.Request.ContentType, magic))
                    throw new GameMediaException("game_media_type_mismatch", 400);
                if (upload.Request.ContentType.StartsWith("image/", StringComparison.Ordinal))
                {
                    file.Position = 0;
                    // Images are at most 10 MiB, so the whole file is read into memory for the
                    // dimension parser.
                    var image = new byte[checked((int)file.Length)];
                    await file.ReadExactlyAsync(image, ct);
                    if (!ValidImageDimensions(upload.Request.ContentType, image))
                        throw new GameMediaException("game_media_image_dimensions", 400);
                }
                file.Position = 0;
                var actual = await SHA256.HashDataAsync(file, ct);
                if (Convert.ToHexStringLower(actual) != upload.Request.Sha256)
                    throw new GameMediaException("game_media_checksum_mismatch", 400);
            }
            finally { await file.DisposeAsync(); }
            var assetPath = AssetPath(upload.AssetId);
            RegularFile(assetPath);
            // Because assets are content-addressed, an existing file with this name is verified by
            // length and hash instead of being overwritten; a mismatch is reported as 503.
            if (!File.Exists(assetPath)) File.Copy(path, assetPath);
            else
            {
                file = File.OpenRead(assetPath);
                try
                {
                    if (file.Length != upload.Request.Bytes || Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct)) != upload.Request.Sha256)
                        throw new GameMediaException("game_media_storage_unavailable", 503);
                }
                finally { await file.DisposeAsync(); }
            }
            var type = Types[upload.Request.ContentType];
            // Replacing an item keeps its earlier fit and position; a new item starts as cover at
            // 50, 50.
            var existing = manifest.Items.FirstOrDefault(i => i.ApplicationId == upload.Request.ApplicationId);
            var item = new GameMediaItem(upload.Request.ApplicationId, upload.AssetId, type.Kind,
                upload.Request.ContentType, upload.Request.Bytes, upload.Request.Sha256,
                existing?.Fit ?? "cover", existing?.PositionX ?? 50, existing?.PositionY ?? 50);
            // The manifest is saved before the reservation and part file are removed.
            // CollectUnused then deletes the replaced asset unless another item or a pending
            // upload still names it.
            var next = Save(manifest.Items.Where(i => i.ApplicationId != item.ApplicationId).Append(item));
            _uploads.Remove(id);
            DeleteOwned(path);
            CollectUnused(next);
            return next;
        }
        finally { _gate.Release(); }
    }

    public async Task<GameMediaManifest> PlaceAsync(GameMediaPlacement request, CancellationToken ct = default)
    {
        // Placement values are validated even when Remove is set and they are ignored.
        if (request.ApplicationId <= 0 || !ValidPlacement(request.Fit, request.PositionX, request.PositionY))
            throw new GameMediaException("game_media_placement_invalid", 400);
        await _gate.WaitAsync(ct);
        try
        {
            SecureDirectory();
            var manifest = Read();
            CheckRevision(request.Revision, manifest);
            var existing = manifest.Items.FirstOrDefault(i => i.ApplicationId == request.ApplicationId)
                ?? throw new GameMediaException("game_media_not_found", 404);
            var items = manifest.Items.Where(i => i.ApplicationId != request.ApplicationId);
            if (!request.Remove)
                items = items.Append(existing with { Fit = request.Fit, PositionX = request.PositionX, PositionY = request.PositionY });
            var next = Save(items);
            CollectUnused(next);
            return next;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// An unknown or already expired id is ignored without error, and no revision is checked.
    /// </summary>
    public async Task CancelAsync(string id, CancellationToken ct = default)
    {
        if (id is null || !Id.IsMatch(id)) throw new GameMediaException("game_media_upload_invalid", 400);
        await _gate.WaitAsync(ct);
        try { SecureDirectory(); if (_uploads.Remove(id)) DeleteOwned(UploadPath(id)); }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Each save gets a fresh random revision and items are sorted by application id. The text goes
    /// to a temp file that is moved over the manifest, so a reader sees either the old file or the
    /// new one, never a partial one.
    /// </summary>
    private GameMediaManifest Save(IEnumerable<GameMediaItem> items)
    {
        var manifest = new GameMediaManifest(Guid.NewGuid().ToString("N"), items.OrderBy(i => i.ApplicationId).ToArray());
        var temp = Path.Combine(_root, "manifest-" + Guid.NewGuid().ToString("N") + ".tmp");
        try { File.WriteAllText(temp, JsonSerializer.Serialize(manifest, Json)); RegularFile(ManifestPath); File.Move(temp, ManifestPath, true); return manifest; }
        finally { DeleteOwned(temp); }
    }
    /// <summary>
    /// Only names that match the asset pattern are candidates, so the manifest, part files and temp
    /// files are never deleted here.
    /// </summary>
    private void CollectUnused(GameMediaManifest manifest)
    {
        var used = manifest.Items.Select(i => i.AssetId).Concat(_uploads.Values.Select(i => i.AssetId)).ToHashSet();
        foreach (var path in Directory.EnumerateFiles(_root))
            if (ValidAsset(Path.GetFileName(path)) && !used.Contains(Path.GetFileName(path))) DeleteOwned(path);
    }
    /// <summary>
    /// The item must equal a manifest entry field by field, placement included, so a copy made
    /// before a PlaceAsync call now returns 404.
    /// </summary>
    public async Task<string> ResolveAsync(GameMediaItem item, CancellationToken ct = default)
    {
        if (!ValidAsset(item.AssetId)) throw new GameMediaException("game_media_not_found", 404);
        await _gate.WaitAsync(ct);
        try
        {
            SecureDirectory();
            var path = AssetPath(item.AssetId);
            RegularFile(path);
            if (!Read().Items.Any(i => i == item) || !File.Exists(path) || new FileInfo(path).Length != item.Bytes)
                throw new GameMediaException("game_media_not_found", 404);
            return path;
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Compares the leading signature bytes of each type; MP4 is checked by its box type at offset
    /// 4 and WebP by its RIFF header plus the WEBP form at offset 8.
    /// </summary>
    public static bool ValidMagic(string type, ReadOnlySpan<byte> b) => b.Length >= 16 && type switch
    {
        "image/png" => b[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }),
        "image/jpeg" => b[0] == 255 && b[1] == 216 && b[2] == 255,
        "image/webp" => b[..4].SequenceEqual("RIFF"u8) && b.Slice(8, 4).SequenceEqual("WEBP"u8),
        "video/mp4" => b[4..8].SequenceEqual("ftyp"u8),
        "video/webm" => b[..4].SequenceEqual(new byte[] { 26, 69, 223, 163 }),
        _ => false,
    };
    /// <summary>
    /// Succeeds only when both sides are between 1 and 8192 and the area is at most 32,000,000
    /// pixels: 8000×4000 passes, while 8192×4096 (33,554,432) fails. A layout that is not
    /// recognised leaves both at 0 and so fails.
    /// </summary>
    public static bool ValidImageDimensions(string type, ReadOnlySpan<byte> bytes)
    {
        long width = 0, height = 0;
        // PNG keeps the IHDR chunk at offset 12, with big-endian 32-bit width and height at
        // offsets 16 and 20.
        if (type == "image/png"
            && bytes.Length >= 24 && bytes.Slice(12, 4).SequenceEqual("IHDR"u8))
        { width = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(16, 4)); height = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(20, 4)); }
        else if (type == "image/webp" && bytes.Length >= 30)
        {
            // VP8X stores 24-bit little-endian sizes minus one, so bytes FF 03 00 give 1 + 255 +
            // 768 = 1024. VP8L packs two 14-bit sizes minus one after its 0x2f byte, and lossy VP8
            // keeps 14-bit sizes after its start code.
            if (bytes.Slice(12, 4).SequenceEqual("VP8X"u8)) { width = 1u + bytes[24] + (bytes[25] << 8) + (bytes[26] << 16); height = 1u + bytes[27] + (bytes[28] << 8) + (bytes[29] << 16); }
            else if (bytes.Slice(12, 4).SequenceEqual("VP8L"u8) && bytes[20] == 0x2f) { width = 1u + bytes[21] + ((bytes[22] & 0x3f) << 8); height = 1u + (bytes[22] >> 6) + (bytes[23] << 2) + ((bytes[24] & 0x0f) << 10); }
            else if (bytes.Slice(12, 4).SequenceEqual("VP8 "u8) && bytes.Slice(23, 3).SequenceEqual(new byte[] { 0x9d, 0x01, 0x2a })) { width = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(26, 2)) & 0x3fffU; height = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(28, 2)) & 0x3fffU; }
        }
        else if (type == "image/jpeg" && bytes.Length >= 12)
        {
            // Walks JPEG segments starting just after the 2-byte start marker.
            var offset = 2;
            while (offset < bytes.Length - 8)
            {
                // Each segment must begin with 0xFF; any extra fill bytes of 0xFF are skipped.
                if (bytes[offset++] != 0xff) return false;
                while (offset < bytes.Length && bytes[offset] == 0xff) offset++;
                if (offset >= bytes.Length) return false;
                var marker = bytes[offset++];
                // Reaching scan data or a standalone marker before a frame header ends the walk
                // with no size, so the check fails.
                if (marker is 0xd8 or 0xd9 or 0xda) break;
                if (offset + 2 > bytes.Length) return false;
                var length = BinaryPrimitives.ReadUInt16BigEndian(bytes[offset..(offset + 2)]);
                // The length field counts its own two bytes and must fit inside the buffer.
                if (length < 2 || offset > bytes.Length - length) return false;
                if (marker is 0xc0 or 0xc1 or 0xc2 or 0xc3 or 0xc5 or 0xc6 or 0xc7 or 0xc9 or 0xca or 0xcb or 0xcd or 0xce or 0xcf)
                {
                    if (length < 8) return false;
                    // A frame header holds the length, then one precision byte, then height and
                    // width, which is why they are read at offsets +3 and +5.
                    height = BinaryPrimitives.ReadUInt16BigEndian(bytes[(offset + 3)..(offset + 5)]);
                    width = BinaryPrimitives.ReadUInt16BigEndian(bytes[(offset + 5)..(offset + 7)]);
                    break;
                }
                offset += length;
            }
        }
        return width is > 0 and <= 8192 && height is > 0 and <= 8192 && width * height <= 32000000;
    }
}
