/*
 * Turns a Google Drive link or bare file id into a checked id and optional resource key. It builds
 * the direct download address on the usercontent host and reads the confirmation form that Google
 * serves in place of some files. Parse and Allowed limit input links to https on two exact hosts.
 * Confirmation scans a returned HTML page and rebuilds the address with the form's token, while
 * HtmlError turns any other page into a user message. Open and ReadFeed pass the unconfirmed
 * address to DownloadSource, and ReadFeed caps the body at Feed.MaxBytes.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace CalteLor
{
    sealed class DriveFile
    {
        const string Host = "drive.usercontent.google.com";
        /// <summary>
        /// A bare id is 10 to 128 characters of letters, digits, '_' and '-'. Parse tests it before
        /// trying to read the input as a URI.
        /// </summary>
        static readonly Regex IdPattern = new Regex(@"\A[A-Za-z0-9_-]{10,128}\z");
        /// <summary>
        /// Checks resource keys, confirm tokens and uuids: 1 to 200 characters from the same
        /// alphabet.
        /// </summary>
        static readonly Regex ResourcePattern = new Regex(@"\A[A-Za-z0-9_-]{1,200}\z");
        /// <summary>
        /// For example, "/file/d/abcdefghij/view/" captures "abcdefghij"; any further path segment
        /// makes the match fail.
        /// </summary>
        static readonly Regex FilePath = new Regex(@"\A/file/d/([A-Za-z0-9_-]{10,128})(?:/view|/edit)?/?\z");
        /// <summary>
        /// Group 1 holds the tag's attributes and group 2 its body. Singleline lets the lazy body
        /// span line breaks.
        /// </summary>
        static readonly Regex Forms = new Regex(@"<form\b([^>]*)>(.*?)</form\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Inputs = new Regex(@"<input\b([^>]*)>", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches only quoted values, in double quotes (group 2) or single quotes (group 3). An
        /// unquoted attribute is not found, so Attribute returns null for it.
        /// </summary>
        static readonly Regex Attributes = new Regex("([-\\w]+)\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)')",
            RegexOptions.IgnoreCase);
        internal string id, resourceKey;
        internal static DriveFile Parse(string raw)
        {
            // Null becomes an empty string, which fails both the id pattern and Uri.TryCreate and
            // reaches the first exception.
            var value = (raw ?? "").Trim();
            if (IdPattern.IsMatch(value)) return new DriveFile { id = value };
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || !Allowed(uri))
                throw new ArgumentException("Вставь ссылку Google Диска на файл канала.");
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            var pathMatch = FilePath.Match(uri.AbsolutePath);
            // Accept only the known file path layout or the id query on the
            // download paths; reject other paths on that host before use.
            var id = pathMatch.Success && uri.Host == "drive.google.com"
                ? pathMatch.Groups[1].Value
                : uri.AbsolutePath == "/open" || uri.AbsolutePath == "/uc" || uri.AbsolutePath == "/download"
                    ? query["id"] : null;
            // If resourcekey appears more than once, ParseQueryString joins the values with
            // commas, which fails ResourcePattern.
            var resource = query["resourcekey"];
            if (id == null || !IdPattern.IsMatch(id) ||
                (resource != null && !ResourcePattern.IsMatch(resource)))
                throw new ArgumentException("Нужна ссылка на файл канала Google Диска.");
            return new DriveFile { id = id, resourceKey = resource };
        }


        /// <summary>
        /// The host comparison is exact, so subdomains and other ports fail. Parse applies this to
        /// user links and Confirmation to form actions.
        /// </summary>
        internal static bool Allowed(Uri uri)
        {
            return uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort &&
                uri.UserInfo.Length == 0 &&
                (uri.Host == Host || uri.Host == "drive.google.com");
        }

        Uri Address(string token = null, string uuid = null)
        {
            var text = "id=" + id + "&export=download";
            if (resourceKey != null) text += "&resourcekey=" + Uri.EscapeDataString(resourceKey);
            if (token != null) text += "&confirm=" + Uri.EscapeDataString(token);
            if (uuid != null) text += "&uuid=" + Uri.EscapeDataString(uuid);
            return new Uri("https://" + Host + "/download?" + text);
        }

        /// <summary>
        /// Returns the first attribute whose name matches, ignoring case, HTML-decoded. Returns
        /// null when none matches.
        /// </summary>
        static string Attribute(string tag, string name)
        {
            foreach (Match match in Attributes.Matches(tag)) if (
                match.Groups[1].Value.Equals(name, StringComparison.OrdinalIgnoreCase))
                return WebUtility.HtmlDecode(match.Groups[2].Success
                    ? match.Groups[2].Value : match.Groups[3].Value);
            return null;
        }

        /// <summary>
        /// Returns the address from the first form that passes every check, or null when none
        /// qualifies.
        /// </summary>
        internal static Uri Confirmation(string html, DriveFile file)
        {
            foreach (Match form in Forms.Matches(html))
            {
                var tag = form.Groups[1].Value;
                Uri action;
                // The complete download form is the only recognized Google
                // interstitial layout.
                if (Attribute(tag, "id") != "download-form" ||
                    !Uri.TryCreate(Attribute(tag, "action"), UriKind.Absolute, out action) ||
                    !Allowed(action) || action.Host != Host || action.AbsolutePath != "/download")
                    continue;
                string fileId = null, token = null, uuid = null;
                foreach (Match input in Inputs.Matches(form.Groups[2].Value))
                {
                    var text = input.Groups[1].Value;
                    // A later input with the same name overwrites an earlier one.
                    switch (Attribute(text, "name"))
                    {
                        case "id": fileId = Attribute(text, "value"); break;
                        case "confirm": token = Attribute(text, "value"); break;
                        case "uuid": uuid = Attribute(text, "value"); break;
                    }
                }
                // The hidden id must equal this file's id, so a form for another file is skipped.
                // The address is rebuilt through Address rather than taken from the form action,
                // so only the checked token and uuid carry over.
                if (fileId == file.id && token != null && ResourcePattern.IsMatch(token) &&
                    (uuid == null || ResourcePattern.IsMatch(uuid)))
                    return file.Address(token, uuid);
            }
            return null;
        }

        /// <summary>
        /// The checks run in order: a page that mentions both a quota text and the sign-in host
        /// gets the quota message.
        /// </summary>
        internal static string HtmlError(string html)
        {
            if (html.IndexOf("Quota exceeded", StringComparison.OrdinalIgnoreCase) >= 0 ||
                html.IndexOf("too many users have viewed", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Google Диск ограничил скачивание этого файла: превышен лимит. Скачанное сохранено. Попробуй продолжить позже.";
            if (html.IndexOf("accounts.google.com", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Google Диск просит войти. Проверь, что скачивание доступно всем по ссылке.";
            return "Google Диск вернул страницу вместо файла. Проверь доступ и статус файла.";
        }

        internal Transfer Open(long offset, CancellationToken token, bool manifest = false)
        {
            return DownloadSource.Open(Address(), offset, token, this, manifest);
        }

        /// <summary>
        /// Reads from offset 0 with the manifest flag. The cap equals the size limit that
        /// Feed.Verify enforces.
        /// </summary>
        internal byte[] ReadFeed(CancellationToken token)
        {
            using (var transfer = Open(0, token, manifest: true))
                return Files.ReadBounded(transfer.stream, Feed.MaxBytes);
        }
    }

}
