/*
 * Builds JSON reports about the client's network and posts them to a logging endpoint in the
 * background. Initialize stores the settings and sends the local adapter list. SendDownloadSpeed
 * and SendDownloadError each send one report, and a slow enough speed report also starts, once, a
 * background report with a trace route and a ping. Every report is a CreateHeader header plus one
 * section, posted by SendToServer to a URL from CreateUrl. Initialize must run first, since every
 * other method reads _param. Failures are logged and returned as Model.Error codes rather than
 * thrown.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using LEGO.App.NetMon.Interface;
using LEGO.BCL;

namespace LEGO.App.NetMon.Implement
{
	internal class NetMonImpl : IImplement
	{
		private NetMonInitializeParam _param;

		private const int MaxPingTry = 4;
		private const int TraceRtPingTry = 3;
		private const int TraceRtMaxHop = 20;
		private const int TraceRtTimeoutMs = 5000;

		/// <summary>
		/// Static, so every instance shares it, and nothing here clears it once set. At most one
		/// net-info report is started while the type is loaded.
		/// </summary>
		private static bool _netInfoSent = false;

		#region IImplement
		public uint Initialize(NetMonInitializeParam param)
		{
			string logPrefix = "NetMonImpl::Initialize";

			try
			{
				_param = param;

				// Null when no network is available or the listing fails.
				JArray component = GetNetworkInterface();

				NetworkReachAbility.SetLogger(_param.logger);

				JObject jObject = CreateHeader();
				jObject.Add("component", component);

				_param.logger?.Debug($"{logPrefix} : JObject = {jObject}");

				return SendToServer(CreateUrl("init"), jObject.ToString());
			}
			catch (Exception e)
			{
				_param.logger?.Error(logPrefix + " : " + e.Message);
				return Model.Error.NETMON_ERROR_INIT;
			}
		}

		public uint SendDownloadSpeed(long bps, long size)
		{
			string logPrefix = "NetMonImpl::SendDownloadSpeed";

			try
			{
				// Non-positive values are skipped but still reported as success (0).
				if (bps <= 0 || size <= 0)
					return 0;

				var traffic = new JObject
				{
					{"size", size},
					{"bps", bps}
				};

				var jObject = CreateHeader();
				jObject.Add("traffic", traffic);

				_param.logger?.Debug($"{logPrefix} : JObject = {jObject}");

				// Dividing twice by 1024 gives mega units: 3,145,728 gives 3.0, below the default
				// threshold of 5, so the trace and ping report starts on a worker task. The flag
				// is set first so later slow reports do not start another.
				if (_param.useNetInfo && !_netInfoSent && bps / 1024f / 1024f < _param.netInfoThreshold)
				{
					_netInfoSent = true;
					Task.Factory.StartNew(SendNetInfo);
				}

				return SendToServer(CreateUrl("traffic"), jObject.ToString());
			}
			catch (Exception e)
			{
				_param.logger?.Error(logPrefix + " : " + e.Message);
				return Model.Error.NETMON_ERROR_SEND_DATA;
			}
		}

		public uint SendDownloadError(string url, int errorCode, string errorMessage)
		{
			string logPrefix = "NetMonImpl::SendDownloadError";

			try
			{
				Uri uri = new Uri(url);
				// Uses the first address DNS returns for the URL's host. A malformed URL or a
				// failed lookup lands in the catch and yields NETMON_ERROR_SEND_DATA.
				string targetIp = Dns.GetHostAddresses(uri.Host)[0].ToString();

				var error = new JObject
				{
					{"fileURL", url},
					{"targetIp", targetIp},
					{"code", errorCode},
					{"message", errorMessage}
				};

				var jObject = CreateHeader();
				jObject.Add("error", error);

				_param.logger?.Debug($"{logPrefix} : JObject = {jObject}");

				return SendToServer(CreateUrl("error"), jObject.ToString());
			}
			catch (Exception e)
			{
				_param.logger?.Error(logPrefix + " : " + e.Message);
				return Model.Error.NETMON_ERROR_SEND_DATA;
			}
		}
		#endregion

		#region private
		/// <summary>
		/// The trace route finishes first, then the ping runs, and the combined report is posted
		/// only inside the ping callback. Either section can be null when its step failed, because
		/// both helpers pass null on error.
		/// </summary>
		private void SendNetInfo()
		{
			string logPrefix = "NetMonImpl::SendNetInfo";

			try
			{
				GetTraceRoute(_param.domain, trace =>
				{
					GetPing(_param.domain, ping =>
					{
						var jObject = CreateHeader();

						jObject.Add("tracert", trace);
						jObject.Add("ping", ping);

						_param.logger?.Debug($"{logPrefix} : JObject = {jObject}");

						SendToServer(CreateUrl("netinfo"), jObject.ToString());
					});
				});
			}
			catch (Exception e)
			{
				_param.logger?.Error(logPrefix + " : " + e.Message);
			}
		}

		private void GetTraceRoute(string domain, Action<JObject> onFinished)
		{
			string logPrefix = "NetMonImpl::GetTraceRoute";

			try
			{
				string tracertIp = Dns.GetHostAddresses(domain)[0].ToString();

				var hopArray = new JArray();

				// Passes the hop limit, per-hop timeout and try-count constants.
				foreach (var entry in NetworkReachAbility.Tracert(tracertIp, TraceRtMaxHop, TraceRtTimeoutMs, TraceRtPingTry))
				{
					_param.logger?.Debug($"{logPrefix} : {entry}");

					// A hop that is not valid is recorded with the full timeout, so an unanswered
					// hop shows 5000 ms instead of a missing time.
					JToken hop = new JObject
					{
						{"ip", entry.Address},
						{"ms", entry.IsValidHop ? entry.ReplyTime : TraceRtTimeoutMs}
					};

					hopArray.Add(hop);
				}

				var retJson = new JObject
				{
					{"tracertDomain", domain},
					{"tracertIp", Dns.GetHostAddresses(domain)[0].ToString()},
					{"hop", hopArray}
				};

				_param.logger?.Debug($"{logPrefix} : {retJson}");

				if (onFinished != null) onFinished(retJson);
			}
			catch (Exception e)
			{
				_param.logger?.Error(logPrefix + " : " + e.Message);
				if (onFinished != null) onFinished(null);
			}
		}

		/// <summary>
		/// Pings the domain four times in parallel and calls onFinished once, from the callback
		/// that delivers the fourth reply, with counts and times drawn from all four.
		/// </summary>
		private void GetPing(string domain, Action<JObject> onFinished)
		{
			string logPrefix = "NetMonImpl::GetPing";

			try
			{
				List<string> targets = new List<string>();

				// The same domain four times, so each parallel iteration sends one ping.
				for (int i = 0; i < MaxPingTry; ++i) targets.Add(domain);

				var cts = new CancellationTokenSource();
				var po = new ParallelOptions
				{
					MaxDegreeOfParallelism = Environment.ProcessorCount,
					CancellationToken = cts.Token
				};

				int tryCount = 0;

				object lockObj = new object();

				List<PingReply> replies = new List<PingReply>();

				Parallel.ForEach(targets, po, s =>
				{
					NetworkReachAbility.PingTest(s, reply =>
					{
						try
						{
							// Reply callbacks may run concurrently, so the list and the counter
							// are touched only under this lock.
							lock (lockObj)
							{
								replies.Add(reply);

								// Each earlier reply only records itself and leaves; the last one
								// builds the result.
								if (++tryCount != targets.Count) return;

								var successReplyArray = replies.Where(r => r.Status == IPStatus.Success).ToArray();

								// The average and the minimum count successful replies only and are
								// 0 when there are none, as a failed reply's time is 0. Max covers
								// every reply.
								double pingAvg = successReplyArray.Any() ? successReplyArray.Average(r => r.RoundtripTime) : 0.0;

								string pingIpStr = "0.0.0.0";
								if (successReplyArray.Any())
								{
									pingIpStr = successReplyArray.FirstOrDefault()?.Address.ToString();
								}
								else
								{
									IPAddress[] ipAddrs = Dns.GetHostAddresses(s);
									if (ipAddrs.Length > 0) pingIpStr = ipAddrs[0].ToString();
								}

								// For replies of 20 and 30 ms plus two failures: sent 4, received
								// 2, lost 2, min 20, max 30, avg 25.
								var retJson = new JObject
								{
									{"pingDomain", s},
									{"pingIp", pingIpStr},
									{"pingSent", targets.Count},
									{"pingReceived", replies.Count(r => r.Status == IPStatus.Success)},
									{"pingLost", replies.Count(r => r.Status != IPStatus.Success)},
									{"pingMin", successReplyArray.Any() ? successReplyArray.Min(r => r.RoundtripTime) : 0L},
									{"pingMax", replies.Max(r => r.RoundtripTime)},
									{"pingAvg", pingAvg}
								};

								_param.logger?.Debug($"{logPrefix} : {retJson}");

								onFinished?.Invoke(retJson);
							}
						}
						catch (Exception e)
						{
							_param.logger?.Error(logPrefix + " : " + e.Message);
							onFinished?.Invoke(null);
						}
					});
				});
			}
			catch (Exception e)
			{
				_param.logger?.Error(logPrefix + " : " + e.Message);
				onFinished?.Invoke(null);
			}
		}

		/// <summary>
		/// For table "traffic" this gives logUrl + "/log/" + gameNumber + "/netmon_traffic".
		/// </summary>
		private string CreateUrl(string table)
		{
			return _param.logUrl + "/log/" + _param.gameNumber + "/netmon_" + table;
		}

		/// <summary>
		/// Queues the POST on a task and returns NETMON_SUCCESS at once, so the code means only
		/// that the request was started. Errors raised inside the request do not reach this catch.
		/// </summary>
		private uint SendToServer(string url, string data)
		{
			string logPrefix = "NetMonImpl::SendToServer";

			try
			{
				#pragma warning disable 4014
				Task.Factory.StartNew(async () =>
				{
					await Http.RequestAsync(Http.Mode.POST, url, data, "application/json; charset=UTF-8",
						_param.userAgent, null, true, 0);
				});
				#pragma warning restore 4014

				return Model.Error.NETMON_SUCCESS;
			}
			catch (Exception e)
			{
				_param.logger?.Error(logPrefix + " : " + e.Message);
				return Model.Error.NETMON_ERROR_SEND;
			}
		}

		/// <summary>
		/// Common fields of every report. With useHash, ip and mid are SHA-256 hashes and ip_range
		/// is added, computed from the unhashed public IP.
		/// </summary>
		private JObject CreateHeader()
		{
			var header = new JObject
			{
				{"env", _param.env},
				{"ip", GetPublicIp(_param)},
				{"uuid", _param.uuid},
				{"mid", GetMemberId(_param)},
				{"version", _param.version},
				{"language", _param.GetLanguage?.Invoke()},
				{"isPcRoom", _param.isPcRoom ? 1 : 0},
				{"provider", _param.provider},
				{"launcherMode", _param.launcherMode}
			};

			if (_param.useHash)
			{
				header.Add("ip_range", Http.GetIpV4Range(_param.publicIp, "B"));
			}

			return header;
		}

		private JArray GetNetworkInterface()
		{
			string logPrefix = "NetMonImpl::GetNetworkInterface";

			try
			{
				if (!NetworkInterface.GetIsNetworkAvailable()) return null;

				var nics = NetworkInterface.GetAllNetworkInterfaces();

				var retObject = new JArray();

				foreach (var nic in nics)
				{
					// Only interfaces that are up and not loopback are listed.
					if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

					var ipProps = nic.GetIPProperties();

					string ipStr = string.Empty;

					// Keeps the last IPv4 address of the interface, or an empty string when it has
					// none. IPv6 addresses are ignored.
					foreach (var addr in ipProps.UnicastAddresses)
					{
						if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
						{
							ipStr = addr.Address.ToString();
						}
					}

					var obj = new JObject
					{
						{"description", nic.Description},
						{"ip", ipStr},
						{"suffix", ipProps.DnsSuffix}
					};

					retObject.Add(obj);
				}

				return retObject;
			}
			catch (Exception e)
			{
				_param.logger?.Error(logPrefix + " : " + e.Message);
				return null;
			}
		}

		private string GetMemberId(NetMonInitializeParam param)
		{
			// Returns the raw id when hashing is off or the id is null or empty. The delegate is
			// invoked again for each check and use.
			if (!param.useHash || string.IsNullOrEmpty(param.GetMemberId?.Invoke())) return param.GetMemberId?.Invoke();
			return Hash.ComputeSHA256Hash(param.GetMemberId?.Invoke(), true);
		}

		private string GetPublicIp(NetMonInitializeParam param)
		{
			// Same rule as GetMemberId: a null or empty IP, or hashing turned off, passes through
			// unchanged.
			if (!param.useHash || string.IsNullOrEmpty(param.publicIp)) return param.publicIp;
			return Hash.ComputeSHA256Hash(param.publicIp, true);
		}
		#endregion
	}
}
