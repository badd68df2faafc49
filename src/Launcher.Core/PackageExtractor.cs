/*
 * Unpacks a downloaded release ZIP into a destination folder only after checking it against strict
 * limits, then confirms the result forms a complete Windows game install. ExtractAsync first has
 * ValidateCentralDirectory walk the raw end record and central headers, which returns one slot per
 * entry, in order, holding either the byte range of its deflate data or null for stored entries.
 * It then rereads the same stream as a ZipArchive, checks each entry's path, attributes and sizes,
 * and writes entries one by one, inflating deflate ranges from a read-only memory mapping through
 * DeflateInput.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Text.Json;

namespace Launcher.Core;

internal static class PackageExtractor
{
    /// <summary>
    /// Caps on the sum of declared uncompressed sizes, on any single entry and on entry count.
    /// </summary>
    internal const long MaxTotalBytes = 512L * 1024 * 1024;
    internal const long MaxFileBytes = 256L * 1024 * 1024;
    internal const int MaxEntries = 4096;
    private const int MaxPathCharacters = 1024;
    private const ushort StoredMethod = 0;
    private const ushort DeflateMethod = 8;
    /// <summary>
    /// Folder that must hold RuntimeFiles and every asset named by the runtime pack in its
    /// deps.json.
    /// </summary>
    private const string RuntimeDirectory = "data_Game.Godot_windows_x86_64";
    private static readonly string[] RuntimeFiles =
    [
        "Game.Godot.dll", "Game.Core.dll", "GodotSharp.dll", "Game.Godot.deps.json",
        "hostfxr.dll", "hostpolicy.dll", "coreclr.dll", "clrjit.dll", "System.Private.CoreLib.dll"
    ];

    /// <summary>
    /// Absolute offset and length of one entry's raw deflate bytes, just past its local header's
    /// name and extra fields.
    /// </summary>
    internal readonly record struct DeflatePayload(long Offset, long Length);

    // Extraction never trusts the ZIP deflate/CRC pass; size limits and the installed-game
    // validation below remain the security and acceptance boundary.
    internal static async Task ExtractAsync(string zip, string destination, CancellationToken token)
    {
        // Only format errors are caught below and become UnsafeArchive; LauncherFailure from
        // Unsafe, cancellation and I/O errors such as an existing output file pass through
        // unchanged.
        try
        {
            using var file = File.OpenRead(zip);
            DeflatePayload?[] deflate = ValidateCentralDirectory(file, token);
            // The central-directory walk moved the position, so rewind before ZipArchive reads the
            // same stream.
            file.Position = 0;
            using var archive = new ZipArchive(file, ZipArchiveMode.Read);
            // Payloads are paired with entries by position, so both readers must agree on the
            // count.
            if (archive.Entries.Count != deflate.Length) throw Unsafe();
            // Keyed case-insensitively by every path prefix seen, holding its exact spelling,
            // whether it is a directory and whether an entry named it explicitly.
            Dictionary<string, (string Path, bool Directory, bool Declared)> entries =
                new(StringComparer.OrdinalIgnoreCase);
            var selected = new List<(ZipArchiveEntry Entry, string Path, bool Directory, DeflatePayload? Payload)>();
            long total = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                token.ThrowIfCancellationRequested();
                string normalized = entry.FullName.Replace('\\', '/');
                bool directory = normalized.EndsWith('/');
                string[] segments = (directory ? normalized[..^1] : normalized).Split('/');
                // The upper 16 bits of the external attributes carry a Unix mode whose 0xF000
                // file-type bits must be absent, a regular file (0x8000) or a directory (0x4000)
                // matching the trailing slash; 0x400 is the Windows reparse-point attribute.
                int type = entry.ExternalAttributes >> 16 & 0xF000;
                // The size limit is checked as MaxTotalBytes - total so the running sum cannot
                // overflow; with 500 MiB counted, any entry over 12 MiB is refused.
                if (normalized.Length > MaxPathCharacters || segments.Length > 64 ||
                    segments.Any(InvalidSegment) || (entry.ExternalAttributes & 0x400) != 0 ||
                    type != 0 && type != (directory ? 0x4000 : 0x8000) ||
                    entry.Length < 0 || entry.Length > MaxFileBytes ||
                    (directory && entry.Length != 0) || entry.Length > MaxTotalBytes - total) throw Unsafe();
                total += entry.Length;
                string parts = "";
                for (int i = 0; i < segments.Length; i++)
                {
                    parts = i == 0 ? segments[i] : parts + "/" + segments[i];
                    bool final = i == segments.Length - 1;
                    bool actualDirectory = !final || directory;
                    // Rejects a prefix differing only in letter case from one already seen ("a/x"
                    // then "A/y" fails at "A"), a file and a directory on one path, or a second
                    // explicit entry for a path; an implied directory may be declared once later.
                    if (entries.TryGetValue(parts, out var existing))
                    {
                        if (existing.Path != parts || existing.Directory != actualDirectory ||
                            (final && existing.Declared)) throw Unsafe();
                    }
                    // When TryGetValue fails, existing is the default tuple, so Declared starts
                    // false.
                    entries[parts] = (parts, actualDirectory, final || existing.Declared);
                }
                // Resolving must give back exactly the checked relative path; any rewrite by
                // GetFullPath changes the comparison and rejects the entry.
                string output = Path.GetFullPath(Path.Combine(destination, parts));
                if (!Path.GetRelativePath(destination, output).Replace('\\', '/').Equals(
                    parts, StringComparison.Ordinal)) throw Unsafe();
                selected.Add((entry, output, directory, deflate[selected.Count]));
            }

            using MemoryMappedFile mapping = MemoryMappedFile.CreateFromFile(
                file, null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, true);
            var buffer = new byte[64 * 1024];
            foreach ((ZipArchiveEntry entry, string path, bool directory, DeflatePayload? payload) in selected)
            {
                token.ThrowIfCancellationRequested();
                Directory.CreateDirectory(directory ? path : Path.GetDirectoryName(path)!);
                // Deflate entries inflate straight from the mapped range found earlier; stored
                // entries are read through ZipArchive.
                await using Stream input = payload is { } payloadRange
                    ? new DeflateStream(new DeflateInput(mapping.CreateViewStream(
                        payloadRange.Offset, payloadRange.Length, MemoryMappedFileAccess.Read)),
                        CompressionMode.Decompress)
                    : entry.Open();
                if (directory)
                {
                    if (await input.ReadAsync(buffer, token).ConfigureAwait(false) != 0) throw Unsafe();
                    continue;
                }
                // CreateNew makes an already existing file an error rather than overwriting it.
                await using var output = new FileStream(
                    path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    64 * 1024, FileOptions.Asynchronous);
                long written = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
                {
                    written += read;
                    // Stopping once output passes the declared size keeps each file within what
                    // was counted against MaxTotalBytes; the check after the loop also rejects
                    // short output.
                    if (written > entry.Length) throw Unsafe();
                    await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                }
                if (written != entry.Length) throw Unsafe();
            }
            if (!ValidDistribution(destination)) throw Unsafe();
        }
        catch (Exception error) when (error is InvalidDataException or NotSupportedException
                                                or EndOfStreamException)
        {
            throw new LauncherFailure(LauncherError.UnsafeArchive, false, error);
        }
    }

    /// <summary>
    /// Every header must lie inside the directory, and the directory must end exactly where the end
    /// record starts.
    /// </summary>
    internal static DeflatePayload?[] ValidateCentralDirectory(Stream file, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (file.Length < 22 || file.Length > ReleaseManifest.MaximumPackageBytes) throw Unsafe();
        // The end record is 22 bytes plus a comment of at most 65535, so it lies within the last
        // 65557 bytes.
        var tail = new byte[(int)Math.Min(file.Length, 65557)];
        file.Position = file.Length - tail.Length;
        file.ReadExactly(tail);
        // The window leaves at least 22 bytes after any match; the last match is taken, and its
        // comment length must then reach exactly the end of the file.
        int found = tail.AsSpan(0, tail.Length - 22 + 4).LastIndexOf("PK\u0005\u0006"u8);
        if (found < 0) throw Unsafe();
        Span<byte> end = tail.AsSpan(found);
        ushort entries = Read16(end[10..]);
        uint size = Read32(end[12..]), offset = Read32(end[16..]);
        long eocdOffset = file.Length - tail.Length + found;
        // Requires single-disk fields of zero, equal per-disk and total counts, and a directory
        // ending at the end record; the ulong sum avoids 32-bit wraparound.
        if (end.Length != 22 + Read16(end[20..]) || Read32(end[4..]) != 0 ||
            Read16(end[8..]) != entries || entries > MaxEntries ||
            (long)((ulong)offset + size) != eocdOffset) throw Unsafe();
        var payloads = new DeflatePayload?[entries];
        file.Position = offset;
        Span<byte> header = stackalloc byte[46];
        int count = 0;
        while (file.Position < eocdOffset)
        {
            token.ThrowIfCancellationRequested();
            if (count >= entries || eocdOffset - file.Position < 46) throw Unsafe();
            file.ReadExactly(header);
            ushort method = Read16(header[10..]);
            int variable = Read16(header[28..]) + Read16(header[30..]) + Read16(header[32..]);
            // Checks signature, name length at most 4096, variable fields inside the directory,
            // method stored or deflate, start disk zero, sizes not the 0xFFFFFFFF ZIP64 marker,
            // and a local header before the directory.
            if (Read32(header) != 0x02014B50 || Read16(header[28..]) > MaxEntries ||
                variable > eocdOffset - file.Position ||
                method is not (StoredMethod or DeflateMethod) || Read16(header[34..]) != 0 ||
                Read32(header[20..]) == 0xFFFFFFFF || Read32(header[24..]) == 0xFFFFFFFF ||
                Read32(header[42..]) >= offset) throw Unsafe();
            // Saved because LocateDeflatePayload moves the stream to the local header.
            long next = file.Position + variable;
            if (method == DeflateMethod)
            {
                payloads[count] = LocateDeflatePayload(file, header, offset);
            }
            file.Position = next;
            // Reaching the end record with fewer headers than declared is rejected; surplus
            // headers fail the count check at the loop's top.
            if (file.Position == eocdOffset && count + 1 != entries) throw Unsafe();
            count++;
        }
        if (offset == eocdOffset && entries > 0) throw Unsafe();
        return payloads;
    }

    /// <summary>
    /// Reads the local header a central header points to and returns where its compressed bytes
    /// start and how long they are.
    /// </summary>
    private static DeflatePayload LocateDeflatePayload(Stream file, ReadOnlySpan<byte> central, long directoryOffset)
    {
        Span<byte> local = stackalloc byte[30];
        uint localOffset = Read32(central[42..]);
        uint compressedSize = Read32(central[20..]);
        ushort flags = Read16(central[8..]);
        // Flag bits 0x0001, 0x0040 and 0x2000 are encryption bits in the ZIP format; an empty
        // compressed stream or a local header with no room for its 30 bytes is also refused.
        if (directoryOffset - localOffset < local.Length || compressedSize == 0 ||
            (flags & 0x2041) != 0) throw Unsafe();
        file.Position = localOffset;
        file.ReadExactly(local);
        // Name and extra lengths come from the local header, which may differ from the central
        // ones.
        long payloadOffset = file.Position + Read16(local[26..]) + Read16(local[28..]);
        if (Read32(local) != 0x04034B50 || Read16(local[6..]) != flags ||
            Read16(local[8..]) != DeflateMethod ||
            payloadOffset + compressedSize > directoryOffset) throw Unsafe();
        return new DeflatePayload(payloadOffset, compressedSize);
    }

    private static ushort Read16(ReadOnlySpan<byte> bytes) => BinaryPrimitives.ReadUInt16LittleEndian(bytes);

    private static uint Read32(ReadOnlySpan<byte> bytes) => BinaryPrimitives.ReadUInt32LittleEndian(bytes);

    /// <summary>
    /// Requires the entry point, Tetris.pck and RuntimeFiles present and nonempty, and a deps.json
    /// naming exactly one win-x64 runtime pack whose runtime and native groups each list assets,
    /// all found in the runtime folder.
    /// </summary>
    internal static bool ValidDistribution(string directory)
    {
        string runtime = Path.Combine(directory, RuntimeDirectory);
        if (!InstallationStore.IsPlainDirectory(directory) ||
            !InstallationStore.IsPlainDirectory(runtime) ||
            !Nonempty(Path.Combine(directory, ReleaseManifest.EntryPoint)) ||
            !Nonempty(Path.Combine(directory, "Tetris.pck")) ||
            RuntimeFiles.Any(name => !Nonempty(Path.Combine(runtime, name)))) return false;
        try
        {
            using FileStream stream = File.OpenRead(Path.Combine(runtime, "Game.Godot.deps.json"));
            if (stream.Length > 1024 * 1024) return false;
            using JsonDocument document = JsonDocument.Parse(stream);
            JsonElement root = document.RootElement;
            string target = root.GetProperty("runtimeTarget").GetProperty("name").GetString() ?? "";
            // The target name is then the key into targets, so it must end in /win-x64.
            if (!target.EndsWith("/win-x64", StringComparison.Ordinal)) return false;
            JsonProperty[] packs = root.GetProperty("targets").GetProperty(target)
                .EnumerateObject()
                .Where(item => item.Name.StartsWith(
                    "runtimepack.Microsoft.NETCore.App.Runtime.win-x64/", StringComparison.Ordinal))
                .ToArray();
            return packs.Length == 1 && new[] { "runtime", "native" }.All(group =>
            {
                JsonProperty[] assets = packs[0].Value.GetProperty(group).EnumerateObject().ToArray();
                return assets.Length > 0 && assets.All(asset =>
                {
                    // Each asset is looked for by its last path segment directly in the runtime
                    // folder.
                    string[] parts = asset.Name.Split('/');
                    string name = parts[^1];
                    return !InvalidSegment(name) && Nonempty(Path.Combine(runtime, name));
                });
            });
        }
        catch (Exception error) when (error
            is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return false;
        }
    }

    private static bool Nonempty(string path) => InstallationStore.IsPlainFile(path) && new FileInfo(path).Length > 0;

    /// <summary>
    /// True for names Windows cannot use: empty or over 255 characters, dot names, trailing dot or
    /// space, control or reserved characters, and device names.
    /// </summary>
    private static bool InvalidSegment(string name)
    {
        if (name.Length is > 255 or 0 || name is "." or ".." || name.EndsWith('.') ||
            name.EndsWith(' ') || name.Any(c => c < ' ' || "<>:\"|?*\\/".Contains(c))) return true;
        // Uses the part before the first dot, trailing spaces removed, so "nul .txt" gives NUL and
        // "com1.log" gives COM1, both rejected.
        string device = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        return device is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
               device.Length == 4 &&
               (device.StartsWith("COM", StringComparison.Ordinal) ||
                device.StartsWith("LPT", StringComparison.Ordinal)) &&
               "0123456789¹²³".Contains(device[3]);
    }

    private static LauncherFailure Unsafe() => new(LauncherError.UnsafeArchive, false, null);

    /// <summary>
    /// Wraps the mapped view for DeflateStream so a zero-byte read on a nonempty request, meaning
    /// deflate data wants bytes past its range, throws EndOfStreamException, which ExtractAsync
    /// maps to UnsafeArchive.
    /// </summary>
    private sealed class DeflateInput(Stream source) : Stream
    {
        public override int Read(Span<byte> buffer) =>
            RequireInput(source.Read(buffer), buffer.Length);

        public override int Read(byte[] buffer, int offset, int count) =>
            Read(buffer.AsSpan(offset, count));

        public override async ValueTask<int> ReadAsync(
            Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            RequireInput(await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false), buffer.Length);

        private static int RequireInput(int read, int requested)
        {
            if (read != 0 || requested == 0) return read;
            throw new EndOfStreamException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) source.Dispose();
            base.Dispose(disposing);
        }

        public override bool CanRead => source.CanRead;
        /// <summary>
        /// Only reading is supported; the other members throw NotSupportedException.
        /// </summary>
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        public override void Flush() => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
