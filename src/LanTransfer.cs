/*
 * Supports a LAN file-transfer tool. It stores a device name and a persistent device id in files,
 * and tracks peers from '|'-separated announcement messages that drop out after 20 seconds of
 * silence. Folders travel as an uncompressed zip: PackFolder builds it in the temp directory, and
 * UnpackFolder checks every entry, extracts into a hidden staging folder and then moves that
 * folder into place. Receive streams a single file into a .part file, checks its SHA-256 and only
 * then renames it. Both receive paths add "name (n)" suffixes when the target already exists, and
 * both use Validate to check names.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

static class DeviceNames
{
    public static string Validate(string value)
    {
        // Null becomes empty and is trimmed before checking. '|' is banned because
        // PeerDirectory.Update splits announcements on it.
        value = (value ?? "").Trim();
        if (value.Length < 1 || value.Length > 40 || value.Any(c => char.IsControl(c) || c == '|'))
            throw new ArgumentException("名称需为 1–40 个字符，不能包含换行或 |。");
        return value;
    }

    public static string Load(string path)
    {
        // A missing file, a read error or a stored name that fails Validate all fall back to the
        // machine name.
        try { return Validate(File.ReadAllText(path, Encoding.UTF8)); }
        catch { return Environment.MachineName; }
    }

    public static void Save(string path, string value)
    {
        value = Validate(value);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, value, new UTF8Encoding(false));
    }

    public static string DeviceId(string path)
    {
        try
        {
            string value = File.ReadAllText(path).Trim();
            Guid ignored;
            // Only the 32-hex-digit "N" form is accepted. Invalid content, or an IO or access
            // error on read, makes a new id that overwrites the file, so one id is kept across
            // runs once written.
            if (Guid.TryParseExact(value, "N", out ignored)) return value;
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        string id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, id);
        return id;
    }
}
class Peer { public string Id, IP, Name, SystemName; public DateTime Seen; }

class PeerDirectory
{
    /// <summary>
    /// Keyed by device id, so repeated announcements from one device update a single entry even if
    /// its IP changes.
    /// </summary>
    readonly Dictionary<string, Peer> entries = new Dictionary<string, Peer>();
    /// <summary>
    /// Caps only new entries; peers already known keep updating when the directory is full.
    /// </summary>
    public const int MaxRemote = 99;
    /// <summary>
    /// Accepts "LANFILE1|id|name" or "LANFILE1|id|name|system". It returns false for its own id, an
    /// id that is not 32 hex digits, invalid names, or a new peer when full. For example,
    /// "LANFILE1|&lt;32 hex&gt;|Desk" sets both Name and SystemName to "Desk".
    /// </summary>
    public bool Update(string message, string ip, string self, DateTime now)
    {
        // Expiring first frees slots held by stale peers before the capacity check.
        Expire(now);
        string[] parts = message.Split('|');
        if ((parts.Length != 3 && parts.Length != 4) || parts[0] != "LANFILE1" || parts[1] == self || !Regex.IsMatch(parts[1], "^[a-fA-F0-9]{32}$"))
            return false;
        string name, system;
        try
        {
            name = DeviceNames.Validate(parts[2]);
            system = DeviceNames.Validate(parts.Length == 4 ? parts[3] : parts[2]);
        }
        catch (ArgumentException) { return false; }
        Peer peer;
        if (!entries.TryGetValue(parts[1], out peer))
        {
            if (entries.Count >= MaxRemote) return false;
            peer = new Peer { Id = parts[1] };
            entries.Add(peer.Id, peer);
        }
        peer.IP = ip; peer.Name = name; peer.SystemName = system; peer.Seen = now;
        return true;
    }
    public void Expire(DateTime now)
    {
        // Keys are copied to an array first because the dictionary cannot change while it is
        // enumerated. A peer seen at 10:00:00 is kept at 10:00:20 and removed at 10:00:21.
        foreach (string id in entries.Where(p => (now - p.Value.Seen).TotalSeconds > 20).Select(p => p.Key).ToArray())
            entries.Remove(id);
    }
    public Peer[] Snapshot(DateTime now)
    {
        Expire(now);
        // The array is new, but its Peer objects are the same ones the directory keeps updating.
        return entries.Values.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }
}

static class Protocol
{
    public const int Port = 42631;

    public static string PackFolder(string source)
    {
        // The trailing separator is trimmed so GetFileName yields the folder's own name and
        // Substring(source.Length + 1) strips the prefix: source C:\A and file C:\A\b\c.txt give
        // entry "b/c.txt".
        source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
        Validate(Path.GetFileName(source), 0);
        string archive = Path.Combine(Path.GetTempPath(), "lan-send-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                // Depth-first walk with an explicit stack. Subfolders get "dir/" entries so empty
                // ones survive; the root gets none.
                Stack<string> pending = new Stack<string>(); pending.Push(source);
                while (pending.Count > 0)
                {
                    string folder = pending.Pop();
                    if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("暂不支持发送包含链接或联接点的文件夹。");
                    if (folder != source)
                        zip.CreateEntry(folder.Substring(source.Length + 1).Replace('\\', '/') + "/");
                    foreach (string file in Directory.GetFiles(folder))
                    {
                        // Skips the archive itself in case the temp directory lies inside the
                        // source.
                        if (string.Equals(file, archive, StringComparison.OrdinalIgnoreCase)) continue;
                        if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                            throw new IOException("暂不支持发送链接文件。");
                        zip.CreateEntryFromFile(file, file.Substring(source.Length + 1).Replace('\\', '/'), CompressionLevel.NoCompression);
                    }
                    foreach (string child in Directory.GetDirectories(folder)) pending.Push(child);
                }
            }
            return archive;
        }
        catch { if (File.Exists(archive)) File.Delete(archive); throw; }
    }

    public static string UnpackFolder(string archive, string destination, string name)
    {
        Validate(name, 0);
        Directory.CreateDirectory(destination);
        string staging = Path.Combine(destination, ".lan-unpack-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                // The first pass checks every entry before anything is written. checked turns an
                // overflowing sum of lengths into an OverflowException.
                long expanded = 0;
                foreach (var item in zip.Entries)
                {
                    expanded = checked(expanded + item.Length);
                    string logical = item.FullName.TrimEnd('/');
                    // Names ending in "/" are folders. Each component must pass Validate, which
                    // rejects "." and ".." because they end with a dot.
                    if (string.IsNullOrEmpty(logical) || item.FullName.Contains("\\"))
                        throw new InvalidDataException("文件夹路径无效。");
                    foreach (string component in logical.Split('/'))
                        try { Validate(component, 0); }
                        catch (Exception ex) { throw new InvalidDataException("文件夹中存在不安全路径。", ex); }
                }
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(destination)));
                // Compares the declared uncompressed total with free space, and only when the
                // drive reports ready.
                if (drive.IsReady && expanded > drive.AvailableFreeSpace)
                    throw new IOException("接收磁盘空间不足。");

                foreach (var item in zip.Entries)
                {
                    string output = Path.GetFullPath(Path.Combine(staging, item.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // A second guard: the resolved path must still lie under staging.
                    if (!output.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("文件夹路径超出接收目录。");
                    if (item.FullName.EndsWith("/")) { Directory.CreateDirectory(output); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    // CreateNew makes a duplicate entry name fail instead of overwriting the
                    // earlier file.
                    using (var input = item.Open())
                    using (var file = new FileStream(output, FileMode.CreateNew, FileAccess.Write))
                    {
                        // Bytes are counted against the declared Length: more aborts at once, and
                        // fewer is caught after the loop.
                        byte[] buffer = new byte[262144]; long copied = 0; int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            copied += read;
                            if (copied > item.Length) throw new InvalidDataException("文件长度异常。");
                            file.Write(buffer, 0, read);
                        }
                        if (copied != item.Length) throw new InvalidDataException("文件夹内容不完整。");
                    }
                }
            }

            string target = Path.Combine(destination, name);
            int copy = 1;
            for (;;)
            {
                // If the target exists, it tries "name (1)", "name (2)" and so on. Any other
                // IOException is rethrown, and finally then removes staging.
                try { Directory.Move(staging, target); return target; }
                catch (IOException)
                {
                    if (!File.Exists(target) && !Directory.Exists(target)) throw;
                    target = Path.Combine(destination, name + " (" + copy++ + ")");
                }
            }
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    /// <summary>
    /// size must be non-negative; callers pass 0 when checking only a name. Reserved device names
    /// are judged by the text before the first dot: "con.txt" and "COM3.log" fail, "console.txt"
    /// passes.
    /// </summary>
    public static void Validate(string name, long size)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 240 || name != Path.GetFileName(name) || name.Contains("\\") ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.EndsWith(".") || name.EndsWith(" ") || size < 0)
            throw new InvalidDataException("文件信息无效");
        string stem = name.Split('.')[0].ToUpperInvariant();
        if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || Regex.IsMatch(stem, "^(COM|LPT)[1-9]$"))
            throw new InvalidDataException("保留文件名");
    }
    /// <summary>
    /// Returns 64 uppercase hex digits without dashes, the format Receive requires for hash.
    /// </summary>
    public static string Hash(string path)
    {
        using (var file = File.OpenRead(path))
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
    }
    /// <summary>
    /// Reads exactly size bytes and calls progress with the running total after each chunk. A
    /// lowercase hash is rejected.
    /// </summary>
    public static string Receive(BinaryReader reader, string folder, string name, long size, string hash, Action<long> progress)
    {
        Validate(name, size);
        if (!Regex.IsMatch(hash, "^[A-F0-9]{64}$")) throw new InvalidDataException("校验码无效");
        Directory.CreateDirectory(folder);
        // A random .part name keeps partial data from ever appearing under the final name.
        string partial = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".part");
        try
        {
            using (var file = new FileStream(partial, FileMode.CreateNew, FileAccess.Write))
            {
                byte[] buffer = new byte[262144]; long received = 0;
                while (received < size)
                {
                    // Each read is capped at the bytes still owed, so data past this file stays in
                    // the stream. A zero-byte read means the connection closed early.
                    int read = reader.Read(buffer, 0, (int)Math.Min(buffer.Length, size - received));
                    if (read == 0) throw new EndOfStreamException("连接中断");
                    file.Write(buffer, 0, read); received += read; progress(received);
                }
            }
            if (Hash(partial) != hash) throw new InvalidDataException("文件完整性校验失败");
            string target = Path.Combine(folder, name);
            int copy = 1;
            while (true)
            {
                try { File.Move(partial, target); return target; }
                catch (IOException) when (File.Exists(target) || Directory.Exists(target))
                { target = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + " (" + copy++ + ")" + Path.GetExtension(name)); }
            }
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }
}
