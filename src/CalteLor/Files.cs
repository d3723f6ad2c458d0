using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace CalteLor
{
    static class Files
    {

        /// <summary>
        /// Decoding throws on malformed UTF-8, so broken bytes cannot turn silently into U+FFFD
        /// before signature checks or JSON parsing.
        /// </summary>
        internal static readonly System.Text.UTF8Encoding Utf8 =
            new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true);
        static readonly Regex ShaPattern = new Regex(@"\A[0-9a-f]{64}\z",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Reserved device names are matched with trailing spaces or an extension, e.g. "nul .txt",
        /// which Windows would still open as the device.
        /// </summary>
        static readonly Regex Device = new Regex(@"\A(CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[0-9¹²³]|LPT[0-9¹²³]) *(?:\.|\z)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        internal static bool IsHash(string sha) { return sha != null && ShaPattern.IsMatch(sha); }
        internal static string Hash(byte[] bytes)
        { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes)); }
        internal static string Hash(Stream stream)
        { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(stream)); }
        internal static string Hash(Stream stream, System.Threading.CancellationToken token)
        {
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[1 << 20];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    // Cancellation is checked after each 1 MB chunk and once more before
                    // finalizing, so a cancelled hash never returns a value.
                    token.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, null, 0);
                }
                token.ThrowIfCancellationRequested();
                sha.TransformFinalBlock(buffer, 0, 0);
                return Hex(sha.Hash);
            }
        }
        internal static string Hash(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                1 << 20, FileOptions.SequentialScan))
                return Hash(stream);
        }
        static string Hex(byte[] bytes)
        { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        internal static string LocalPath(string value)
        {
            // Only drive-letter absolute paths are accepted, so UNC and relative paths are
            // rejected. Paths under 4 characters after trimming, such as "C:", are a drive root
            // and are refused. Under Mono a full path starts with '/' (Path.GetFullPath keeps an
            // X:\ path below the working folder), so such a path is accepted there as well.
            if (string.IsNullOrWhiteSpace(value) ||
                !System.Text.RegularExpressions.Regex.IsMatch(value, @"\A[A-Za-z]:\\") &&
                !(Path.DirectorySeparatorChar == '/' && value.StartsWith("/")))
                throw new ArgumentException("Выбери папку на локальном диске.");
            var path = Path.GetFullPath(value).TrimEnd('\\');
            if (path.Length < 4) throw new ArgumentException("Выбери папку внутри диска.");
            return path;
        }
        internal static string Under(string root, string relative)
        {
            // Release paths use '/' only. Empty segments, which cover leading, trailing and
            // doubled slashes, are rejected, along with names that Windows would trim or that are
            // reserved devices. A ".." segment ends with '.', so traversal is rejected too.
            if (string.IsNullOrEmpty(relative) || relative.Contains("\\"))
                throw new InvalidDataException("Небезопасный путь в выпуске.");
            foreach (var part in relative.Split('/'))
                if (part.Length == 0 || part.EndsWith(".") || part.EndsWith(" ") ||
                    part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Device.IsMatch(part))
                    throw new InvalidDataException("Небезопасный путь в выпуске.");
            return Path.Combine(root, relative.Replace('/', '\\'));
        }

        internal static void NoLinks(string path, System.Collections.Generic.HashSet<string> verifiedDirectories = null)
        {
            var full = Path.GetFullPath(path);
            var startsAtParent = false;
            while (!string.IsNullOrEmpty(full))
            {
                // Each operation can vet only its new relative tail.  Once an
                // ancestor has no reparse point, everything above it is fixed too.
                if (startsAtParent && verifiedDirectories != null && verifiedDirectories.Contains(full)) return;
                try
                {
                    var attrs = File.GetAttributes(full);
                    if ((attrs & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidDataException("Ссылки и точки подключения не поддерживаются: " + full);
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                full = Path.GetDirectoryName(full);
                startsAtParent = true;
            }
            // The parent is recorded only after the whole chain up to the root passed, so later
            // calls can stop at it instead of rechecking shared ancestors.
            if (verifiedDirectories != null) verifiedDirectories.Add(Path.GetDirectoryName(path));
        }
        internal static byte[] ReadBounded(Stream stream, int maximum)
        {
            var buffer = new byte[8192];
            using (var output = new MemoryStream())
            {
                int read;
                // Read once more than the limit.  Checking the returned count
                // after every read rejects an infinite stream at its first
                // extra byte instead of waiting for EOF that never arrives.
                while ((read = stream.Read(buffer, 0, Math.Min(buffer.Length,
                    maximum + 1 - (int)output.Length))) != 0)
                {
                    if (output.Length + read > maximum)
                        throw new InvalidDataException("Ответ превышает допустимый размер.");
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }
        /// <summary>
        /// The data goes to a uniquely named sibling file, is flushed to disk, then swapped in, so
        /// readers see either the old file or the complete new one.
        /// </summary>
        internal static void AtomicWrite(string path, byte[] data)
        {
            NoLinks(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var output = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    output.Write(data, 0, data.Length);
                    output.Flush(true);
                }
                Replace(temporary, path);
            }
            finally
            {
                // A failed replace or flush must not leave the temporary file
                // behind.  Remove it as part of the same local transition.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        internal static void Replace(string source, string dest)
        {
            if (File.Exists(dest)) File.Replace(source, dest, null);
            else File.Move(source, dest);
        }
    }
}
