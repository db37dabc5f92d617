/*
 * Exercises the BCL helpers through their static API: AppConfig storage and logging, Ini files,
 * Locale's culture checks, loopback tracert and ping, the ParseEx string extensions, PathEx and
 * RandomEx. AppConfig's logger and the thread culture are state shared beyond one test, so the
 * tests that change them set them back before they end. The expectations pin edge cases such as
 * which inputs fall back to zero, to false or to the given default.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using LEGO.BCL;
using Xunit;

namespace LEGO.Tests
{
    public class BclTests
    {
        [Fact]
        public void AppConfigAddsUpdatesAndReads()
        {
            // A new key for each run, so a value stored by an earlier run cannot answer the first
            // read, which must give an empty string.
            var key = "key-" + Guid.NewGuid().ToString("N");
            var logger = new HttpDownloaderTests.Logger();
            AppConfig.SetLogger(logger);
            Assert.Equal(string.Empty, AppConfig.Read(key));

            AppConfig.AddUpdate(key, "first");
            Assert.Equal("first", AppConfig.Read(key));
            AppConfig.AddUpdate(key, "second");
            Assert.Equal("second", AppConfig.Read(key));
            AppConfig.ReadAll();
            // ReadAll reports each stored pair to the logger in this exact format, which is how
            // the test sees the updated value.
            Assert.Contains($"AppConfig::ReadAll : Key = [{key}], Value = [second]", logger.Lines);

            // The test expects a value that is not cipher text to come back unchanged.
            Assert.Equal("clear value", AppConfig.Decrypt("clear value"));
            // The logger is static, so it is cleared here; otherwise later tests would keep
            // writing into this test's logger.
            AppConfig.SetLogger(null);
        }

        [Fact]
        public void IniWritesReadsAndDeletes()
        {
            // The file does not exist until the first write creates it.
            var ini = new Ini(Path.Combine(TestServer.TempFolder(), "settings.ini"));
            Assert.False(ini.ExistIni());

            ini.WriteString("Game", "Name", "lego");
            ini.WriteInt("Game", "Count", 42);
            ini.WriteString("Options", "Sound", "no");
            ini.WriteString("Options", "Speed", "fast");
            ini.WriteString("Options", "Level", "2");
            ini.WriteString("Options", "Music", "Yes");
            Assert.True(ini.ExistIni());

            Assert.Equal("lego", ini.ReadString("Game", "Name", "none"));
            Assert.Equal(42, ini.ReadInt("Game", "Count"));
            Assert.Equal("none", ini.ReadString("Game", "Missing", "none"));
            Assert.Equal(7, ini.ReadInt("Game", "Missing", 7));
            // A value that is present but not a number reads as 0, not as the default 7, which is
            // given only for a missing key.
            Assert.Equal(0, ini.ReadInt("Options", "Speed", 7));

            // ReadBool takes "2" and "Yes" as true. "no" and "fast" give false even with a default
            // of true, and only a missing key returns that default.
            Assert.True(ini.ReadBool("Options", "Level"));
            Assert.True(ini.ReadBool("Options", "Music"));
            Assert.False(ini.ReadBool("Options", "Sound", true));
            Assert.False(ini.ReadBool("Options", "Speed", true));
            Assert.True(ini.ReadBool("Options", "Missing", true));

            ini.WriteString("Game", "Name", "brick");
            Assert.Equal("brick", ini.ReadString("Game", "Name", "none"));

            // Deleting one section leaves the other section's keys as they were.
            ini.DeleteSection("Options");
            Assert.Equal("none", ini.ReadString("Options", "Level", "none"));
            Assert.Equal("brick", ini.ReadString("Game", "Name", "none"));
            Assert.Equal(42, ini.ReadInt("Game", "Count"));
        }

        [Fact]
        public void LocaleFollowsTheThreadCulture()
        {
            // The thread culture is shared with whatever else runs on this thread, so it is
            // restored in finally even when an assertion fails.
            var original = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("ko-KR");
                Assert.Equal("ko-KR", Locale.Language());
                Assert.True(Locale.IsKorean());
                Assert.False(Locale.IsChinese() || Locale.IsEnglish());

                // Region matters, not only the language: zh-HK counts as Chinese and zh-TW does
                // not, en-NZ counts as English and en-AU does not.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("zh-HK");
                Assert.True(Locale.IsChinese());
                Thread.CurrentThread.CurrentCulture = new CultureInfo("zh-TW");
                Assert.False(Locale.IsChinese());

                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-NZ");
                Assert.True(Locale.IsEnglish());
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-AU");
                Assert.False(Locale.IsEnglish() || Locale.IsKorean());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = original;
            }
        }

        [Fact]
        public void ReachabilityTracesAndPingsLoopback()
        {
            // The result depends on the machine, so the call only has to return without throwing.
            NetworkReachAbility.IsNetworkAvailable();

            // Loopback answers at the first hop, so the trace ends after one valid hop with HopID
            // 1.
            var hops = NetworkReachAbility.Tracert("127.0.0.1", 5, 1000, 2).ToList();
            Assert.Single(hops);
            Assert.Equal(1, hops[0].HopID);
            Assert.Equal("127.0.0.1", hops[0].Address);
            Assert.Equal(IPStatus.Success, hops[0].ReplyStatus);
            Assert.True(hops[0].IsValidHop);

            // ToList makes the trace run even if Tracert yields lazily, so the argument checks
            // fire inside Assert.Throws. A non-IP target and 0 as the second argument are both
            // refused.
            Assert.Throws<ArgumentException>(() => NetworkReachAbility.Tracert("not an ip", 5, 1000, 1).ToList());
            Assert.Throws<ArgumentException>(() => NetworkReachAbility.Tracert("127.0.0.1", 0, 1000, 1).ToList());

            PingReply reply = null;
            using (var done = new ManualResetEventSlim())
            {
                NetworkReachAbility.PingTest("127.0.0.1", r =>
                {
                    reply = r;
                    done.Set();
                });
                // The wait is bounded, so a callback that never comes fails the test instead of
                // hanging it.
                Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            }
            Assert.Equal(IPStatus.Success, reply.Status);
        }

        [Fact]
        public void ParseExParsesOrFallsBackToZero()
        {
            // Every failed parse returns false and leaves the output at 0 or false. One past each
            // type's maximum, such as 2147483648 for int, counts as a failure.
            Assert.True("-12".SafeTryParseToInt(out var i) && i == -12);
            Assert.False("".SafeTryParseToInt(out i) || i != 0);
            Assert.False("x1".SafeTryParseToInt(out i) || i != 0);
            Assert.False("2147483648".SafeTryParseToInt(out i) || i != 0);

            Assert.True("4294967295".SafeTryParseToUInt(out var u) && u == uint.MaxValue);
            Assert.False(((string)null).SafeTryParseToUInt(out u) || u != 0);
            Assert.False("-1".SafeTryParseToUInt(out u) || u != 0);
            Assert.False("4294967296".SafeTryParseToUInt(out u) || u != 0);

            Assert.True("-9000000000".SafeTryParseToLong(out var l) && l == -9000000000);
            Assert.False("".SafeTryParseToLong(out l) || l != 0);
            Assert.False("1.5".SafeTryParseToLong(out l) || l != 0);
            Assert.False("9223372036854775808".SafeTryParseToLong(out l) || l != 0);

            Assert.True("18446744073709551615".SafeTryParseToULong(out var ul) && ul == ulong.MaxValue);
            Assert.False("".SafeTryParseToULong(out ul) || ul != 0);
            Assert.False("abc".SafeTryParseToULong(out ul) || ul != 0);
            Assert.False("18446744073709551616".SafeTryParseToULong(out ul) || ul != 0);

            // Surrounding spaces and case are ignored for bool, but "yes" and "1" are not true.
            Assert.True(" TRUE ".SafeTryParseToBool(out var b) && b);
            Assert.False("".SafeTryParseToBool(out b) || b);
            Assert.False("yes".SafeTryParseToBool(out b) || b);

            Assert.Equal(5, "5".SafeParseToInt());
            Assert.Equal(0u, "-5".SafeParseToUInt());
            Assert.Equal(0L, "junk".SafeParseToLong());
            Assert.Equal(7UL, "7".SafeParseToULong());
            Assert.True("true".SafeParseToBool());
            Assert.False("1".SafeParseToBool());
        }

        [Fact]
        public void PathExNormalizesComparesAndRelates()
        {
            var root = TestServer.TempFolder();
            var sep = Path.DirectorySeparatorChar;

            // NormalizeFilepath lowercases, so an upper-cased path comes back as the lowercase
            // original.
            Assert.Equal(root.ToLowerInvariant(), PathEx.NormalizeFilepath(root.ToUpperInvariant()));
            // SamePath ignores case, a separator before the drive and a trailing separator; null
            // never matches.
            Assert.True(PathEx.SamePath(@"\C:\Data\", @"c:\data"));
            Assert.False(PathEx.SamePath(@"c:\data", @"c:\data2"));
            Assert.False(PathEx.SamePath(null, @"c:\data"));

            // The relative path keeps a leading separator, and the root itself gives an empty
            // string.
            Assert.Equal($"{sep}sub{sep}f.txt", PathEx.GetRelativePath(root, Path.Combine(root, "sub", "f.txt")));
            Assert.Equal(string.Empty, PathEx.GetRelativePath(root, root));
            // root + "le" shares the root's text but is a different folder, so it is refused with
            // a plain Exception rather than treated as a child.
            Assert.Throws<Exception>(() => PathEx.GetRelativePath(root, root + "le" + sep + "x"));

            Assert.False(Path.GetPathRoot(root).IsNTFSDrive());
            Assert.False("".IsNTFSDrive());
        }

        [Fact]
        public void RandomRangeStaysInsideItsBounds()
        {
            for (var i = 0; i < 1000; i++)
                Assert.InRange(RandomEx.Range(3, 6), 3, 5);
            // Reversed bounds give 0 instead of throwing.
            Assert.Equal(0, RandomEx.Range(6, 3));
        }
    }
}
