/*
 * Downloads an update package into a ".part" file beside the target path, resuming from the bytes
 * already on disk with an HTTP Range request and retrying transient failures within one overall
 * time budget. The options supply the attempt count, timeouts, retry delay and an HttpClient
 * factory, and Run builds a fresh client for each attempt. Before writing, each attempt checks the
 * status, encoding, Content-Range and Content-Length against the expected size, and an idle timer
 * aborts reads that stall. Finish hashes the partial file and only then moves it over the target,
 * while Log appends timestamped lines to download.log in the same directory.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PowerDesktop {
  internal sealed class UpdateDownloadOptions {
    internal int Attempts = 12;
    internal TimeSpan Overall = TimeSpan.FromMinutes(20);
    internal TimeSpan Headers = TimeSpan.FromSeconds(30);
    internal TimeSpan Idle = TimeSpan.FromSeconds(60);
    internal TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Redirects and cookies are turned off, and Timeout is infinite because Run enforces every
    /// time limit through cancellation tokens. Run disposes each client at the end of its attempt.
    /// </summary>
    internal Func<HttpClient> Client = delegate {
      HttpClient result = new HttpClient(
          new HttpClientHandler {
            AllowAutoRedirect = false,
            UseCookies = false
          });
      result.Timeout = Timeout.InfiniteTimeSpan;
      return result;
    };
  }

  internal static class UpdateDownload {
    // Bounded diagnostics.
    internal static void Log(string path, string text) {
      try {
        // Appending stops once the log reaches 65536 bytes, although the last line written may
        // push it past that size. All exceptions are swallowed so that logging can never fail a
        // download.
        if (!File.Exists(path) ||
            new FileInfo(path).Length < 65536) {
          File.AppendAllText(
              path,
              DateTimeOffset.Now.ToString("o") + " " +
                  text + Environment.NewLine,
              new UTF8Encoding(false));
        }
      } catch (Exception) {
      }
    }

    // Download one validated asset with retries. Existing bytes are
    // the Range start; full SHA-256 verification is the only commit point.
    internal static async Task Run(
        UpdatePackage package,
        string path,
        CancellationToken cancellation,
        Action<long, int> progress = null,
        UpdateDownloadOptions options = null) {
      if (options == null) options = new UpdateDownloadOptions();
      UpdateSecurity.ValidateUrl(package.url, new Uri(package.url).AbsolutePath);
      // The size must be between 1 and 134217728 bytes (128 MiB), and every later length check
      // compares against it.
      if (package.size <= 0 || package.size > 134217728L) {
        throw new InvalidDataException("更新大小无效。");
      }
      string tmp = path + ".part";
      string log = Path.Combine(Path.GetDirectoryName(path), "download.log");
      using (CancellationTokenSource budget =
          CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
        // This one budget covers all attempts and retry delays, and caller cancellation flows into
        // it through the link.
        budget.CancelAfter(options.Overall);
        for (int attempt = 1; attempt <= options.Attempts; attempt++) {
          budget.Token.ThrowIfCancellationRequested();
          // The length of the partial file is the resume offset. If it already equals the package
          // size, the file goes straight to Finish without a request.
          long accepted = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
          if (accepted > package.size) {
            throw new InvalidDataException("更新临时文件大小无效。");
          }
          if (accepted == package.size) {
            Finish(package, tmp, path, log);
            return;
          }
          Log(
              log,
              "attempt=" + attempt +
                  " offset=" + accepted +
                  " size=" + package.size);
          if (progress != null) progress(accepted, attempt);
          try {
            using (HttpClient client = options.Client()) {
            using (HttpRequestMessage request =
                new HttpRequestMessage(HttpMethod.Get, package.url)) {
              using (CancellationTokenSource headerBudget =
                  CancellationTokenSource.CreateLinkedTokenSource(
                      budget.Token)) {
                // Requesting identity encoding keeps the bytes on disk identical to the file, so
                // Range offsets and the final hash line up with the package.
                request.Headers.ConnectionClose = true;
                request.Headers.AcceptEncoding.Add(
                    new StringWithQualityHeaderValue("identity"));
                if (accepted > 0) {
                  request.Headers.Range =
                      new RangeHeaderValue(accepted, null);
                }
                // This timer only limits the wait for response headers. It is disarmed at once
                // afterwards so it cannot fire while the body is being read.
                headerBudget.CancelAfter(options.Headers);
                using (HttpResponseMessage response =
                    await client.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        headerBudget.Token)) {
                  headerBudget.CancelAfter(Timeout.InfiniteTimeSpan);
                  int status = (int)response.StatusCode;
                  // Status 408, 429 and 5xx are raised as HttpRequestException so the catch block
                  // retries them. Any other status outside 200 and 206 is an InvalidDataException
                  // and fails the download immediately.
                  if (status == 408 || status == 429 ||
                      (status >= 500 && status <= 599)) {
                    throw new HttpRequestException(
                        "更新服务器暂时不可用（" + status + "）。");
                  }
                  if (status != 200 && status != 206) {
                    throw new InvalidDataException(
                        "更新服务器返回错误（" + status + "）。");
                  }
                  if (response.Content.Headers.ContentEncoding.Count != 0) {
                    throw new InvalidDataException("更新下载编码无效。");
                  }
                  // A partial response must match the request exactly. For example, with 1000
                  // bytes held and a size of 5000, it must be "bytes 1000-4999/5000". A 200 means
                  // the range was ignored, so the offset resets to 0 and FileMode.Create truncates
                  // the partial file.
                  if (status == 206) {
                    ContentRangeHeaderValue range =
                        response.Content.Headers.ContentRange;
                    if (range == null ||
                        range.Unit != "bytes" ||
                        range.From != accepted ||
                        range.To != package.size - 1 ||
                        range.Length != package.size) {
                      throw new InvalidDataException(
                          "更新续传范围不符。");
                    }
                  } else {
                    accepted = 0;
                  }
                  // With size 5000 and offset 1000, a declared length must be 4000. A response
                  // without a length header is accepted, and the copy loop bounds it instead.
                  if (response.Content.Headers.ContentLength.HasValue &&
                      response.Content.Headers.ContentLength.Value !=
                          package.size - accepted) {
                    throw new InvalidDataException(
                        "服务器返回的更新大小不符。");
                  }
                  using (CancellationTokenSource idle =
                      CancellationTokenSource.CreateLinkedTokenSource(
                          budget.Token)) {
                    idle.CancelAfter(options.Idle);
                    // When the idle timer fires, the response is disposed, which breaks a read
                    // that is not observing the token. The resulting exception is one of the
                    // retried kinds.
                    using (idle.Token.Register(response.Dispose)) {
                      using (Stream input =
                          await response.Content.ReadAsStreamAsync()) {
                        using (FileStream output = new FileStream(
                            tmp,
                            accepted == 0 ?
                                FileMode.Create : FileMode.Append,
                            FileAccess.Write,
                            FileShare.None)) {
                          byte[] buffer = new byte[65536];
                          long copied = accepted;
                          int read;
                          while ((read = await input.ReadAsync(
                              buffer,
                              0,
                              buffer.Length,
                              idle.Token)) > 0) {
                            // This check stops the file from ever growing past the declared size,
                            // even if the server sends extra data.
                            if (copied + read > package.size) {
                              throw new InvalidDataException(
                                  "更新下载大小超限。");
                            }
                            await output.WriteAsync(
                                buffer,
                                0,
                                read,
                                idle.Token);
                            copied += read;
                            // Every successful read pushes the idle deadline back, so only a gap
                            // of Idle between reads aborts the attempt.
                            idle.CancelAfter(options.Idle);
                            if (progress != null) {
                              progress(copied, attempt);
                            }
                          }
                          // Flushing to disk makes the length read at the next attempt reflect the
                          // bytes actually stored.
                          output.Flush(true);
                          idle.Token.ThrowIfCancellationRequested();
                          if (copied != package.size) {
                            // A stream that ends early is treated as a broken connection and
                            // retried from the new offset.
                            throw new IOException("下载连接提前断开，将自动续传。");
                          }
                        }
                      }
                    }
                  }
                }
              }
            }
            }
            Finish(package, tmp, path, log);
            return;
          } catch (Exception ex) {
            Log(log, ex.ToString());
            // When the overall budget or the caller has cancelled, the exception propagates
            // instead of being retried.
            budget.Token.ThrowIfCancellationRequested();
            // InvalidDataException, which is also what a hash failure in Finish throws, is always
            // rethrown. The transient kinds are retried until the last attempt, where they are
            // wrapped in an IOException that leaves the partial file in place.
            if (!(ex is InvalidDataException) &&
                (ex is IOException ||
                    ex is HttpRequestException ||
                    ex is OperationCanceledException ||
                    ex is ObjectDisposedException)) {
              if (attempt == options.Attempts) {
                throw new IOException(
                    "下载连接多次中断。已下载的部分已保留，再次更新会从断点继续。",
                    ex);
              }
            } else {
              throw;
            }
          }
          // With the default 2 s delay, the waits are 2 s, 4 s, then 6 s for every later attempt,
          // and the overall budget can cut any wait short.
          await Task.Delay(
              TimeSpan.FromMilliseconds(
                  options.RetryDelay.TotalMilliseconds *
                      Math.Min(attempt, 3)),
              budget.Token);
        }
      }
    }

    private static void Finish(
        UpdatePackage package,
        string partial,
        string path,
        string log) {
      // A hash mismatch deletes the partial file, so the next run starts again from offset 0
      // instead of resuming from corrupt bytes.
      if (UpdateSecurity.HashFile(partial) != package.sha256) {
        try { File.Delete(partial); } catch (Exception) {}
        throw new InvalidDataException("更新下载校验失败。");
      }
      if (File.Exists(path)) File.Delete(path);
      File.Move(partial, path);
      Log(log, "verified bytes=" + package.size + " sha256=" + package.sha256);
    }
  }
}
