/*
 * Downloads lists of files over HTTP and checks local copies against the server. Each entry point
 * takes an optional total size (passing -1 makes it sum HEAD-based GetSize results), runs a
 * statistics timer, feeds onProgress and clears onFinishedAll after firing it. DownloadOld fetches
 * items in turn, splitting each into byte ranges that DownloadChunk saves to temp files in
 * parallel and MergeFile joins in order. DownloadParallel starts every item at once through
 * DownloadOne, which retries by recursion, and Download awaits DownloadOneAsync for each item.
 * Validate compares CRC32 values of random byte samples. Logger, error handler and timer interval
 * are static and shared by every call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace LEGO.BCL
{
	public static class HttpDownloader
	{
		/// <summary>
		/// One file to fetch, from Url to LocalPath; LocalHash defaults to an empty string when not
		/// given.
		/// </summary>
		public class Item
		{
			public readonly string Url;
			public readonly string LocalPath;
			public readonly string LocalHash;

			public Item(string url, string localPath, string localHash = "")
			{
				Url = url;
				LocalPath = localPath;
				LocalHash = localHash;
			}

			/// <summary>
			/// This overload is protected and does not override Object.Equals, so List.Remove in
			/// DownloadParallel and Download matches items by reference.
			/// </summary>
			protected bool Equals(Item other)
			{
				return string.Equals(Url, other.Url) && string.Equals(LocalPath, other.LocalPath) && string.Equals(LocalHash, other.LocalHash);
			}
		}

		/// <summary>
		/// An inclusive byte span: a chunk's length is End - Start + 1, and both bounds go straight
		/// into HttpWebRequest.AddRange.
		/// </summary>
		public class Range
		{
			public long Start
			{
				get;
				set;
			}

			public long End
			{
				get;
				set;
			}
		}

		/// <summary>
		/// Hand-off from DownloadOneOld to MergeFile: the open destination stream, the hidden temp
		/// folder and the temp file names keyed by each chunk's start offset. Size is the
		/// server-reported length that advances the running offset in DownloadOld.
		/// </summary>
		public class DownloadResult
		{
			public bool IsSucceeded
			{
				get;
				set;
			}

			public long Size
			{
				get;
				set;
			}

			public string FilePath
			{
				get;
				set;
			}

			public TimeSpan TimeTaken
			{
				get;
				set;
			}

			public string TempPath
			{
				get;
				set;
			}

			public FileStream DestFileStream
			{
				get;
				set;
			}

			public ConcurrentDictionary<long, string> TempFiles
			{
				get;
				set;
			}
		}

		/// <summary>
		/// Progress snapshot passed to onProgress. Progress is a percentage of TotalSize, sizes are
		/// in bytes, and RemainTime is whole seconds, computed as remaining bytes divided by
		/// BytesPerSec, or 0 while the rate is 0.
		/// </summary>
		public class DownloadProgress
		{
			public string FileName
			{
				get;
				set;
			}

			public float Progress
			{
				get;
				set;
			}

			public long TotalSize
			{
				get;
				set;
			}

			public long CurrentSize
			{
				get;
				set;
			}

			public long BytesPerSec
			{
				get;
				set;
			}

			public int RemainTime
			{
				get;
				set;
			}
		}

		/// <summary>
		/// Both sinks are only used through ?., so either may stay null and calls simply skip
		/// logging or error reporting.
		/// </summary>
		private static ILogger _logger;

		private static IHttpErrorHandler _httpError;

		/// <summary>
		/// Attempt limit shared by GetSize, DownloadChunk, DownloadOne and DownloadOneAsync.
		/// </summary>
		private const int _maxTryCount = 5;

		/// <summary>
		/// Guards the shared temp-file map and completed-chunk counter while parallel DownloadChunk
		/// bodies record finished ranges.
		/// </summary>
		private static readonly object _lockObject;

		/// <summary>
		/// Seconds between statistics reports, multiplied by 1000 for the timer interval; it must
		/// be positive, because System.Timers.Timer rejects intervals of zero or less.
		/// </summary>
		private static int _statisticsIntervalSec;

		public static void SetLogger(ILogger logger)
		{
			_logger = logger;
		}

		public static void SetHttpErrorHandler(IHttpErrorHandler error)
		{
			_httpError = error;
		}

		/// <summary>
		/// Read when each download call builds its timer, so a change affects only calls started
		/// afterwards.
		/// </summary>
		public static void SetStatisticsInterval(int intervalSec)
		{
			_statisticsIntervalSec = intervalSec;
		}

		/// <summary>
		/// Applies process-wide ServicePointManager settings once, before first use of the class.
		/// DefaultConnectionLimit of 2 caps concurrent connections per host, so further requests to
		/// the same host wait for a free connection. The outer catch keeps any failure here from
		/// breaking type initialization.
		/// </summary>
		static HttpDownloader()
		{
			_lockObject = new object();
			_statisticsIntervalSec = 60;
			try
			{
				ServicePointManager.Expect100Continue = false;
				ServicePointManager.DefaultConnectionLimit = 2;
				ServicePointManager.MaxServicePointIdleTime = 1000;
				ServicePointManager.CheckCertificateRevocationList = false;
				try
				{
					// Each catch drops the newest protocol until a combination is accepted.
					ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13);
				}
				catch (NotSupportedException)
				{
					try
					{
						ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
					}
					catch (NotSupportedException)
					{
						try
						{
							ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11);
						}
						catch (NotSupportedException)
						{
							ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Returns the server's Content-Length from a HEAD request, or 0 when the header is absent
		/// or cannot be parsed. Each failure is reported and retried, up to five attempts; a 416
		/// response ends early with 0. When every attempt fails, a CustomException is thrown.
		/// </summary>
		public static long GetSize(string url)
		{
			string logPrefix = "HttpDownloader::GetSize";
			HttpWebResponse errorResponse;
			WebResponse response;
			for (int i = 0; i < _maxTryCount; i++)
			{
				try
				{
					HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
					request.Proxy = null;
					request.Method = Http.Mode.HEAD.ToString();
					// Identity encoding asks for an uncompressed body, so Content-Length counts
					// the bytes that range requests later return.
					request.Headers.Add("Accept-Encoding", "identity");
					request.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
					request.UserAgent = Http.UserAgent();
					request.ServicePoint.Expect100Continue = false;
					response = request.GetResponse();
					try
					{
						long contentLength;
						bool parsed = ParseEx.SafeTryParseToLong(response.Headers?.Get("Content-Length"), out contentLength);
						// The finally block still disposes the response after this return.
						return parsed ? contentLength : 0L;
					}
					finally
					{
						response?.Dispose();
					}
				}
				catch (Exception ex)
				{
					FireHttpError(url, ex);
					// The WebException may arrive directly or wrapped as the inner exception.
					WebException webException = (ex as WebException) ?? (ex?.InnerException as WebException);
					if (webException != null && webException.Status == WebExceptionStatus.ProtocolError && (errorResponse = (webException.Response as HttpWebResponse)) != null && errorResponse.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
					{
						_logger?.Warn($"{logPrefix} : Requested url may be empty!! url = {url.ToReadableUrl()}, code = {errorResponse.StatusCode}");
						return 0L;
					}
					_logger?.Fatal($"{logPrefix} : Failed to {url.ToReadableUrl()}, {ex.Message}", ex);
				}
			}
			CustomException failure = new CustomException("Failed to " + url.ToReadableUrl());
			_logger?.Fatal($"{logPrefix} : Failed to {url.ToReadableUrl()}", failure);
			throw failure;
		}

		/// <summary>
		/// Sequential multi-item download built on chunked transfers. Sizes of finished items are
		/// added up so progress is cumulative: with items of 100 and 50 bytes, the second item at
		/// 25 bytes reports 125 of 150. Each finished item is merged on a background task while the
		/// loop starts the next, so the method can return before the last merge ends; only
		/// onFinishedAll signals the outcome. Cancellation is checked before and after every item.
		/// </summary>
		public static void DownloadOld(List<Item> items, long totalSize, Action<DownloadProgress> onProgress, Action<Item> onFinishedOne, Action<bool> onFinishedAll, Action<long, long> onStatistics = null, CancellationTokenSource cancelToken = null)
		{
			string logPrefix = "HttpDownloader::DownloadOld";
			Timer statisticsTimer = new Timer
			{
				Interval = _statisticsIntervalSec * 1000
			};
			DateTime startTime = DateTime.Now;
			DateTime lastUpdateTime = DateTime.Now;
			long lastStatisticsSize = 0L;
			DownloadProgress dp = new DownloadProgress();
			try
			{
				// An empty list succeeds at once; the finally block still runs its final report
				// and log.
				if (items.Count == 0)
				{
					onFinishedAll?.Invoke(true);
					onFinishedAll = null;
				}
				else
				{
					// -1 asks for the total to be measured; a GetSize failure throws into the
					// catch below, which reports false.
					if (totalSize == -1)
					{
						totalSize = items.Sum((Item item) => GetSize(item.Url));
					}
					long offset = 0L;
					int mergeCompleteCount = 0;
					object mergeLockObject = new object();
					dp.TotalSize = totalSize;
					// Runs on a timer thread every interval: bytes gained since the last tick
					// divided by seconds elapsed. Example: 6,000,000 bytes over 60 seconds gives
					// 100,000 bytes per second.
					statisticsTimer.Elapsed += delegate(object sender, ElapsedEventArgs args)
					{
						long size = dp.CurrentSize - lastStatisticsSize;
						long bytesPerSec = (long)(size / DateTime.Now.Subtract(lastUpdateTime).TotalSeconds);
						lastStatisticsSize = dp.CurrentSize;
						lastUpdateTime = DateTime.Now;
						_logger?.Debug(logPrefix + " : Download statistics. bps = " + bytesPerSec.ToReadableSize() + ", size = " + size.ToReadableSize());
						onStatistics?.Invoke(bytesPerSec, size);
					};
					statisticsTimer.Start();
					bool failMerge = false;
					foreach (Item current in items)
					{
						if (cancelToken?.IsCancellationRequested == true)
						{
							onFinishedAll?.Invoke(false);
							onFinishedAll = null;
							break;
						}
						// Copied per iteration so this item's progress callback adds its bytes to
						// the sum of earlier items, not to a later value of offset.
						long baseOffset = offset;
						DownloadResult downloadResult = DownloadOneOld(current, delegate(DownloadProgress p)
						{
							dp.FileName = current.LocalPath;
							dp.CurrentSize = baseOffset + p.CurrentSize;
							// The rate is averaged from the start of the whole call, not from the
							// start of this item.
							dp.BytesPerSec = (long)(dp.CurrentSize / DateTime.Now.Subtract(startTime).TotalSeconds);
							dp.Progress = (float)dp.CurrentSize / totalSize * 100f;
							dp.RemainTime = ((dp.BytesPerSec > 0) ? ((int)((dp.TotalSize - dp.CurrentSize) / dp.BytesPerSec)) : 0);
							onProgress?.Invoke(dp);
						});
						if (cancelToken?.IsCancellationRequested == true)
						{
							// No merge runs for this item, so its destination stream is released
							// here.
							downloadResult.DestFileStream.Dispose();
							onFinishedAll?.Invoke(false);
							onFinishedAll = null;
							break;
						}
						if (!downloadResult.IsSucceeded || failMerge)
						{
							downloadResult.DestFileStream.Dispose();
							onFinishedAll?.Invoke(false);
							onFinishedAll = null;
							break;
						}
						// Advances by the server-reported size, which becomes the base offset of
						// the next item.
						offset += downloadResult.Size;
						// Merging runs in the background while the next item starts downloading. A
						// merge failure calls onFinishedAll(false) at once, and the next item stops
						// when it finishes, through failMerge. onFinishedAll(true) fires once the
						// merge count reaches items.Count.
						Task.Factory.StartNew(delegate
						{
							if (!MergeFile(downloadResult.DestFileStream, downloadResult.TempPath, downloadResult.TempFiles))
							{
								failMerge = true;
								onFinishedAll?.Invoke(false);
								onFinishedAll = null;
							}
							else
							{
								onFinishedOne?.Invoke(current);
								if (cancelToken?.IsCancellationRequested == true)
								{
									onFinishedAll?.Invoke(false);
									onFinishedAll = null;
								}
								else
								{
									lock (mergeLockObject)
									{
										// The lock keeps concurrent merge tasks from losing
										// increments of the shared count.
										if (++mergeCompleteCount == items.Count)
										{
											onFinishedAll?.Invoke(true);
											onFinishedAll = null;
										}
									}
								}
							}
						});
					}
				}
			}
			catch (Exception)
			{
				// Exceptions from GetSize or DownloadOneOld land here and report false.
				onFinishedAll?.Invoke(false);
				onFinishedAll = null;
			}
			finally
			{
				// This runs when the loop ends, which can be before background merges have
				// finished.
				statisticsTimer.Stop();
				statisticsTimer.Dispose();
				try
				{
					// A last report covers bytes since the final tick; it is skipped when no time
					// has elapsed.
					long size = dp.CurrentSize - lastStatisticsSize;
					double totalSeconds = DateTime.Now.Subtract(lastUpdateTime).TotalSeconds;
					if (totalSeconds > 0.0)
					{
						long bytesPerSec = (long)(size / totalSeconds);
						_logger?.Debug(logPrefix + " : Download statistics. bps = " + bytesPerSec.ToReadableSize() + ", size = " + size.ToReadableSize());
						onStatistics?.Invoke(bytesPerSec, size);
					}
				}
				catch (Exception)
				{
				}
				_logger?.Debug(logPrefix + " : End");
			}
		}

		/// <summary>
		/// Downloads one item into ordered temp chunks and returns them unmerged with the open
		/// destination stream; the caller must pass the result to MergeFile or dispose the stream.
		/// Any failure, including one in a chunk, is logged and rethrown as a CustomException.
		/// </summary>
		private static DownloadResult DownloadOneOld(Item item, Action<DownloadProgress> onProgress)
		{
			string logPrefix = "HttpDownloader::DownloadOneOld";
			CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
			FileStream destFileStream = null;
			try
			{
				_logger?.Debug(logPrefix + " : " + item.Url.ToReadableUrl() + " -> " + item.LocalPath.ToReadablePath());
				DownloadResult result = new DownloadResult
				{
					IsSucceeded = true,
					FilePath = item.LocalPath
				};
				// GetSize returns 0 for a missing header or a 416 response, which takes the
				// empty-file path below.
				long downloadSize = GetSize(item.Url);
				result.Size = downloadSize;
				FileEx.Delete(item.LocalPath);
				// Chunks go into a sibling folder named after the target plus .tmp, passed to
				// FileEx.DeleteDirectory, recreated and marked hidden on every call.
				string tempPath = item.LocalPath + ".tmp";
				FileEx.DeleteDirectory(tempPath, true);
				DirectoryInfo directoryInfo = Directory.CreateDirectory(tempPath);
				if ((directoryInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
				{
					directoryInfo.Attributes |= FileAttributes.Hidden;
				}
				// An empty download still opens the destination, so MergeFile, finding no temp
				// files, leaves an empty file behind.
				if (downloadSize == 0L)
				{
					result.TimeTaken = TimeSpan.Zero;
					result.TempPath = tempPath;
					result.TempFiles = new ConcurrentDictionary<long, string>();
					result.DestFileStream = new FileStream(item.LocalPath, FileMode.Append);
					return result;
				}
				// Chunk count grows with size: up to 10 MiB gives 1, up to 100 MiB gives 5, up to
				// 500 MiB gives 20, up to 1 GiB gives 50, beyond that 100.
				int chunkCount = (downloadSize <= 10485760) ? 1 : ((downloadSize <= 104857600) ? 5 : ((downloadSize <= 524288000) ? 20 : ((downloadSize <= 1073741824) ? 50 : 100)));
				_logger?.Debug($"{logPrefix} : ProcessCount = {Environment.ProcessorCount}, ChunkCount = {chunkCount}");
				destFileStream = new FileStream(item.LocalPath, FileMode.Append);
				ConcurrentDictionary<long, string> tempFiles = new ConcurrentDictionary<long, string>();
				List<Range> ranges = new List<Range>();
				// All chunks but the last get size / chunkCount bytes and the last takes the
				// remainder. Example: 20,971,522 bytes over 5 chunks gives four ranges of
				// 4,194,304 bytes, 0-4,194,303 through 12,582,912-16,777,215, and a last range
				// 16,777,216-20,971,521 of 4,194,306 bytes.
				for (int i = 0; i < chunkCount - 1; i++)
				{
					Range range = new Range
					{
						Start = i * (downloadSize / chunkCount),
						End = (i + 1) * (downloadSize / chunkCount) - 1
					};
					ranges.Add(range);
				}
				// With a single chunk the list is still empty here, so the one range spans 0 to
				// size - 1.
				ranges.Add(new Range
				{
					Start = (ranges.Any() ? (ranges.Last().End + 1) : 0),
					End = downloadSize - 1
				});
				_logger?.Debug($"{logPrefix} : Size = {downloadSize}, {item.Url.ToReadableUrl()}");
				foreach (Range range in ranges)
				{
					_logger?.Debug($"{logPrefix} : Range start = {range.Start}, end = {range.End}, length = {range.End - range.Start + 1}");
				}
				DateTime startTime = DateTime.Now;
				int index = 0;
				// At least 20 chunks may run at once; the token lets one failing chunk stop the
				// others at their next cancellation check.
				ParallelOptions po = new ParallelOptions
				{
					MaxDegreeOfParallelism = Math.Max(Environment.ProcessorCount * 2, 20),
					CancellationToken = cancellationTokenSource.Token
				};
				// When a body throws, Parallel.ForEach ends with an exception that the outer catch
				// wraps, so a partial download never reaches the return below.
				Parallel.ForEach(ranges, po, delegate(Range readRange)
				{
					try
					{
						// index is passed by reference, so every chunk body increments the same
						// completed-chunk count.
						DownloadChunk(readRange, item, po, tempPath, tempFiles, ref index, downloadSize, chunkCount, startTime, onProgress);
					}
					catch (Exception chunkError)
					{
						cancellationTokenSource.Cancel();
						result.IsSucceeded = false;
						CustomException failure = new CustomException("Failed to download " + item.Url + ", " + chunkError.Message);
						_logger?.Fatal($"{logPrefix} : Failed to download {item.Url}, {chunkError.Message}", failure);
						throw failure;
					}
				});
				result.TimeTaken = DateTime.Now.Subtract(startTime);
				result.TempPath = tempPath;
				result.TempFiles = tempFiles;
				result.DestFileStream = destFileStream;
				return result;
			}
			catch (Exception ex)
			{
				// Releases the destination when no result is handed back to the caller.
				destFileStream?.Dispose();
				CustomException failure = new CustomException("Failed to download " + item.Url + ", " + ex.Message);
				_logger?.Fatal($"{logPrefix} : Failed to download {item.Url}, {ex.Message}", failure);
				throw failure;
			}
			finally
			{
				cancellationTokenSource.Dispose();
			}
		}

		/// <summary>
		/// Fetches one inclusive byte range into a new temp file, with up to five attempts. Success
		/// records the file under the range start in tempFiles and reports progress; a body of the
		/// wrong length is reported and retried; the last failed attempt throws. Files from failed
		/// attempts are not recorded, so MergeFile skips them and they are removed with the temp
		/// folder.
		/// </summary>
		private static void DownloadChunk(Range readRange, Item item, ParallelOptions po, string tempPath, ConcurrentDictionary<long, string> tempFiles, ref int index, long downloadSize, int chunkCount, DateTime startTime, Action<DownloadProgress> onProgress)
		{
			string logPrefix = "HttpDownloader::DownloadChunk";
			for (int i = 1; i <= _maxTryCount; i++)
			{
				try
				{
					DownloadProgress downloadProgress = new DownloadProgress();
					HttpWebRequest request = WebRequest.Create(item.Url) as HttpWebRequest;
					if (request == null)
					{
						continue;
					}
					request.Proxy = null;
					request.Method = Http.Mode.GET.ToString();
					request.AddRange(readRange.Start, readRange.End);
					request.Headers.Add("Accept-Encoding", "identity");
					request.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
					request.UserAgent = Http.UserAgent();
					request.ServicePoint.Expect100Continue = false;
					// -1 sets no time limit on obtaining the response.
					request.Timeout = -1;
					po.CancellationToken.ThrowIfCancellationRequested();
					// A fresh GUID name per attempt keeps a retry from writing into an earlier
					// attempt's file.
					string tempFile = Path.Combine(tempPath, $"tmp_{Guid.NewGuid()}.tmp");
					_logger?.Debug($"{logPrefix} : Begin = {tempFile.ToReadablePath()}, Range = {readRange.Start}, {readRange.End}");
					using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
					{
						po.CancellationToken.ThrowIfCancellationRequested();
						using (FileStream fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.Write))
						{
							po.CancellationToken.ThrowIfCancellationRequested();
							long received = 0L;
							using (Stream stream = response?.GetResponseStream())
							{
								int read;
								// Copies in 1 KiB reads until Read returns 0; the final
								// zero-length write adds nothing.
								byte[] buffer = new byte[1024];
								do
								{
									read = stream.Read(buffer, 0, buffer.Length);
									fileStream.Write(buffer, 0, read);
									received += read;
								}
								while (read > 0);
							}
							fileStream.Flush();
							fileStream.Dispose();
							fileStream.Close();
							// Example: range 0-4,194,303 expects 4,194,304 bytes; any other
							// received count counts as a failed attempt.
							int requested = (int)(readRange.End - readRange.Start + 1);
							if (requested != received)
							{
								string message = logPrefix + " : Range = [" + $"{readRange.Start}, {readRange.End}" + "], " + $"Request = {requested}, " + $"Response = {response?.ContentLength}, " + $"received = {received}, " + $"StatusCode = {response.StatusCode}, " + tempFile.ToReadablePath();
								_logger?.Error(message);
								_httpError?.OnHttpError(item.Url, (int)response.StatusCode, "Invalid chunk size, " + $"Request = {requested}, " + $"Response = {response?.ContentLength}, " + $"Received={received}");
								if (i >= _maxTryCount)
								{
									throw new Exception(message);
								}
								continue;
							}
							po.CancellationToken.ThrowIfCancellationRequested();
							lock (_lockObject)
							{
								// Keyed by range start, which MergeFile sorts to restore byte
								// order; the lock also keeps index++ consistent across chunks.
								tempFiles.TryAdd(readRange.Start, tempFile);
								index++;
							}
							// index counts finished chunks, so progress moves in steps: for a
							// 104,857,600-byte file in 5 chunks, two finished chunks give 40% and
							// CurrentSize 41,943,040.
							float progress = (float)index / chunkCount * 100f;
							downloadProgress.FileName = item.LocalPath;
							downloadProgress.Progress = progress;
							downloadProgress.TotalSize = downloadSize;
							downloadProgress.CurrentSize = downloadSize / chunkCount * index;
							// The rate is computed in bytes per second and only then truncated to
							// a whole number.
							downloadProgress.BytesPerSec = (long)(downloadProgress.CurrentSize / DateTime.Now.Subtract(startTime).TotalMilliseconds * 1000.0);
							downloadProgress.RemainTime = ((downloadProgress.BytesPerSec > 0) ? ((int)((downloadProgress.TotalSize - downloadProgress.CurrentSize) / downloadProgress.BytesPerSec)) : 0);
							onProgress?.Invoke(downloadProgress);
						}
						_logger?.Debug($"{logPrefix} : Ended = {tempFile.ToReadablePath()}, Range = {readRange.Start}, {readRange.End}");
						break;
					}
				}
				catch (Exception ex)
				{
					// Cancellation from ThrowIfCancellationRequested is caught here too, so a
					// cancelled chunk uses up its remaining attempts, each stopping at the first
					// check, before the exception escapes.
					FireHttpError(item.Url, ex);
					_logger?.Fatal($"{logPrefix} : Range = {readRange.Start}, {readRange.End}, {item.Url.ToReadableUrl()}, {ex.Message}", ex);
					if (i >= _maxTryCount)
					{
						CustomException failure = new CustomException($"maxTrycount = {_maxTryCount}, Range = {readRange.Start}, {readRange.End}, {item.Url.ToReadableUrl()}, {ex.Message}");
						_logger?.Fatal($"{logPrefix} : maxTrycount = {_maxTryCount}, Range = {readRange.Start}, {readRange.End}, {item.Url.ToReadableUrl()}, {ex.Message}", failure);
						// Rethrows the original exception; the CustomException built above is only
						// logged.
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Appends chunk files to the destination in ascending start offset, deleting each after
		/// writing it, then removes the temp folder. Each chunk is read whole into memory, so
		/// memory use follows chunk size. Returns false after logging on any failure, and the
		/// stream is disposed either way, so callers must not use it afterwards.
		/// </summary>
		private static bool MergeFile(FileStream destFileStream, string tempPath, ConcurrentDictionary<long, string> tempFiles)
		{
			string logPrefix = "HttpDownloader::MergeFile";
			try
			{
				int count = 0;
				foreach (KeyValuePair<long, string> item in from b in tempFiles
					orderby b.Key
					select b)
				{
					byte[] bytes = File.ReadAllBytes(item.Value);
					destFileStream.Write(bytes, 0, bytes.Length);
					FileEx.Delete(item.Value);
					_logger?.Debug($"{logPrefix} : [{count++}] [{item.Key}], [{bytes.Length}], [{item.Value.ToReadablePath()}]");
				}
				// The destination stream is released here after a successful merge, and in the
				// catch below when merging fails.
				destFileStream.Dispose();
				FileEx.DeleteDirectory(tempPath, true);
				_logger?.Debug($"{logPrefix} : Completed!! {tempPath.ToReadablePath()}");
				return true;
			}
			catch (Exception ex)
			{
				destFileStream.Dispose();
				_logger?.Fatal(logPrefix + " : " + ex.Message, ex);
				return false;
			}
		}

		/// <summary>
		/// Checks a local file against the server: false if missing or of a different length, true
		/// for a matching empty file, otherwise compares CRC32 values of up to ten random samples
		/// of up to 256 bytes, read locally and fetched by range request. Any exception yields
		/// false.
		/// </summary>
		public static bool Validate(string url, long size, string localPath)
		{
			string logPrefix = "HttpDownloader::Validate";
			try
			{
				FileInfo fileInfo = new FileInfo(localPath);
				_logger?.Debug(logPrefix + " : localPath = " + localPath.ToReadablePath() + ", url = " + url.ToReadableUrl() + ", size = " + size.ToReadableSize());
				if (!File.Exists(localPath))
				{
					_logger?.Debug(logPrefix + " : Not exist!! " + localPath.ToReadablePath());
					return false;
				}
				if (fileInfo.Length != size)
				{
					_logger?.Debug(logPrefix + " : Size is different!! local = " + fileInfo.Length.ToReadableSize() + ", remote = " + size.ToReadableSize());
					return false;
				}
				if (fileInfo.Length == 0L && size == 0L)
				{
					return true;
				}
				// Example: size 1,000 gives 256-byte samples, min(1000 / 256 + 1, 10) = 4 samples
				// and a maxOffset of 744; size 100 gives one 100-byte sample with a maxOffset of
				// 0.
				int sampleLength = (int)Math.Min(256L, size);
				long sampleCount = Math.Min(size / 256 + 1, 10L);
				for (int i = 0; i < sampleCount; i++)
				{
					int maxOffset = (int)size - sampleLength;
					int offset = RandomEx.Range(0, Math.Max(maxOffset, 0));
					uint localCrc;
					using (FileStream fileStream = new FileStream(localPath, FileMode.Open, FileAccess.Read))
					{
						fileStream.Position = offset;
						byte[] buffer = new byte[sampleLength];
						fileStream.Read(buffer, 0, buffer.Length);
						Crc32 crc = new Crc32();
						// The hash bytes become a hex string that is parsed back as a base-16
						// unsigned integer, so local and remote values compare as numbers.
						localCrc = Convert.ToUInt32(crc.ComputeHash(buffer).Aggregate(string.Empty, (string current, byte b) => current + b.ToString("x2").ToLower()), 16);
					}
					HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
					if (request == null)
					{
						_logger?.Debug(logPrefix + " : Failed to create web request!!");
						return false;
					}
					request.Proxy = null;
					request.Method = Http.Mode.GET.ToString();
					request.AddRange(offset, offset + sampleLength - 1);
					request.Headers.Add("Accept-Encoding", "identity");
					request.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
					request.UserAgent = Http.UserAgent();
					request.ServicePoint.Expect100Continue = false;
					request.Timeout = -1;
					uint remoteCrc;
					using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
					{
						using (MemoryStream memoryStream = new MemoryStream())
						{
							response?.GetResponseStream()?.CopyTo(memoryStream);
							memoryStream.Position = 0L;
							// Only the first sampleLength bytes of the response are hashed.
							byte[] remoteBuffer = new byte[sampleLength];
							memoryStream.Read(remoteBuffer, 0, sampleLength);
							Crc32 remoteCrc32 = new Crc32();
							remoteCrc = Convert.ToUInt32(remoteCrc32.ComputeHash(remoteBuffer).Aggregate(string.Empty, (string current, byte b) => current + b.ToString("x2").ToLower()), 16);
						}
					}
					_logger?.Debug($"{logPrefix} : local crc = {localCrc}, remote crc = {remoteCrc}");
					// The first mismatching sample ends the check.
					if (localCrc != remoteCrc)
					{
						return false;
					}
				}
				_logger?.Debug(logPrefix + " : Crc is correct! local = " + localPath.ToReadablePath() + ", url = " + url.ToReadableUrl());
				return true;
			}
			catch (Exception ex)
			{
				_logger?.Fatal($"{logPrefix} : url = {url}, path = {localPath}, size = {size}, {ex.Message}", ex);
				return false;
			}
		}

		/// <summary>
		/// Forwards HTTP status failures to the error handler: only WebExceptions with status
		/// ProtocolError, direct or inner, are reported, with code 0 when the response is not an
		/// HttpWebResponse. Exceptions from the handler are swallowed so reporting cannot break a
		/// retry loop.
		/// </summary>
		private static void FireHttpError(string url, Exception ex)
		{
			try
			{
				WebException webException = (ex as WebException) ?? (ex?.InnerException as WebException);
				if (webException == null || webException.Status != WebExceptionStatus.ProtocolError)
				{
					return;
				}
				if (webException.Response is HttpWebResponse httpWebResponse)
				{
					_httpError?.OnHttpError(url, (int)httpWebResponse.StatusCode, ex.Message);
				}
				else
				{
					_httpError?.OnHttpError(url, 0, ex.Message);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Returns the HTTP status code carried by a protocol-error WebException, or 0 for null,
		/// other exceptions, other statuses or a missing response; DownloadOne uses it in log text.
		/// </summary>
		private static int GetHTTPStatus(Exception ex)
		{
			try
			{
				if (ex == null)
				{
					return 0;
				}
				WebException webException = (ex as WebException) ?? (ex?.InnerException as WebException);
				if (webException == null)
				{
					return 0;
				}
				if (webException.Status != WebExceptionStatus.ProtocolError)
				{
					return 0;
				}
				HttpWebResponse httpWebResponse = webException.Response as HttpWebResponse;
				if (httpWebResponse == null)
				{
					return 0;
				}
				return (int)httpWebResponse.StatusCode;
			}
			catch (Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// Starts every item concurrently and returns once each transfer has been started, not when
		/// they end; the outcome arrives through onFinishedAll. Each item's progress is added as
		/// byte deltas into one shared DownloadProgress under lockObj, and a one-second timer
		/// publishes that snapshot. The first failure cancels cancelToken when one was passed and
		/// reports false; success is reported when the last item leaves forRemainCounting.
		/// </summary>
		public static void DownloadParallel(List<Item> items, long totalSize, Action<DownloadProgress> onProgress, Action<Item> onFinishedOne, Action<bool> onFinishedAll, Action<long, long> onStatistics = null, CancellationTokenSource cancelToken = null)
		{
			string logPrefix = "HttpDownloader::DownloadParallel";
			_logger?.Debug(logPrefix);
			Timer statisticsTimer = new Timer
			{
				Interval = _statisticsIntervalSec * 1000
			};
			Timer timer = new Timer
			{
				Interval = 1000.0
			};
			DateTime startTime = DateTime.Now;
			DateTime lastUpdateTime = DateTime.Now;
			long lastStatisticsSize = 0L;
			object lockObj = new object();
			try
			{
				if (items.Count == 0)
				{
					onFinishedAll?.Invoke(true);
				}
				else
				{
					if (totalSize == -1)
					{
						totalSize = items.Sum((Item item) => GetSize(item.Url));
					}
					// A separate copy tracks unfinished items, leaving the caller's list intact.
					List<Item> forRemainCounting = new List<Item>();
					forRemainCounting.AddRange(items);
					DownloadProgress dp = new DownloadProgress
					{
						TotalSize = totalSize
					};
					// This bounds the DownloadOne calls themselves, each of which returns after
					// starting its async transfer, not the transfers that continue afterwards.
					ParallelOptions po = new ParallelOptions
					{
						MaxDegreeOfParallelism = Environment.ProcessorCount
					};
					if (cancelToken != null)
					{
						po.CancellationToken = cancelToken.Token;
					}
					statisticsTimer.Elapsed += delegate
					{
						try
						{
							long size = dp.CurrentSize - lastStatisticsSize;
							long bytesPerSec = (long)(size / DateTime.Now.Subtract(lastUpdateTime).TotalSeconds);
							lastStatisticsSize = dp.CurrentSize;
							lastUpdateTime = DateTime.Now;
							_logger?.Debug(logPrefix + " : Download statistics. bps = " + bytesPerSec.ToReadableSize() + ", size = " + size.ToReadableSize());
							onStatistics?.Invoke(bytesPerSec, size);
						}
						catch (Exception)
						{
						}
					};
					statisticsTimer.Start();
					// Publishes the shared snapshot every second, but only after some item has
					// reported progress and set FileName.
					timer.Elapsed += delegate
					{
						lock (lockObj)
						{
							try
							{
								if (!string.IsNullOrEmpty(dp.FileName))
								{
									onProgress?.Invoke(dp);
								}
							}
							catch (Exception)
							{
							}
						}
					};
					timer.Start();
					Parallel.ForEach(items, po, delegate(Item item)
					{
						DownloadOne(item, po, delegate(long received)
						{
							lock (lockObj)
							{
								try
								{
									dp.FileName = item.LocalPath;
									// received is a delta; negative deltas from DownloadOne
									// retries remove a failed attempt's bytes, and the clamp keeps
									// the total from going below zero.
									dp.CurrentSize += received;
									dp.CurrentSize = Math.Max(0L, dp.CurrentSize);
									dp.BytesPerSec = (long)(dp.CurrentSize / DateTime.Now.Subtract(startTime).TotalSeconds);
									dp.Progress = (float)dp.CurrentSize / totalSize * 100f;
									dp.RemainTime = ((dp.BytesPerSec > 0) ? ((int)((dp.TotalSize - dp.CurrentSize) / dp.BytesPerSec)) : 0);
								}
								catch (Exception)
								{
								}
							}
						}, delegate(bool result, Item oneItem)
						{
							lock (lockObj)
							{
								if (result)
								{
									onFinishedOne?.Invoke(oneItem);
									forRemainCounting.Remove(item);
									_logger?.Debug($"{logPrefix} : Remain = {forRemainCounting.Count} / Total = {items.Count}");
									if (forRemainCounting.Count <= 0)
									{
										try
										{
											statisticsTimer.Stop();
											statisticsTimer.Dispose();
											timer.Stop();
											timer.Dispose();
											long size = dp.CurrentSize - lastStatisticsSize;
											double totalSeconds = DateTime.Now.Subtract(lastUpdateTime).TotalSeconds;
											if (totalSeconds > 0.0)
											{
												long bytesPerSec = (long)(size / totalSeconds);
												_logger?.Debug(logPrefix + " : Download statistics. bps = " + bytesPerSec.ToReadableSize() + ", size = " + size.ToReadableSize());
												onStatistics?.Invoke(bytesPerSec, size);
											}
											// Forces a final 100% snapshot whatever the measured
											// total was.
											dp.Progress = 100f;
											dp.RemainTime = 0;
											dp.CurrentSize = totalSize;
											onProgress?.Invoke(dp);
										}
										catch (Exception)
										{
										}
										onFinishedAll?.Invoke(true);
										onFinishedAll = null;
									}
								}
								else
								{
									try
									{
										// Cancelling the shared token makes other DownloadOne
										// handlers call CancelAsync at their next progress event;
										// their false results then find onFinishedAll already
										// null.
										cancelToken?.Cancel();
										statisticsTimer.Stop();
										statisticsTimer.Dispose();
										timer.Stop();
										timer.Dispose();
										onFinishedAll?.Invoke(false);
										onFinishedAll = null;
									}
									catch (Exception)
									{
									}
								}
							}
						});
					});
				}
			}
			catch (Exception)
			{
				onFinishedAll?.Invoke(false);
				onFinishedAll = null;
			}
		}

		/// <summary>
		/// Starts one asynchronous WebClient download and reports through callbacks instead of
		/// returning a result. Positive byte deltas go to onProgress; the completion handler
		/// reports success, reports cancellation as failure, or on error subtracts this attempt's
		/// bytes and starts a new call with tryCount + 1 on the thread pool. Example: after the
		/// fifth error tryCount becomes 6, above the limit of 5, so onFinished(false) is called.
		/// </summary>
		private static void DownloadOne(Item item, ParallelOptions po, Action<long> onProgress, Action<bool, Item> onFinished, int tryCount = 1)
		{
			string logPrefix = "HttpDownloader::DownloadOne";
			try
			{
				_logger?.Debug($"{logPrefix} : Begin, Try Count = {tryCount}, {item.Url.ToReadableUrl()}, {item.LocalPath.ToReadablePath()}");
				object lockObj = new object();
				// lockObj is created per call, so it serializes only this attempt's progress and
				// completion handlers.
				lock (lockObj)
				{
					FileEx.Delete(item.LocalPath);
					Directory.CreateDirectory(Path.GetDirectoryName(item.LocalPath) ?? string.Empty);
				}
				long received = 0L;
				Http.CustomWebClient client = new Http.CustomWebClient();
				client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
				{
					try
					{
						// The token is polled only when progress arrives; CancelAsync makes the
						// completion handler see Cancelled.
						if (po.CancellationToken.IsCancellationRequested)
						{
							client.CancelAsync();
						}
						else
						{
							lock (lockObj)
							{
								// WebClient reports cumulative bytes; the difference from the last
								// forwarded count becomes the delta.
								long delta = e.BytesReceived - received;
								if (delta <= 0)
								{
									return;
								}
								onProgress?.Invoke(delta);
								received = e.BytesReceived;
							}
						}
					}
					catch (Exception)
					{
					}
				};
				client.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs e)
				{
					try
					{
						client?.Dispose();
						if (e.Cancelled)
						{
							_logger?.Debug(logPrefix + " : Cancelled, " + item.Url.ToReadableUrl() + ", " + item.LocalPath.ToReadablePath());
							onFinished?.Invoke(false, item);
						}
						else if (e.Error != null)
						{
							_logger?.Fatal(string.Format("{0} : {1}, {2}, HTTP Status = {3}", logPrefix, item.Url.ToReadableUrl(), item.LocalPath.ToReadablePath(), GetHTTPStatus(e.Error)), e.Error);
							FireHttpError(item.Url, e.Error);
							if (++tryCount <= _maxTryCount)
							{
								lock (lockObj)
								{
									onProgress?.Invoke(received * -1);
								}
								Task.Factory.StartNew(delegate
								{
									DownloadOne(item, po, onProgress, onFinished, tryCount);
								});
							}
							else
							{
								onFinished?.Invoke(false, item);
							}
						}
						else
						{
							_logger?.Debug($"{logPrefix} : End, Try Count = {tryCount}, {item.Url.ToReadableUrl()}, {item.LocalPath.ToReadablePath()}");
							onFinished?.Invoke(true, item);
						}
					}
					catch (Exception ex)
					{
						_logger?.Fatal(logPrefix + " : " + ex.Message, ex);
						onFinished?.Invoke(false, item);
					}
				};
				// A null Url becomes an empty string, which makes the Uri constructor throw into
				// the catch below, reporting failure without a retry.
				Uri address = new Uri(item.Url ?? "");
				client.DownloadFileAsync(address, item.LocalPath);
			}
			catch (Exception ex)
			{
				_logger?.Fatal(logPrefix + " : Failed to download " + item.Url + ", " + ex.Message, ex);
				FireHttpError(item.Url, ex);
				onFinished?.Invoke(false, item);
			}
		}

		/// <summary>
		/// Downloads items one after another, awaiting each. Being async void, it returns to the
		/// caller at the first incomplete await, and its outcome is known only through
		/// onFinishedAll. Progress accumulates as in DownloadParallel; the first failed item stops
		/// the timers, reports false and leaves the remaining items untouched.
		/// </summary>
		public static async void Download(List<Item> items, long totalSize, Action<DownloadProgress> onProgress, Action<Item> onFinishedOne, Action<bool> onFinishedAll, Action<long, long> onStatistics = null, CancellationTokenSource cancelToken = null)
		{
			string logPrefix = "HttpDownloader::Download";
			_logger?.Debug(logPrefix);
			Timer statisticsTimer = new Timer
			{
				Interval = _statisticsIntervalSec * 1000
			};
			Timer timer = new Timer
			{
				Interval = 1000.0
			};
			DateTime startTime = DateTime.Now;
			DateTime lastUpdateTime = DateTime.Now;
			object lockObj = new object();
			try
			{
				if (items.Count == 0)
				{
					onFinishedAll?.Invoke(true);
					return;
				}
				if (totalSize == -1)
				{
					totalSize = items.Sum((Item item) => GetSize(item.Url));
				}
				DownloadProgress dp = new DownloadProgress
				{
					TotalSize = totalSize
				};
				// po carries the cancellation token into DownloadOneAsync, whose progress handler
				// polls it.
				ParallelOptions po = new ParallelOptions
				{
					MaxDegreeOfParallelism = Environment.ProcessorCount
				};
				if (cancelToken != null)
				{
					po.CancellationToken = cancelToken.Token;
				}
				long lastStatisticsSize = 0L;
				statisticsTimer.Elapsed += delegate
				{
					try
					{
						long size = dp.CurrentSize - lastStatisticsSize;
						long bytesPerSec = (long)(size / DateTime.Now.Subtract(lastUpdateTime).TotalSeconds);
						lastStatisticsSize = dp.CurrentSize;
						lastUpdateTime = DateTime.Now;
						_logger?.Debug(logPrefix + " : Download statistics. bps = " + bytesPerSec.ToReadableSize() + ", size = " + size.ToReadableSize());
						onStatistics?.Invoke(bytesPerSec, size);
					}
					catch (Exception)
					{
					}
				};
				statisticsTimer.Start();
				timer.Elapsed += delegate
				{
					lock (lockObj)
					{
						try
						{
							if (!string.IsNullOrEmpty(dp.FileName))
							{
								onProgress?.Invoke(dp);
							}
						}
						catch (Exception)
						{
						}
					}
				};
				timer.Start();
				// A copy, so removing finished items leaves the caller's list unchanged.
				List<Item> forRemainCounting = new List<Item>(items);
				foreach (Item item in items)
				{
					// Items run strictly in sequence; a result whose Item1 is false skips the
					// continue and ends the method below.
					if ((await DownloadOneAsync(item, po, delegate(Item oneItem, long received)
					{
						lock (lockObj)
						{
							try
							{
								dp.FileName = oneItem.LocalPath;
								dp.CurrentSize += received;
								dp.CurrentSize = Math.Max(0L, dp.CurrentSize);
								dp.BytesPerSec = (long)(dp.CurrentSize / DateTime.Now.Subtract(startTime).TotalSeconds);
								dp.Progress = (float)dp.CurrentSize / totalSize * 100f;
								dp.RemainTime = ((dp.BytesPerSec > 0) ? ((int)((dp.TotalSize - dp.CurrentSize) / dp.BytesPerSec)) : 0);
							}
							catch (Exception)
							{
							}
						}
					})).Item1)
					{
						onFinishedOne?.Invoke(item);
						forRemainCounting.Remove(item);
						_logger?.Debug($"{logPrefix} : Remain = {forRemainCounting.Count} / Total = {items.Count}");
						continue;
					}
					statisticsTimer.Stop();
					statisticsTimer.Dispose();
					timer.Stop();
					timer.Dispose();
					onFinishedAll?.Invoke(false);
					onFinishedAll = null;
					return;
				}
				// Reached only when every item succeeded.
				try
				{
					statisticsTimer.Stop();
					statisticsTimer.Dispose();
					timer.Stop();
					timer.Dispose();
					long size = dp.CurrentSize - lastStatisticsSize;
					double totalSeconds = DateTime.Now.Subtract(lastUpdateTime).TotalSeconds;
					if (totalSeconds > 0.0)
					{
						long bytesPerSec = (long)(size / totalSeconds);
						_logger?.Debug(logPrefix + " : Download statistics. bps = " + bytesPerSec.ToReadableSize() + ", size = " + size.ToReadableSize());
						onStatistics?.Invoke(bytesPerSec, size);
					}
					dp.Progress = 100f;
					dp.RemainTime = 0;
					dp.CurrentSize = totalSize;
					onProgress?.Invoke(dp);
				}
				catch (Exception)
				{
				}
				onFinishedAll?.Invoke(true);
				onFinishedAll = null;
			}
			catch (Exception)
			{
				// Exceptions before the loop, such as a GetSize failure while measuring totalSize,
				// report false here.
				onFinishedAll?.Invoke(false);
			}
		}

		/// <summary>
		/// Runs up to five attempts of one item and returns (success, item). Ordinary WebExceptions
		/// subtract the attempt's bytes from the aggregate and retry; cancellation, seen as a
		/// RequestCanceled WebException or a TaskCanceledException, and any other exception end at
		/// once with false.
		/// </summary>
		private static async Task<Tuple<bool, Item>> DownloadOneAsync(Item item, ParallelOptions po, Action<Item, long> onProgress)
		{
			string logPrefix = "HttpDownloader::DownloadOneAsync";
			int tryCount = 1;
			while (tryCount <= _maxTryCount)
			{
				// Reset on each attempt so a retry subtracts only what this attempt reported.
				long received = 0L;
				try
				{
					_logger?.Debug($"{logPrefix} : Begin, Try Count = {tryCount}, {item.Url.ToReadableUrl()}, {item.LocalPath.ToReadablePath()}");
					object lockObj = new object();
					FileEx.Delete(item.LocalPath);
					Directory.CreateDirectory(Path.GetDirectoryName(item.LocalPath) ?? string.Empty);
					Http.CustomWebClient client = new Http.CustomWebClient();
					client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
					{
						try
						{
							if (po.CancellationToken.IsCancellationRequested)
							{
								client.CancelAsync();
							}
							else
							{
								lock (lockObj)
								{
									long delta = e.BytesReceived - received;
									if (delta > 0)
									{
										onProgress?.Invoke(item, delta);
										received = e.BytesReceived;
									}
								}
							}
						}
						catch (Exception)
						{
						}
					};
					Uri address = new Uri(item.Url ?? "");
					// CancelAsync from the progress handler makes this await throw, and the catch
					// blocks below turn that into a false result.
					await client.DownloadFileTaskAsync(address, item.LocalPath);
					_logger?.Debug(string.Format("{0} : End, Try Count = {1}, {2}, {3}", logPrefix, tryCount, item.Url.ToReadableUrl(), item.LocalPath.ToReadablePath()));
					return new Tuple<bool, Item>(true, item);
				}
				catch (WebException ex)
				{
					if (ex.Status == WebExceptionStatus.RequestCanceled)
					{
						_logger?.Error(string.Format("{0} : Cancelled, Try Count = {1}, {2}, {3}, {4}, {5}", logPrefix, tryCount, item.Url.ToReadableUrl(), item.LocalPath.ToReadablePath(), ex.Message, ex.StackTrace));
						return new Tuple<bool, Item>(false, item);
					}
					_logger?.Fatal($"{logPrefix} : Failed, Try count = {tryCount}, {item.Url}, {item.LocalPath.ToReadablePath()}, {ex.Message}", ex);
					// A negative delta undoes this attempt's progress before the next try.
					onProgress?.Invoke(item, received * -1);
					FireHttpError(item.Url, ex);
				}
				catch (TaskCanceledException ex)
				{
					_logger?.Error(string.Format("{0} : Cancelled, Try Count = {1}, {2}, {3}, {4}, {5}", logPrefix, tryCount, item.Url.ToReadableUrl(), item.LocalPath.ToReadablePath(), ex.Message, ex.StackTrace));
					return new Tuple<bool, Item>(false, item);
				}
				catch (Exception ex)
				{
					_logger?.Fatal($"{logPrefix} : Unexpected Exception, Try count = {tryCount}, {item.Url}, {item.LocalPath.ToReadablePath()}, {ex.Message}", ex);
					return new Tuple<bool, Item>(false, item);
				}
				tryCount++;
			}
			// Reached after five failed attempts that all ended in retryable WebExceptions.
			CustomException failure = new CustomException("Max tried. but failed, " + item.Url + ", " + item.LocalPath.ToReadablePath());
			_logger?.Fatal(failure.StackTrace + " : Max tried. but failed, " + item.Url + ", " + item.LocalPath.ToReadablePath(), failure);
			return new Tuple<bool, Item>(false, item);
		}
	}
}
