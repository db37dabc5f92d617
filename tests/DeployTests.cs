/*
 * Exercises publishing end to end in a private temp folder: Publish zips each file of a source
 * folder into an output folder and writes a JSON manifest, Split cuts one file into numbered
 * volumes, and DeployParser writes and reads that manifest. Each test writes its inputs under
 * _work, runs the operation, then reads meta.json back with ReadManifest and checks totals and
 * per-file entries against the files actually on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using LEGO.BCL;
using LEGO.Service.Deploy;
using Xunit;

namespace LEGO.Tests
{
    // Shares its collection with ProcessExTests, so no program is started by name while the split
    // test has emptied PATH.
    [Collection(nameof(ProcessExTests))]
    public class DeployTests
    {
        /// <summary>
        /// A fresh GUID-named folder per test instance; xUnit creates a new instance for every
        /// test, so tests never share files.
        /// </summary>
        readonly string _work = TestServer.TempFolder();

        /// <summary>
        /// Joins any number of segments under _work, for example PathOf("game", "sub") gives
        /// _work/game/sub.
        /// </summary>
        string PathOf(params string[] parts) => Path.Combine(new[] { _work }.Concat(parts).ToArray());

        /// <summary>
        /// Sources go in game, zips in cdn and the manifest in meta.json, all under _work.
        /// </summary>
        Publish NewPublish() => new Publish
        {
            Title = "lego",
            DeployDir = PathOf("game"),
            OutputDir = PathOf("cdn"),
            MetaFile = PathOf("meta.json")
        };

        /// <summary>
        /// Fails the test if parsing reports false; the parser is returned so its header fields can
        /// be checked.
        /// </summary>
        DeployParser ReadManifest(out List<DeployEntities> lists)
        {
            var parser = new DeployParser();
            lists = new List<DeployEntities>();
            Assert.True(parser.DeSerialize(File.ReadAllBytes(PathOf("meta.json")), lists));
            return parser;
        }

        /// <summary>
        /// Single throws unless exactly one directory group and one file name match, so duplicates
        /// fail the test too.
        /// </summary>
        static DeployEntity Entry(List<DeployEntities> lists, string directory, string name) =>
            lists.Single(l => l.Directory == directory).Entities.Single(e => e.FileName == name);

        [Fact]
        public void CreateNewZipsEachFileAndWritesTheManifest()
        {
            Directory.CreateDirectory(PathOf("game", "sub"));
            File.WriteAllText(PathOf("game", "a.txt"), new string('a', 5000));
            File.WriteAllBytes(PathOf("game", "sub", "b.bin"), TestServer.RandomBytes(3000));

            Assert.True(NewPublish().CreateNew());

            var parser = ReadManifest(out var lists);
            Assert.Equal("lego", parser.Title);
            Assert.Equal(2UL, parser.TotalFileCount);
            // TotalSize sums the source sizes, 5000 + 3000, while the compressed total must equal
            // the lengths of the zip files.
            Assert.Equal(8000UL, parser.TotalSize);
            var zips = new[] { PathOf("cdn", "a.txt.zip"), PathOf("cdn", "sub", "b.bin.zip") };
            Assert.Equal((ulong)zips.Sum(z => new FileInfo(z).Length), parser.TotalCompressedSize);
            // Directories are keyed relative to the source root with forward slashes, the root
            // itself being "/".
            Assert.Equal(new[] { "/", "/sub" }, lists.Select(l => l.Directory).OrderBy(d => d));

            var entry = Entry(lists, "/sub", "b.bin");
            Assert.True(entry.IsInstall);
            Assert.Equal(3000UL, entry.FileSize);
            Assert.Equal((ulong)new FileInfo(zips[1]).Length, entry.CompFileSize);
            // The manifest CRC must match the CRC the zip library stored for the entry.
            using (var zip = new ZipFile(zips[1]))
                Assert.Equal((long)entry.Crc, zip.GetEntry("b.bin").Crc);

            var install = PathOf("install");
            Directory.CreateDirectory(install);
            // Each zip holds the file under its bare name, so unzipping b.bin.zip into install
            // yields install/b.bin.
            Assert.True(Extract.Unzip(zips[1], install));
            Assert.Equal(File.ReadAllBytes(PathOf("game", "sub", "b.bin")), File.ReadAllBytes(Path.Combine(install, "b.bin")));
            // A path that names no archive makes Unzip return false rather than throw.
            Assert.False(Extract.Unzip(PathOf("cdn", "a"), install));
        }

        [Fact]
        public void UpdateRezipsChangedFilesAndKeepsTheRest()
        {
            Directory.CreateDirectory(PathOf("game", "sub"));
            File.WriteAllText(PathOf("game", "a.txt"), "old");
            File.WriteAllText(PathOf("game", "c.txt"), "same");
            File.WriteAllText(PathOf("game", "sub", "b.txt"), "gone");
            // With no meta.json yet, Update returns false.
            Assert.False(NewPublish().Update());
            Assert.True(NewPublish().CreateNew());
            ReadManifest(out var before);

            File.WriteAllText(PathOf("game", "a.txt"), "a new text");
            File.Delete(PathOf("game", "sub", "b.txt"));
            Assert.True(NewPublish().Update());

            var parser = ReadManifest(out var after);
            Assert.Equal("lego", parser.Title);
            Assert.Equal(3UL, parser.TotalFileCount);
            // The deleted b.txt still counts as a file but adds nothing to the size: 3 entries,
            // and 10 + 4 = 14 bytes.
            Assert.Equal(14UL, parser.TotalSize);

            var changed = Entry(after, "/", "a.txt");
            Assert.Equal(10UL, changed.FileSize);
            // The entry's CRC is the CRC-32 of the new source bytes, computed from a zero start.
            Assert.Equal(FileEx.Crc32(PathOf("game", "a.txt"), 0), changed.Crc);
            Assert.Equal((ulong)new FileInfo(PathOf("cdn", "a.txt.zip")).Length, changed.CompFileSize);

            var kept = Entry(after, "/", "c.txt");
            var old = Entry(before, "/", "c.txt");
            // c.txt did not change, so its entry carries over as it was; comparing one array shows
            // all four fields when any differs.
            Assert.Equal(new object[] { true, old.FileSize, old.CompFileSize, old.Crc }, new object[] { kept.IsInstall, kept.FileSize, kept.CompFileSize, kept.Crc });

            // A file deleted from the source stays in the manifest with IsInstall cleared.
            Assert.False(Entry(after, "/sub", "b.txt").IsInstall);
        }

        [Fact]
        public void SplitOneCutsAFileIntoVolumes()
        {
            var target = PathOf("data.bin");
            // 2 MB plus 300000 bytes of random data, so 1 MB volumes give two full volumes and a
            // shorter third.
            File.WriteAllBytes(target, TestServer.RandomBytes(2 * 1024 * 1024 + 300000));
            var split = new Split { Title = "data", TargetFile = target, OutputDir = PathOf("volumes"), MetaFile = PathOf("meta.json"), VolumeSizeMB = 1 };

            Assert.True(split.SplitOne());

            var parser = ReadManifest(out var lists);
            var volumes = Directory.GetFiles(PathOf("volumes")).OrderBy(f => f).ToArray();
            // Volumes are named after the target with a three-digit suffix starting at 001.
            Assert.Equal(new[] { "data.bin.001", "data.bin.002", "data.bin.003" }, volumes.Select(Path.GetFileName));
            Assert.Equal(1024 * 1024, new FileInfo(volumes[0]).Length);
            // The first volume must start with the expected archive signature bytes.
            Assert.Equal(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }, File.ReadAllBytes(volumes[0]).Take(6));

            // Here TotalFileCount counts volumes, while TotalSize is the original file's length
            // rather than the sum of the volumes.
            Assert.Equal(3UL, parser.TotalFileCount);
            Assert.Equal((ulong)new FileInfo(target).Length, parser.TotalSize);
            Assert.Equal((ulong)volumes.Sum(v => new FileInfo(v).Length), parser.TotalCompressedSize);
            // Each volume gets a root-directory entry whose FileSize is that volume's size on
            // disk.
            foreach (var volume in volumes)
                Assert.Equal((ulong)new FileInfo(volume).Length, Entry(lists, "/", Path.GetFileName(volume)).FileSize);

            // Without 7-Zip the split fails and writes no manifest.
            File.Delete(PathOf("meta.json"));
            var path = Environment.GetEnvironmentVariable("PATH");
            // PATH points at the work folder, which holds no programs, so the archiver cannot be
            // found by name; finally restores PATH even when the assertion throws.
            Environment.SetEnvironmentVariable("PATH", _work);
            try
            {
                Assert.False(split.SplitOne());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            // The failed split must leave no manifest, which is why meta.json was deleted before
            // this run.
            Assert.False(File.Exists(PathOf("meta.json")));
        }

        [Fact]
        public void ParserRoundTripsAndFallsBackToDefaults()
        {
            var root = new DeployEntities();
            root.SetDirectory(null);
            root.Add(new DeployEntity { FileName = "a.txt", IsInstall = true, FileSize = 10, CompFileSize = 7, Crc = 0xCAFEBABE });
            var sub = new DeployEntities();
            sub.SetDirectory(@"x\y");
            sub.Add(new DeployEntity { FileName = "b.txt", FileSize = 5, CompFileSize = 3, Crc = 1 });
            sub.Add(new DeployEntity { FileName = "c.txt", IsInstall = true, FileSize = 6, CompFileSize = 4, Crc = 2 });

            // A null directory reads as "/", with local and remote forms "\" and "/"; the
            // backslash path x\y is stored as x/y and each form gets a trailing separator.
            Assert.Equal(("/", @"\", "/"), (root.Directory, root.ToLocalDirectory(), root.ToRemoteDirectory()));
            Assert.Equal(("x/y", @"x\y\", "x/y/"), (sub.Directory, sub.ToLocalDirectory(), sub.ToRemoteDirectory()));
            // GetSize sums FileSize over every entry, installed or not (5 + 6 = 11), and
            // GetCompSize sums CompFileSize (3 + 4 = 7).
            Assert.Equal((11UL, 7UL), (sub.GetSize(), sub.GetCompSize()));

            var metaFile = PathOf("meta.json");
            // Serialize takes title, source directory, file count, size, compressed size, output
            // path and groups, and reports success as a bool.
            Assert.True(new DeployParser().Serialize("t", "dir", 3, 21, 14, metaFile, new List<DeployEntities> { root, sub }));
            var read = ReadManifest(out var lists);
            Assert.Equal(("t", "dir", 3UL, 21UL, 14UL, new Version(1, 0, 0, 0)), (read.Title, read.DeployDir, read.TotalFileCount, read.TotalSize, read.TotalCompressedSize, read.Version));
            var entries = lists.SelectMany(l => l.Entities.Select(e => (l.Directory, e.FileName, e.IsInstall, e.FileSize, e.CompFileSize, e.Crc)));
            var expected = new[] { root, sub }.SelectMany(l => l.Entities.Select(e => (l.Directory, e.FileName, e.IsInstall, e.FileSize, e.CompFileSize, e.Crc)));
            // Groups and entries come back in the order written with every field intact, including
            // a CRC above int range.
            Assert.Equal(expected, entries);

            var sparse = new DeployParser();
            lists.Clear();
            // A manifest holding only a deploy section and a two-element entry array still parses,
            // the elements landing in IsInstall and FileSize.
            Assert.True(sparse.DeSerialize(Encoding.UTF8.GetBytes("{\"deploy\":{\"/\":{\"f\":[true,9]}}}"), lists));
            Assert.Equal((new Version(1, 0, 0, 0), "", 0UL, 0UL), (sparse.Version, sparse.Title, sparse.TotalFileCount, sparse.TotalSize));
            var sparseEntry = lists.Single().Entities.Single();
            Assert.Equal((true, 9UL, 0UL, 0UL), (sparseEntry.IsInstall, sparseEntry.FileSize, sparseEntry.CompFileSize, sparseEntry.Crc));

            var twin = new DeployEntities();
            twin.SetDirectory("x/y");
            // sub was set as x\y and twin as x/y; both are stored as x/y, so the duplicate key
            // makes Serialize throw an ArgumentException or a subclass of it.
            Assert.ThrowsAny<ArgumentException>(() => new DeployParser().Serialize("t", "dir", 0, 0, 0, metaFile, new List<DeployEntities> { sub, twin }));
        }
    }
}
