/*
 * Provides network checks on System.Net.NetworkInformation. IsNetworkAvailable is a quick
 * availability flag. Tracert pings with a rising TTL and yields one TracertEntry per hop. PingTest
 * sends an asynchronous ping and hands its reply to a callback. Logging goes through a static
 * logger set by SetLogger, and nothing is logged while it is unset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Net.Sockets;
using System.Text;

namespace LEGO.BCL
{
    public static class NetworkReachAbility
    {
        static ILogger _logger;

        public static void SetLogger(ILogger logger)
        {
            _logger = logger;
        }

        public static bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// The iterator runs lazily, so the argument checks and pings start only when enumeration
        /// begins. Each hop sends pingTry one-byte pings with don't-fragment set and TTL equal to
        /// the hop number, and keeps only the last reply. The loop stops after a hop whose last
        /// reply is Success, or once TTL passes maxHops.
        /// </summary>
        public static IEnumerable<TracertEntry> Tracert(string ipAddress, int maxHops, int timeout, int pingTry)
        {
            if (!IPAddress.TryParse(ipAddress, out var ip))
                throw new ArgumentException(ipAddress + " is not a valid IP address.");
            if (maxHops < 1)
                throw new ArgumentException("Max hops can't be lower than 1.");
            if (timeout < 1)
                throw new ArgumentException("Timeout value must be higher than 0.");
            var pinger = new Ping();
            var pingerOptions = new PingOptions(1, true);
            var sw = new Stopwatch();
            PingReply reply = null;
            do
            {
                long roundtripTime = 0;
                for (int i = 0; i < pingTry; i++)
                {
                    sw.Start();
                    reply = pinger.Send(ip, timeout, new byte[1] { 0 }, pingerOptions);
                    sw.Stop();
                    // Times are summed in whole milliseconds and divided by pingTry below, so
                    // three tries of 10, 12 and 14 ms give a ReplyTime of 12.
                    roundtripTime += sw.ElapsedMilliseconds;
                    sw.Reset();
                }
                var hostname = string.Empty;
                // A failed reverse lookup leaves the hostname empty instead of ending the trace.
                if (reply?.Address != null)
                    try { hostname = Dns.GetHostEntry(reply.Address).HostName; }
                    catch (SocketException) { }
                yield return new TracertEntry
                {
                    HopID = pingerOptions.Ttl,
                    Address = reply?.Address == null ? "Timed Out" : reply.Address.ToString(),
                    Hostname = hostname,
                    ReplyTime = roundtripTime / pingTry,
                    ReplyStatus = reply?.Status ?? IPStatus.Unknown
                };
                // The next pass uses a TTL one higher; a router answering TtlExpired shows how far
                // the packet got.
                pingerOptions.Ttl++;
            }
            while (reply?.Status != IPStatus.Success && pingerOptions.Ttl <= maxHops);
        }

        public class TracertEntry
        {
            public int HopID;
            public string Address;
            public string Hostname;
            public long ReplyTime;
            public IPStatus ReplyStatus;
            /// <summary>
            /// TtlExpired counts as valid because intermediate routers answer that way, while
            /// timeouts and other statuses do not count.
            /// </summary>
            public bool IsValidHop
            {
                get { return ReplyStatus == IPStatus.Success || ReplyStatus == IPStatus.TtlExpired; }
            }
            public override string ToString()
            {
                return $"HopID = {HopID}, Address = {Address}, HostName = {Hostname}, ReplyTime = {ReplyTime}, ReplyStatus = {ReplyStatus}";
            }
        }

        /// <summary>
        /// Returns right after starting the ping. onFinished runs later on the completion thread
        /// with the reply, or with null when the ping is cancelled, fails, has no reply or throws.
        /// The handler's finally block disposes the Ping and the event. If starting the ping
        /// throws, onFinished gets null at once.
        /// </summary>
        public static void PingTest(string pingTarget, Action<PingReply> onFinished)
        {
            const string logPrefix = nameof(NetworkReachAbility) + "::" + nameof(PingTest);

            try
            {
                _logger?.Debug(logPrefix + " ping target = " + pingTarget);

                var syncEvent = new AutoResetEvent(false);
                var pinger = new Ping();
                pinger.PingCompleted += (sender, e) =>
                {
                    try
                    {
                        if (e.Cancelled)
                        {
                            _logger?.Debug(logPrefix + " : Ping cancelled.");
                            ((AutoResetEvent) e.UserState).Set();
                            onFinished?.Invoke(null);
                            return;
                        }

                        if (e.Error != null)
                        {
                            _logger?.Error($"{logPrefix} : Ping failed!! Error = {e.Error}");
                            ((AutoResetEvent)e.UserState).Set();
                            onFinished?.Invoke(null);
                            return;
                        }

                        var reply = e.Reply;
                        if (reply == null)
                        {
                            onFinished?.Invoke(null);
                            return;
                        }

                        _logger?.Debug($"{logPrefix} Ping status: {reply.Status}");
                        // Details are read only on Success, because a reply that did not succeed
                        // carries no Options.
                        if (reply.Status == IPStatus.Success)
                            _logger?.Debug(logPrefix + " : " +
                                            $"Address: {reply.Address}, " +
                                            $"RoundTrip time: {reply.RoundtripTime}, " +
                                            $"Time to live: {reply.Options.Ttl}, " +
                                            $"Don't fragment: {reply.Options.DontFragment}, " +
                                            $"Buffer size: {reply.Buffer.Length}");

                        ((AutoResetEvent)e.UserState).Set();
                        onFinished?.Invoke(reply);
                    }
                    catch (Exception ex)
                    {
                        _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                        onFinished?.Invoke(null);
                    }
                    finally
                    {
                        pinger.Dispose();
                        syncEvent.Dispose();
                    }
                };

                var packetData = Encoding.ASCII.GetBytes("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa");
                var pingOptions = new PingOptions(64, true);
                // Sends with a 6000 ms timeout, TTL 64 and don't-fragment set, and passes
                // syncEvent as the user token.
                pinger.SendAsync(pingTarget, 6000, packetData, pingOptions, syncEvent);
            }
            catch (Exception ex)
            {
                _logger?.Fatal(logPrefix + " : " + ex.Message, ex);
                onFinished?.Invoke(null);
            }
        }
    }
}
