/*
 * Describes the JSON layout of a signed release channel and rejects any channel outside strict
 * rules. Read first calls Verify, which checks an RSA SHA-256 signature over the base64 payload
 * with the given XML public key, and then deserializes the payload into Feed. Read then checks the
 * schema and channel, exactly 13 core parts, and 2 to 64 builds with strictly rising versions and
 * fixed first two entries. It also checks the names of patches and volumes and the launcher entry.
 * ValidatePackage vets each package's hash, size and source. RequireContinuationOf compares a
 * newly read feed with an earlier one, so that known builds and core parts cannot be replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;

namespace CalteLor
{
    /// <summary>
    /// Both fields are base64. The decoded payload bytes are exactly what the signature covers.
    /// </summary>
    sealed class SignedFeed
    {
        public string payload { get; set; }
        public string signature { get; set; }
    }

    /// <summary>
    /// JavaScriptSerializer maps JSON keys to these property names, which explains the lower-case
    /// and underscore names.
    /// </summary>
    sealed class Package
    {
        public string name { get; set; }
        public string drive { get; set; }
        public string url { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        public int unpack_files { get; set; }
        public bool verifies_installation { get; set; }
    }

    sealed class Build
    {
        public string id { get; set; }
        public string version { get; set; }
        public string notes { get; set; }
        public Package patch { get; set; }
        public Package[] patch_volumes { get; set; }
        public long patch_expanded_bytes { get; set; }
        public string[] upgrades_from { get; set; }
        public string profile_sha256 { get; set; }
        public Package repair_index { get; set; }

        /// <summary>
        /// Holds the main patch first and then the volumes in order; a patch with 2 volumes gives 3
        /// entries. For the first build, patch is null, and RequireContinuationOf skips the group
        /// comparison at index 0.
        /// </summary>
        internal Package[] PatchPackages
        {
            get
            {
                return patch_volumes == null
                    ? new[] { patch }
                    : new[] { patch }.Concat(patch_volumes).ToArray();
            }
        }
    }

    sealed class LauncherRelease
    {
        public string version { get; set; }
        public Package package { get; set; }
    }

    sealed class Feed
    {
        /// <summary>
        /// 256 KiB (262144 bytes). It bounds both the envelope bytes and the JSON string length.
        /// </summary>
        internal const int MaxBytes = 256 * 1024;
        internal const string BaseId =
            "0036a643200464c6761440ca14ed458070376250f8d7c9caa949f8b74ad22fcf";
        internal const string InitialId =
            "e9ab18de49c3e6b02e4ce8b56e0ca26dc46ade67e22f27dd44a58a22253c4e7c";
        internal const string CoreExe = "GAMMA-COOP-Install.exe";
        internal static readonly JavaScriptSerializer Json =
            new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 20 };
        public int schema { get; set; }
        public string channel { get; set; }
        public Package[] core { get; set; }
        public Build[] builds { get; set; }
        public LauncherRelease launcher { get; set; }
        /// <summary>
        /// Read guarantees at least 2 builds in strictly rising order, so the last one is the
        /// newest.
        /// </summary>
        internal Build Latest { get { return builds[builds.Length - 1]; } }

        /// <summary>
        /// The size is checked before any decoding. Bad UTF-8 throws through Files.Utf8, and bad
        /// base64 throws FormatException rather than InvalidDataException.
        /// </summary>
        internal static string Verify(byte[] envelope, string publicKey)
        {
            if (envelope.Length > MaxBytes) throw new System.IO.InvalidDataException("Слишком большой файл канала.");
            var signed = Json.Deserialize<SignedFeed>(Files.Utf8.GetString(envelope));
            if (signed == null || signed.payload == null || signed.signature == null)
                throw new System.IO.InvalidDataException("В файле канала нет подписи.");
            var payload = Convert.FromBase64String(signed.payload);
            var signature = Convert.FromBase64String(signed.signature);
            using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
            {
                // Keeps the imported public key from being stored in a key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                if (!rsa.VerifyData(payload,
                    System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new System.IO.InvalidDataException("Подпись канала недействительна.");
            }
            return Files.Utf8.GetString(payload);
        }

        internal static Feed Read(byte[] envelope, string publicKey)
        {
            var feed = Json.Deserialize<Feed>(Verify(envelope, publicKey));
            if (feed == null || feed.schema != 1 || feed.channel != "domino-friends" ||
                feed.core == null || feed.core.Length != 13 ||
                feed.builds == null || feed.builds.Length < 2 || feed.builds.Length > 64)
                throw new System.IO.InvalidDataException("Неизвестный формат канала Domino.");
            // Holds the installer name and parts 1 to 12, 13 names in all. Each core package must
            // remove a distinct name, so a duplicate or unknown name fails. With exactly 13
            // entries, every name appears once.
            var names = new HashSet<string>(StringComparer.Ordinal) { CoreExe };
            for (var i = 1; i <= 12; i++) names.Add("GAMMA-COOP-Install-" + i + ".bin");
            foreach (var package in feed.core)
            {
                ValidatePackage(package);
                if (!names.Remove(package.name)) throw new System.IO.InvalidDataException("Неверная часть базы.");
            }
            var identities = new HashSet<string>(StringComparer.Ordinal);
            var previous = new Version(0, 0);
            for (var i = 0; i < feed.builds.Length; i++)
            {
                var build = feed.builds[i];
                Version display;
                // The version must round-trip. "0.6" fails because Build is -1, and "0.06.1" fails
                // because ToString gives "0.6.1". Build ids must be unique hashes.
                if (build == null || !Files.IsHash(build.id) || !identities.Add(build.id) ||
                    (build.profile_sha256 != null && !Files.IsHash(build.profile_sha256)) ||
                    !Version.TryParse(build.version, out display) || display.Build < 0 ||
                    display.ToString() != build.version)
                    throw new System.IO.InvalidDataException("Неверная последовательность версий.");
                var current = new Version(display.Major, display.Minor, display.Build, Math.Max(0, display.Revision));
                if (current <= previous) throw new System.IO.InvalidDataException("Неверная последовательность версий.");
                previous = current;
                if (build.repair_index != null)
                {
                    ValidatePackage(build.repair_index);
                    // The repair index is limited to 64 MiB (67108864 bytes).
                    if (build.repair_index.name != "repair-index.json" || build.repair_index.size > 64L << 20)
                        throw new System.IO.InvalidDataException("Неверное описание источника восстановления.");
                }
                if (i == 0)
                {
                    // The first build is a fixed base with no patch fields at all.
                    if (build.id != BaseId || build.version != "0.6.0" || build.patch != null ||
                        build.patch_volumes != null || build.patch_expanded_bytes != 0 || build.upgrades_from != null)
                        throw new System.IO.InvalidDataException("Неизвестная база.");
                    continue;
                }
                if (i == 1 && (build.id != InitialId || build.version != "0.6.1"))
                    throw new System.IO.InvalidDataException("Неизвестный начальный выпуск.");
                // Every later build needs a patch named after its version. For example, version
                // 0.6.2 requires a name ending in "-0.6.2.exe".
                ValidatePackage(build.patch);
                if (build.patch.name != "GAMMA-COOP-Update-" + build.version + ".exe")
                    throw new System.IO.InvalidDataException("Неверное имя патча.");
                if (build.patch_volumes != null)
                {
                    // Allows 1 to 64 volumes and an expanded size from 1 byte to 100000000000
                    // bytes.
                    if (build.patch_volumes.Length == 0 || build.patch_volumes.Length > 64 ||
                        build.patch_expanded_bytes <= 0 || build.patch_expanded_bytes > 100000000000L)
                        throw new System.IO.InvalidDataException("Неверное описание частей патча.");
                    for (var volume = 0; volume < build.patch_volumes.Length; volume++)
                    {
                        var part = build.patch_volumes[volume];
                        ValidatePackage(part);
                        // Volumes are numbered from 1 in array order, so the first ends in
                        // "-1.bin". Volumes may not request unpacking or installation checks.
                        if (part.name != "GAMMA-COOP-Update-" + build.version + "-" + (volume + 1) + ".bin" ||
                            part.unpack_files != 0 || part.verifies_installation)
                            throw new System.IO.InvalidDataException("Неверное имя части патча.");
                    }
                }
                else if (build.patch_expanded_bytes != 0)
                {
                    // An expanded size is only allowed when volumes are present.
                    throw new System.IO.InvalidDataException("Неверное описание размера патча.");
                }
                if (build.upgrades_from != null)
                {
                    // Take(i - 1) leaves out the build just before this one, so a direct upgrade
                    // must skip at least one version. At i = 3, only builds 0 and 1 qualify.
                    // Removing each entry rejects duplicates and unknown ids.
                    var older = new HashSet<string>(feed.builds.Take(i - 1).Select(x => x.id), StringComparer.Ordinal);
                    if (build.upgrades_from.Length == 0 ||
                        !build.upgrades_from.All(older.Remove))
                        throw new System.IO.InvalidDataException("Неверная исходная версия прямого обновления.");
                }
            }
            if (feed.launcher != null)
            {
                ValidatePackage(feed.launcher.package);
                Version launcherVersion;
                // The launcher version needs all four parts (Revision >= 0) and must round-trip.
                // The package must be named CalteLor.exe and be no larger than 32 MiB.
                if (!Version.TryParse(feed.launcher.version, out launcherVersion) ||
                    launcherVersion.Revision < 0 || launcherVersion.ToString() != feed.launcher.version ||
                    feed.launcher.package.name != "CalteLor.exe" ||
                    feed.launcher.package.size > 32L << 20)
                    throw new System.IO.InvalidDataException("Неверное описание обновления лаунчера.");
            }
            return feed;
        }
        /// <summary>
        /// The new feed may append builds but not drop any. Each earlier core package must reappear
        /// by name, hash and size. Each earlier build must keep its id and version at the same
        /// index. A profile hash, once set, must not change, and a repair index, once present, must
        /// stay the same. Builds after the first must also keep their expanded size and patch
        /// group.
        /// </summary>
        internal void RequireContinuationOf(Feed earlier)
        {
            if (builds.Length < earlier.builds.Length ||
                !earlier.core.All(old => core.Any(next => SamePackage(old, next))) ||
                !earlier.builds.Select((old, i) => old.id == builds[i].id && old.version == builds[i].version &&
                    (old.profile_sha256 == null || old.profile_sha256 == builds[i].profile_sha256) &&
                    (old.repair_index == null || builds[i].repair_index != null &&
                        SamePackage(old.repair_index, builds[i].repair_index)) &&
                    (i == 0 || (old.patch_expanded_bytes == builds[i].patch_expanded_bytes &&
                        SameGroup(old.PatchPackages, builds[i].PatchPackages)))).All(x => x))
                throw new System.IO.InvalidDataException("Канал предлагает заменить уже известный выпуск или понизить версию.");
        }
        /// <summary>
        /// The drive and url fields are ignored, so a download source may change between feeds.
        /// </summary>
        static bool SamePackage(Package old, Package next)
        {
            return old.name == next.name && old.sha256 == next.sha256 && old.size == next.size;
        }

        /// <summary>
        /// Volumes are compared pairwise in order, so reordering them counts as a change.
        /// </summary>
        static bool SameGroup(Package[] old, Package[] next)
        {
            return old.Length == next.Length &&
                old.Select((package, i) => SamePackage(package, next[i])).All(x => x);
        }

        /// <summary>
        /// The upper size limit is 5000000000 bytes, and the unpack_files count is limited to 0
        /// through 1000000.
        /// </summary>
        static void ValidatePackage(Package package)
        {
            if (package == null || package.name == null || !Files.IsHash(package.sha256) ||
                package.size <= 0 || package.size > 5000000000L || package.unpack_files < 0 ||
                package.unpack_files > 1000000)
                throw new System.IO.InvalidDataException("Неверное описание пакета.");
            // The drive link is parsed when there is no url or when a drive value is present. With
            // neither field, Parse receives null and throws ArgumentException.
            if (string.IsNullOrEmpty(package.url) || !string.IsNullOrEmpty(package.drive)) DriveFile.Parse(package.drive);
            // A url is passed to DownloadSource.StorageAddress, and the result is discarded.
            if (!string.IsNullOrEmpty(package.url)) DownloadSource.StorageAddress(package.url);
        }
    }
}
