/*
 * Carries an opened response body with the status and headers the downloader checks, plus an
 * exception for resumable interruptions that may carry a server-requested delay.
 */
using System;
using System.IO;
using System.Globalization;

internal sealed class Transfer : IDisposable {
 internal readonly int status; internal readonly string contentRange; internal readonly long length;
 internal readonly Stream stream; private readonly Action close;
 internal Transfer(int status, string range, long length, Stream stream, Action close = null) {
  this.status = status; contentRange = range; this.length = length; this.stream = stream; this.close = close;
 }
 /// <summary>
 /// The close callback runs even if disposing the stream throws.
 /// </summary>
 public void Dispose() { try { stream.Dispose(); } finally { if (close != null) close(); } }
}

internal sealed class DownloadInterruptedException : IOException {
 internal readonly int RetryAfterSeconds;
 internal readonly bool CanTryAlternate;
 internal DownloadInterruptedException(string message, Exception inner = null, string retryAfter = null,
  bool canTryAlternate = true) : base(message, inner) {
  CanTryAlternate = canTryAlternate;
  int seconds;
  // Retry-After is either whole seconds, with no sign or spaces, or an RFC 1123 date. A date
  // becomes seconds from now, rounded up and clamped: 2.3 s ahead gives 3, and a past date gives
  // 0. A missing or unparseable value leaves 0.
  if (Int32.TryParse(retryAfter, NumberStyles.None, CultureInfo.InvariantCulture, out seconds)) { RetryAfterSeconds = seconds; return; }
  DateTimeOffset when;
  if (DateTimeOffset.TryParseExact(retryAfter, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out when))
   RetryAfterSeconds = (int)Math.Max(0, Math.Min(Int32.MaxValue, Math.Ceiling((when - DateTimeOffset.UtcNow).TotalSeconds)));
 }
}
