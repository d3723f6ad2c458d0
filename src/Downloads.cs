/*
 * Downloads one package to dest through a caller-supplied transport, resuming from dest plus .part
 * and publishing the file only after its size and SHA-256 match. Fetch repeats FetchOnce: once
 * from scratch when a resumed file fails its hash, and, when retryInterrupted is set, up to three
 * times after DownloadInterruptedException with growing delays. FetchOnce first accepts an
 * existing dest that already verifies, discards an oversized part, requests the remaining range,
 * appends it, then verifies and moves the part into place.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using CalteLor;
using CalteLor.Csharp;

internal static class Downloads {
 internal static void Fetch(Package package, string dest, Transport open, Action<long> progress, CancellationToken token, bool retryResumed = true, DownloadSpeedLimit speedLimit = null, bool retryInterrupted = false, Action<string, long> stage = null, Action<FileStream> cachedLease = null) {
  int resumedRetries = 0;
  while (true) {
   try {
    // false means a resumed file failed its hash and was deleted; the next pass starts from zero
    // and a second mismatch throws.
    if (FetchOnce(package, dest, open, progress, token, retryResumed, speedLimit, stage, cachedLease)) break;
    retryResumed = false;
   } catch (DownloadInterruptedException exception) {
    token.ThrowIfCancellationRequested();
    if (!retryInterrupted) throw;
    // After three retries, or when the server asks for more than 30 s, gives up and keeps the part
    // file.
    if (resumedRetries == 3 || exception.RetryAfterSeconds > 30)
     throw new DownloadInterruptedException(exception.Message + " Загруженные данные сохранены.", exception);
    // Waits 1, 2, then 4 s, or Retry-After when longer, so Retry-After 10 makes the first wait 10
    // s; the counter is never reset between passes.
    int delay = Math.Max(1 << resumedRetries, exception.RetryAfterSeconds);
    resumedRetries++;
    string partialPath = dest + ".part";
    long received = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
    if (stage != null) stage("Повторное подключение через " + delay + " с (" + resumedRetries + "/3)", received);
    if (token.WaitHandle.WaitOne(delay * 1000)) token.ThrowIfCancellationRequested();
   }
  }
 }
 private static bool FetchOnce(Package package, string dest, Transport open, Action<long> progress, CancellationToken token,
  bool retryResumed, DownloadSpeedLimit speedLimit, Action<string, long> stage, Action<FileStream> cachedLease) {
  token.ThrowIfCancellationRequested();
  string temp = dest + ".part";
  Files.NoLinks(dest); Files.NoLinks(temp);
  Directory.CreateDirectory(Path.GetDirectoryName(dest));
  if (File.Exists(dest)) {
   if (stage != null) stage("Проверка SHA-256", package.size);
   FileStream file = OpenForVerification(dest);
   try {
    if (file.Length == package.size && Files.Hash(file, token) == package.sha256) {
     // Ownership of the open verified stream passes to cachedLease, and file is nulled so finally
     // does not close it.
     if (cachedLease != null) { cachedLease(file); file = null; }
     progress(package.size); return true;
    }
   } finally { if (file != null) file.Dispose(); }
   token.ThrowIfCancellationRequested(); Files.NoLinks(dest); File.Delete(dest);
   if (stage != null) stage("Восстановление повреждённого пакета", 0);
  }
  long received = File.Exists(temp) ? new FileInfo(temp).Length : 0;
  // A part longer than the package cannot be a prefix of it, so it is discarded.
  if (received > package.size) {
   File.Delete(temp); received = 0;
   if (stage != null) stage("Повторная загрузка повреждённой части", 0);
  }
  progress(received);
  // A complete part skips the request and goes straight to verification.
  if (received < package.size) {
   if (stage != null) stage("Подключение к источнику", received);
   using (Transfer response = open(received, token)) {
   // 200 means the server ignored the range, so writing restarts and FileMode.Create truncates the
   // part.
   if (response.status == 200) received = 0;
   else if (response.status == 206) {
    // Content-Range must match exactly: with size 1000 and 400 bytes kept it must read bytes
    // 400-999/1000.
    string expected = String.Format(CultureInfo.InvariantCulture, "bytes {0}-{1}/{2}", received, package.size - 1, package.size);
    if (response.contentRange != expected) throw new InvalidDataException("Сервер вернул неправильный диапазон докачки.");
   }
    else throw new IOException("Не удалось скачать пакет.");
   // length is -1 when unknown and is then not checked.
   if (response.length >= 0 && response.length != package.size - received)
     throw new InvalidDataException("Размер скачиваемого файла не совпадает с выпуском.");
   using (FileStream output = new FileStream(temp, received == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 1024 * 1024)) {
    byte[] buffer = new byte[256 * 1024]; long written = received; int count;
    while ((count = Read(response.stream, buffer, speedLimit == null ? buffer.Length : speedLimit.ReadSize(buffer.Length), token)) != 0) {
     token.ThrowIfCancellationRequested();
     if (written + count > package.size) throw new InvalidDataException("Скачано больше данных, чем заявлено.");
     output.Write(buffer, 0, count); written += count;
     if (speedLimit != null) speedLimit.Pace(count, token);
     progress(written);
    }
    // Flushes to disk so the part length a later resume measures is stored.
    output.Flush(true);
    // A short stream keeps the part, so the next attempt resumes from written.
    if (written != package.size) throw new DownloadInterruptedException("Загрузка прервалась. Можно продолжить с места остановки.");
   }
   }
  }
  token.ThrowIfCancellationRequested();
  if (stage != null) stage("Проверка SHA-256", package.size);
  bool verified = Matches(temp, package, token);
  token.ThrowIfCancellationRequested();
  if (!verified) {
   File.Delete(temp);
   // Only a resumed download is retried from scratch; received is 0 after a 200 restart, so that
   // mismatch throws.
   if (retryResumed && received > 0) return false;
   throw new InvalidDataException("Пакет «" + package.name + "» не прошёл проверку SHA-256. Повтори его загрузку.");
  }
  File.Move(temp, dest);
  progress(package.size);
  return true;
 }
 private static int Read(Stream stream, byte[] buffer, int count, CancellationToken token) {
  try { return stream.Read(buffer, 0, count); }
  catch (Exception exception) {
   token.ThrowIfCancellationRequested();
   if (!(exception is IOException || exception is WebException)) throw;
   // Read failures become resumable interruptions unless the token was cancelled.
   throw new DownloadInterruptedException("Соединение прервалось при чтении пакета.", exception);
  }
 }
 private static FileStream OpenForVerification(string path) {
  return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
 }
 internal static bool Matches(string path, Package package, CancellationToken token = default(CancellationToken)) {
  if (!File.Exists(path)) return false;
  // The size check runs first, so a wrong-length file is never hashed.
  using (FileStream stream = OpenForVerification(path)) return stream.Length == package.size && Files.Hash(stream, token) == package.sha256;
 }
}
