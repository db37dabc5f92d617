/*
 * Runs NetMon against a TestServer that records each POST, and checks the reports it sends for
 * each table. xUnit creates a new instance for each test, so each test gets its own server, which
 * Dispose closes. Reports are taken from the server's Posts with a timeout and keyed by the table
 * name that ends their path, so the tests hold whatever order the posts arrive in.
 */
using System;
using System.Linq;
using LEGO.App.NetMon.Interface;
using LEGO.App.NetMon.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LEGO.Tests
{
    public class NetMonTests : IDisposable
    {
        readonly TestServer _server = new TestServer();

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>
        /// A full, valid setting set; each test changes only what it is checking. gameNumber 77 is
        /// what puts /log/77/ into every report path.
        /// </summary>
        NetMonInitializeParam Param(string implementClass, bool useHash = false)
        {
            return new NetMonInitializeParam
            {
                env = "test",
                uuid = "uuid-1",
                GetMemberId = () => "member-1",
                GetLanguage = () => "ko-KR",
                gameCode = "lego",
                gameNumber = "77",
                version = "1.2.3",
                userAgent = "tests",
                domain = "127.0.0.1",
                useNetInfo = true,
                publicIp = "10.20.30.40",
                implementClass = implementClass,
                useHash = useHash,
                logUrl = _server.Url
            };
        }

        /// <summary>
        /// Takes the next report within a bounded time, checks its table and gives its body.
        /// </summary>
        JObject Next(string table)
        {
            // Single also fails the test if the one report taken belongs to another table.
            return Next(1).Single(p => p.Item1 == table).Item2;
        }

        /// <summary>
        /// Takes the next reports, in whatever order they arrive, with their tables.
        /// </summary>
        Tuple<string, JObject>[] Next(int count)
        {
            // Each take waits up to 60 seconds for a report. The results are sorted by table name,
            // so a caller can index them regardless of arrival order.
            return Enumerable.Range(0, count).Select(i =>
            {
                Assert.True(_server.Posts.TryTake(out var post, TimeSpan.FromSeconds(60)));
                Assert.StartsWith("/log/77/netmon_", post.Item1);
                return Tuple.Create(post.Item1.Substring("/log/77/netmon_".Length), JObject.Parse(post.Item2));
            }).OrderBy(p => p.Item1).ToArray();
        }

        void NothingSent()
        {
            // Waits half a second; any report arriving in that time fails the test.
            Assert.False(_server.Posts.TryTake(out _, TimeSpan.FromMilliseconds(500)));
        }

        [Fact]
        public void InitializeChecksSettingsAndImplementation()
        {
            var missing = Param("NetMonImpl");
            missing.uuid = null;
            // A null uuid, an unknown class name and a class that exists but is not a NetMon
            // implementation are all refused with NETMON_ERROR_INVALID_PARAM.
            Assert.Equal(Error.NETMON_ERROR_INVALID_PARAM, new NetMon().Initialize(missing));
            Assert.Equal(Error.NETMON_ERROR_INVALID_PARAM, new NetMon().Initialize(Param("NoSuchClass")));
            Assert.Equal(Error.NETMON_ERROR_INVALID_PARAM, new NetMon().Initialize(Param("NetMonInitializeParam")));

            var netMon = new NetMon();
            // NetMonNull accepts every call and reports success, but posts nothing.
            Assert.Equal(Error.NETMON_SUCCESS, netMon.Initialize(Param("NetMonNull")));
            Assert.Equal(Error.NETMON_SUCCESS, netMon.SendDownloadSpeed(1000, 1000));
            Assert.Equal(Error.NETMON_SUCCESS, netMon.SendDownloadError(_server.Url, 404, "Not Found"));
            NothingSent();
        }

        [Fact]
        public void ImplementationSendsInitTrafficNetInfoAndErrorReports()
        {
            var netMon = new NetMon();
            Assert.Equal(Error.NETMON_SUCCESS, netMon.Initialize(Param("NetMonImpl")));
            var init = Next("init");
            Assert.Equal("test", (string)init["env"]);
            Assert.Equal("10.20.30.40", (string)init["ip"]);
            Assert.Equal("uuid-1", (string)init["uuid"]);
            Assert.Equal("member-1", (string)init["mid"]);
            Assert.Equal("1.2.3", (string)init["version"]);
            Assert.Equal("ko-KR", (string)init["language"]);
            // Without hashing, the ip is sent as given and no ip_range is added.
            Assert.Null(init["ip_range"]);
            Assert.Equal(JTokenType.Array, init["component"].Type);

            // A zero speed sample sends nothing.
            Assert.Equal(Error.NETMON_SUCCESS, netMon.SendDownloadSpeed(0, 4096));
            NothingSent();

            Assert.Equal(Error.NETMON_SUCCESS, netMon.SendDownloadSpeed(1024, 4096));
            Assert.Equal(Error.NETMON_SUCCESS, netMon.SendDownloadSpeed(2048, 8192));
            // Two nonzero samples give three reports: one traffic report for each, plus a netinfo
            // report with the loopback trace and four ping replies.
            var reports = Next(3);
            Assert.Equal(new[] { "netinfo", "traffic", "traffic" }, reports.Select(r => r.Item1));
            var traffic = reports.Skip(1).Select(r => r.Item2["traffic"]).OrderBy(t => (long)t["bps"]).ToList();
            Assert.Equal(1024, (long)traffic[0]["bps"]);
            Assert.Equal(8192, (long)traffic[1]["size"]);

            var netInfo = reports[0].Item2;
            Assert.Equal("127.0.0.1", (string)netInfo["tracert"]["tracertIp"]);
            Assert.Equal("127.0.0.1", (string)netInfo["tracert"]["hop"].Last["ip"]);
            Assert.Equal("127.0.0.1", (string)netInfo["ping"]["pingIp"]);
            Assert.Equal(4, (int)netInfo["ping"]["pingReceived"]);

            // The error report takes its targetIp from the failing URL's host and echoes the code
            // and the URL.
            Assert.Equal(Error.NETMON_SUCCESS, netMon.SendDownloadError(_server.Url + "/file.zip", 404, "Not Found"));
            var error = Next("error")["error"];
            Assert.Equal("127.0.0.1", (string)error["targetIp"]);
            Assert.Equal(404, (int)error["code"]);
            Assert.Equal(_server.Url + "/file.zip", (string)error["fileURL"]);
            NothingSent();
        }

        [Fact]
        public void HashingHidesTheIpAndMemberId()
        {
            var netMon = new NetMon();
            Assert.Equal(Error.NETMON_SUCCESS, netMon.Initialize(Param("NetMonImpl", true)));
            var init = Next("init");
            Assert.Equal("fec9cdeaf025e268325956b138339005d0b106c7b2823ccc21515a71496040dc", (string)init["ip"]);
            Assert.Equal("9811fb1b3afa5a096ae6fe9541b1fa61bfd00018b9ee9b7f8111a47f287848e2", (string)init["mid"]);
            Assert.Equal("10.20.0.0/16", (string)init["ip_range"]);
        }
    }
}
