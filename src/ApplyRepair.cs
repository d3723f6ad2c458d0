/*
 * Holds the repair index records and tracks an installer's progress by tailing its log file.
 * InnoInstallProgress keeps a byte offset and a partial-line buffer between Poll calls. Each call
 * reads only what was appended since the last one, and a line split across two reads is still
 * recognised. Poll returns the running count of completed-file lines, Extracted becomes true once
 * the success line appears, and TotalFiles gives the expected count for a known package hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CalteLor;

internal sealed class GameFile { internal string path, sha; }

internal sealed class RepairFile {
 public string path { get; set; }
 public Package package { get; set; }
 public long offset { get; set; }
}

internal sealed class RepairIndex {
 public int schema { get; set; }
 public string build_id { get; set; }
 public RepairFile[] files { get; set; }
 public Package bundle { get; set; }
}

internal sealed class InnoInstallProgress {
 /// <summary>
 /// Every log line is expected to start with a 23-byte prefix that Matches skips without checking;
 /// only the bytes after it are compared.
 /// </summary>
 private const int TimestampLength = 23;
 private static readonly byte[] CompletedLine = Encoding.ASCII.GetBytes("   Successfully installed the file.");
 private static readonly byte[] ExtractedLine = Encoding.ASCII.GetBytes("   Installation process succeeded.");
 private static readonly Dictionary<string, int> PackageFiles = new Dictionary<string, int>(StringComparer.Ordinal) {
  { "512ad7f90013fc55e124e9b69a4d5597b88436e1729002828eea651759ed66c1", 89082 },
  { "233ab1a32718ed228d1b6ee5b9d63e38fbd0d01f5c4a3ab1727a40eb97dcd24b", 18 },
  { "e6eb19540732f920a25d43a85c4bfe87e386255d2ad2548dcf124e181076b0cd", 16 },
  { "0f1e7c01c5471ee95dffc2dc8477eccef15bf054420514d69c84024c47b32976", 14 },
  { "ec11e59277f4ac491320a010b9509b8ba8601adfaec8da153ca7cf187b4c34f4", 10 },
  { "befba03c13ea19c326bc5ba0e2cf6493c272735185dfdd503b7b90f0f71a2fcb", 11 },
  { "670b18e844bc70b60e98b7bea88cb33a17e92641a89004d389d5b9840880153f", 18 },
  { "0d94e76a21292e0c829b39be7b6849f5a12717517ecbc7f4cf0e21ede5788cec", 15 }
 };
 private readonly byte[] buffer = new byte[32 * 1024];
 /// <summary>
 /// Sized for the longer message plus its prefix, so longer lines are never stored in full and
 /// cannot match.
 /// </summary>
 private readonly byte[] line = new byte[TimestampLength + Math.Max(CompletedLine.Length, ExtractedLine.Length)];
 private long offset;
 private int length;
 private int completed;
 internal bool Extracted { get; private set; }

 internal static int TotalFiles(string packageHash) {
  // Unknown hashes yield 0.
  int total; return PackageFiles.TryGetValue(packageHash, out total) ? total : 0;
 }

 internal int Poll(string path) {
  try {
   using (FileStream log = new FileStream(path, FileMode.Open, FileAccess.Read,
    FileShare.ReadWrite | FileShare.Delete)) {
    log.Position = offset;
    int read;
    while ((read = log.Read(buffer, 0, buffer.Length)) > 0) {
     for (int i = 0; i < read; i++) {
      byte value = buffer[i];
      if (value == (byte)'\n') {
       if (Matches(CompletedLine)) completed++;
       else if (Matches(ExtractedLine)) Extracted = true;
       length = 0;
      } else if (value != (byte)'\r' && length <= line.Length) {
       if (length < line.Length) line[length] = value;
       length++;
      }
     }
     offset += read;
    }
   }
  } catch (IOException) {
  } catch (UnauthorizedAccessException) {
  }
  // A missing or locked log leaves all state untouched and returns the previous count, so polling
  // can begin before the installer creates the file.
  return completed;
 }

 private bool Matches(byte[] message) {
  if (length != TimestampLength + message.Length) return false;
  for (int i = 0; i < message.Length; i++)
   if (line[TimestampLength + i] != message[i]) return false;
  return true;
 }
}
