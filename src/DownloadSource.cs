/*
 * Chooses where channel feeds and release packages are downloaded from and opens the HTTP
 * transfers. Addresses that are not direct storage links go to DriveFile. Storage links go through
 * Open, with a backup host for FirstVdsHost release paths and, for YandexHost release paths, a CDN
 * mirror tried before the storage host itself. Fetch wraps each route in a delegate for
 * Downloads.Fetch, which owns the part file, resume logic and hash checks. Open and OpenPackage
 * decide per request whether a failure is a resumable DownloadInterruptedException or a plain
 * IOException.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Threading;
using CalteLor;

internal static class DownloadSource {
 private const string YandexHost = "storage.yandexcloud.net";
 private const string FirstVdsHost = "firsts3.ru";
 private const string FirstVdsBackupHost = "releases-backup.example";
 private const string ReleaseBucket = "/quabeno";
 private const string CdnHost = "cdn.releases.example";
 /// <summary>
 /// Accepts only HTTPS on the default port to one of the two storage hosts, with no credentials,
 /// query or fragment, and at least a bucket and a key in the path: /quabeno/x.zip passes,
 /// /quabeno/ does not.
 /// </summary>
 private static bool IsStorage(Uri uri) {
  return uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort
   && (uri.Host == YandexHost || uri.Host == FirstVdsHost)
   && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0
   && uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Length >= 2;
 }
 internal static Uri StorageAddress(string address) {
  Uri uri;
  if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || !IsStorage(uri))
   throw new ArgumentException("Нужна прямая HTTPS-ссылка на файл в FirstVDS S3 или Yandex Object Storage.");
  return uri;
 }
 internal static void ValidateFeedAddress(string address) {
  Uri uri;
  // Storage links pass as they are; any other address is handed to DriveFile.Parse and the result
  // discarded.
  if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || !IsStorage(uri)) DriveFile.Parse(address);
 }
 internal static byte[] ReadFeed(string address, CancellationToken token, Func<Uri, CancellationToken, byte[]> read = null) {
  Uri uri = null;
  if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || !IsStorage(uri))
   return DriveFile.Parse(address).ReadFeed(token);
  // The read delegate defaults to ReadStorageFeed.
  read = read ?? ReadStorageFeed;
  try { return read(uri, token); }
  catch (Exception exception) {
   Uri backup = FirstVdsBackup(uri);
   // Falls back to the backup host once, and only for IO or web failures on the exact channel feed
   // path; other exceptions or paths, or a missing backup, rethrow the original error.
   if (!(exception is IOException || exception is WebException) || uri.AbsolutePath != "/quabeno/domino-channel.json" || backup == null) throw;
   token.ThrowIfCancellationRequested();
   return read(backup, token);
  }
 }
 private static byte[] ReadStorageFeed(Uri uri, CancellationToken token) {
  // Manifest mode keeps failures as plain IOException, which the fallback in ReadFeed catches; the
  // body is capped at Feed.MaxBytes.
  using (Transfer transfer = Open(uri, 0, token, null, true))
   return Files.ReadBounded(transfer.stream, Feed.MaxBytes);
 }
 private static Uri FirstVdsBackup(Uri address) {
  // Maps a FirstVdsHost address under the release bucket to FirstVdsBackupHost with the bucket
  // removed, so /quabeno/a/b.zip becomes /a/b.zip on the backup host; any other address yields
  // null.
  if (address.Host != FirstVdsHost || !address.AbsolutePath.StartsWith(ReleaseBucket + "/", StringComparison.Ordinal)) return null;
  return new Uri("https://" + FirstVdsBackupHost + address.AbsolutePath.Substring(ReleaseBucket.Length));
 }
 internal static void Fetch(Package package, string destination, Action<long> progress, CancellationToken token,
  Func<Uri, long, CancellationToken, Transfer> open = null, DownloadSpeedLimit speedLimit = null,
  Action<string, long> stage = null, Action<FileStream> cachedLease = null) {
  // Packages without a url come from DriveFile: a resumed file that fails its hash is retried from
  // scratch, and interrupted transfers are not retried.
  if (String.IsNullOrEmpty(package.url)) {
   DriveFile drive = DriveFile.Parse(package.drive);
   Downloads.Fetch(package, destination, delegate(long offset, CancellationToken cancel) {
    return drive.Open(offset, cancel, false);
   }, progress, token, true, speedLimit, false, stage, cachedLease);
   return;
  }
  Uri address = StorageAddress(package.url);
  // By default open calls Open with no drive and manifest mode off.
  open = open ?? delegate(Uri uri, long offset, CancellationToken cancel) {
   return Open(uri, offset, cancel);
  };
  // Release packages on YandexHost try the CDN mirror first, using the same path minus the bucket.
  // retryResumed is off, so a resumed file that fails its hash throws InvalidDataException, which
  // the catch below turns into a fallback to storage.
  if (address.Host == YandexHost && address.AbsolutePath.StartsWith(ReleaseBucket + "/", StringComparison.Ordinal)) {
   Uri mirror = new Uri("https://" + CdnHost + address.AbsolutePath.Substring(ReleaseBucket.Length));
   try {
    Downloads.Fetch(package, destination, delegate(long offset, CancellationToken cancel) {
     Transfer response = open(mirror, offset, cancel);
     // A resume request must come back as 206; a 200 would restart the file, so it is refused and
     // the route switches to storage.
     if (offset == 0 || response.status == 206) return response;
     response.Dispose();
     throw new InvalidDataException("CDN не принял запрос на докачку.");
    }, progress, token, false, speedLimit, false, stage, cachedLease);
    return;
   } catch (Exception exception) {
    // IO, data and web failures, including DownloadInterruptedException as an IOException, drop
    // through to the direct route, which resumes from whatever part file the mirror left.
    // Cancellation and other exceptions propagate.
    if (!(exception is IOException || exception is InvalidDataException || exception is WebException)) throw;
    token.ThrowIfCancellationRequested();
   }
  }
  Uri backup = FirstVdsBackup(address);
  // Delayed retries of interrupted transfers are enabled only for FirstVdsHost, the one direct
  // host whose failures Open reports as DownloadInterruptedException.
  Downloads.Fetch(package, destination, delegate(long offset, CancellationToken cancel) {
   return OpenPackage(open, address, backup, offset, cancel, stage);
  }, progress, token, true, speedLimit, address.Host == FirstVdsHost, stage, cachedLease);
 }
 private static Transfer OpenPackage(Func<Uri, long, CancellationToken, Transfer> open, Uri address, Uri backup,
  long offset, CancellationToken token, Action<string, long> stage) {
  try { return open(address, offset, token); }
  catch (DownloadInterruptedException exception) {
   token.ThrowIfCancellationRequested();
   // The backup is tried once per call, and only when it exists, the error allows an alternate
   // (not a 429) and the server asked for no delay; otherwise the primary error goes back to
   // Downloads.Fetch to wait and retry.
   if (backup == null || !exception.CanTryAlternate || exception.RetryAfterSeconds > 0) throw;
   if (stage != null) stage("Резервный адрес FirstVDS", offset);
   try {
    Transfer response = open(backup, offset, token);
    // As with the CDN, a resumed request on the backup must return 206.
    if (offset == 0 || response.status == 206) return response;
    response.Dispose();
   } catch (IOException backupException) {
    token.ThrowIfCancellationRequested();
    // A resumable failure from the backup propagates itself; other IO failures from it, and a
    // non-206 resume, fall through to rethrowing the primary error.
    if (backupException is DownloadInterruptedException) throw;
   }
   throw;
  }
 }
 /// <summary>
 /// Network-level statuses that FirstVDS package requests treat as resumable interruptions.
 /// </summary>
 private static bool TransientConnection(WebExceptionStatus status) {
  return status == WebExceptionStatus.Timeout || status == WebExceptionStatus.ConnectionClosed
   || status == WebExceptionStatus.KeepAliveFailure || status == WebExceptionStatus.ReceiveFailure
   || status == WebExceptionStatus.ConnectFailure || status == WebExceptionStatus.SendFailure
   || status == WebExceptionStatus.NameResolutionFailure;
 }
 /// <summary>
 /// Sends up to six requests, looping for Drive redirects, a single Drive confirmation page and
 /// brief throttling waits, and returns the first 200 or 206 body as a Transfer.
 /// </summary>
 internal static Transfer Open(Uri target, long offset, CancellationToken token, DriveFile drive = null, bool manifest = false) {
  bool cdn = drive == null && target.Host == CdnHost;
  // FirstVDS package requests, but not feeds, report transient failures as
  // DownloadInterruptedException and skip the in-place throttling retries.
  bool firstVds = drive == null && !manifest && (target.Host == FirstVdsHost || target.Host == FirstVdsBackupHost);
  string source = drive != null ? "Google Диск" : cdn ? "Yandex Cloud CDN"
   : target.Host == FirstVdsBackupHost ? "FirstVDS Web" : target.Host == FirstVdsHost ? "FirstVDS S3" : "Yandex Object Storage";
  bool confirmed = false;
  // Shared across attempts so cookies set by a Drive page go out with the confirmation request.
  CookieContainer cookies = new CookieContainer();
  for (int attempt = 0; attempt < 6; attempt++) {
   token.ThrowIfCancellationRequested();
   HttpWebRequest request = (HttpWebRequest)WebRequest.Create(target);
   request.AllowAutoRedirect = false;
   // CDN retries open a fresh connection instead of reusing the kept-alive one.
   if (cdn && attempt > 0) request.KeepAlive = false;
   request.CookieContainer = cookies;
   request.Timeout = 12000; request.ReadWriteTimeout = 18000;
   request.UserAgent = "CalteLor/0.1";
   request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
   // Storage bodies must arrive unencoded so their bytes match the package size and hash.
   if (drive == null) request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
   if (offset > 0) request.AddRange(offset);
   // Cancelling aborts the request; the registration lives as long as the returned Transfer.
   IDisposable cancellation = token.Register(request.Abort);
   // owned marks that the response and registration now belong to the Transfer's close callback;
   // until then, finally disposes them.
   HttpWebResponse response = null; bool owned = false;
   try {
    response = (HttpWebResponse)request.GetResponse();
    int status = (int)response.StatusCode;
    if (status >= 300 && status < 400) {
     Uri next;
     // Redirects are followed only for Drive and only to locations DriveFile.Allowed accepts; a
     // storage redirect is an error.
     if (drive == null || !Uri.TryCreate(target, response.Headers["Location"], out next) || !DriveFile.Allowed(next))
      throw new IOException(source + " вернул неподдерживаемое перенаправление.");
     target = next;
     continue;
    }
    if (status != 200 && status != 206)
     throw new IOException(source + " вернул код " + status + ".");
    string type = response.ContentType ?? "";
    if (type.StartsWith("text/html", StringComparison.OrdinalIgnoreCase)) {
     if (drive == null) throw new IOException(source + " вернул страницу вместо файла.");
     string page = System.Text.Encoding.UTF8.GetString(Files.ReadBounded(response.GetResponseStream(), 192 * 1024));
     // A Drive HTML page is treated as a confirmation step once; a second page, or any page in
     // manifest mode, is reported with its error text.
     Uri next = confirmed || manifest ? null : DriveFile.Confirmation(page, drive);
     if (next == null) throw new IOException(DriveFile.HtmlError(page));
     target = next; confirmed = true;
     continue;
    }
    if (!String.IsNullOrEmpty(response.ContentEncoding) && response.ContentEncoding != "identity")
     throw new IOException(source + " вернул неожиданный формат передачи.");
    owned = true;
    return new Transfer(status, response.Headers["Content-Range"], response.ContentLength, response.GetResponseStream(), delegate() {
     response.Dispose(); cancellation.Dispose();
    });
   } catch (WebException exception) {
    token.ThrowIfCancellationRequested();
    using (HttpWebResponse failed = exception.Response as HttpWebResponse) {
     int? status = failed == null ? null : (int)failed.StatusCode;
     string retryAfter = failed == null ? null : failed.Headers["Retry-After"];
     // Requests that are neither Drive nor FirstVDS retry 429, 503 and CDN 403 only on attempts 0
     // and 1, waiting 500 ms then 1000 ms; a cancelled wait throws.
     if (drive == null && !firstVds && (status == 429 || status == 503 || (cdn && status == 403)) && attempt < 2) {
      if (token.WaitHandle.WaitOne(500 << attempt)) token.ThrowIfCancellationRequested();
      continue;
     }
     string failure = "Скачивание прервалось. Источник: " + source + " (" + (status.HasValue ? "HTTP " + status.Value : exception.Status.ToString()) + "). Проверь интернет и доступ к файлу.";
     // A 429 still interrupts but forbids the backup through CanTryAlternate, and Retry-After is
     // passed on for the delay.
     if (firstVds && (TransientConnection(exception.Status) || status == 408 || status == 429 || status == 500
      || status == 502 || status == 503 || status == 504))
      throw new DownloadInterruptedException(failure, exception, retryAfter, status != 429);
     throw new IOException(failure, exception);
    }
   } finally { if (!owned) {
    if (response != null) response.Dispose();
    cancellation.Dispose(); } }
  }
  // Reached only after all six attempts ended in continue.
  throw new IOException("Слишком много перенаправлений при скачивании с Google Диска.");
 }
}
/// <summary>
/// Throttles reads to BytesPerSecond, which another thread may change at any time; zero or less
/// means no limit.
/// </summary>
internal sealed class DownloadSpeedLimit {
 internal volatile int BytesPerSecond;
 private int scheduledRate;
 private double deadline;

 /// <summary>
 /// Reads about a tenth of a second of data, at least 1 byte: at 1,000,000 B/s that is 100,000
 /// bytes, under a 256 KiB buffer.
 /// </summary>
 internal int ReadSize(int capacity) {
  int limit = BytesPerSecond;
  if (limit <= 0) return capacity;
  return Math.Min(capacity, Math.Max(1, limit / 10));
 }

 internal void Pace(int bytes, CancellationToken token) {
  int limit = BytesPerSecond;
  if (limit <= 0) { scheduledRate = 0; return; }

  long now = Stopwatch.GetTimestamp();
  // A changed rate restarts the schedule from now.
  if (scheduledRate != limit) {
   scheduledRate = limit;
   deadline = now;
  }
  // deadline is in Stopwatch ticks and may lag now by at most 0.1 s, so idle time earns no more
  // than a tenth of a second of burst. Each call adds bytes/limit seconds: 10,000 bytes at 100,000
  // B/s adds 0.1 s.
  deadline = Math.Max(deadline, now - Stopwatch.Frequency / 10.0)
   + (double)bytes * Stopwatch.Frequency / limit;
  // Sleeps in slices of at most 100 ms while rechecking the rate; a change ends the wait and
  // clears scheduledRate so the next call starts a new schedule.
  while (BytesPerSecond == limit) {
   double waitMs = (deadline - Stopwatch.GetTimestamp()) * 1000.0 / Stopwatch.Frequency;
   if (waitMs <= 0) return;
   if (token.WaitHandle.WaitOne((int)Math.Min(100.0, Math.Ceiling(waitMs))))
    token.ThrowIfCancellationRequested();
  }
  scheduledRate = 0;
 }
}
