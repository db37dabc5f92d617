/*
 * Packs each file under a source directory into its own zip in an output directory and records
 * them in a manifest. CreateNew wipes the output, zips every file and writes a fresh manifest.
 * Update loads the existing manifest into DeployList, wipes the output and zips only new files,
 * files whose size or CRC changed, or all files when ZipAll is set; it then rewrites the manifest.
 * Both paths mirror the source tree under OutputDir when naming zips and share the totals helpers
 * that read DeployList. DeployDir, OutputDir and MetaFile must be set before either call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using LEGO.BCL;

namespace LEGO.Service.Deploy {
    public class Publish {
        ILogger _logger;

        public string Title {
            get; set;
        }

        public string MetaFile {
            get; set;
        }

        public string DeployDir {
            get; set;
        }

        public string OutputDir {
            get; set;
        }

        /// <summary>
        /// When true, Update rezips every file even if its size and CRC match the manifest.
        /// </summary>
        public bool ZipAll {
            get; set;
        }

        public List<DeployEntities> DeployList {
            get; set;
        }

        public Publish() {
            DeployList = new List<DeployEntities>();
            ZipAll = false;
        }

        public void SetLogger(ILogger logger) {
            _logger = logger;
        }

        /// <summary>
        /// Appends to DeployList, so a second call on the same instance keeps the first run's
        /// groups as well. Any exception, including one from the manifest write, is logged and
        /// returns false.
        /// </summary>
        public bool CreateNew() {
            var logPrefix = nameof(Publish) + "::" + nameof(CreateNew);
            try {
                FileEx.DeleteDirectory(OutputDir, true);
                Directory.CreateDirectory(OutputDir);

                MakeDeployList();

                var parser = new DeployParser();
                var totalFileCount = GetTotalFileCount();
                var totalSize = GetTotalSize();
                var totalCompSize = GetTotalCompSize();

                // The manifest records DeployDir, the source root, not OutputDir.
                return parser.Serialize(Title, DeployDir, totalFileCount, totalSize, totalCompSize, MetaFile, DeployList);
            }
            catch (Exception e) {
                _logger?.Fatal(logPrefix, e);
                return false;
            }
        }

        /// <summary>
        /// Reuses the title read from the manifest and ignores the Title property. The output is
        /// wiped only after the manifest parses, so a missing or bad manifest leaves the previous
        /// zips in place.
        /// </summary>
        public bool Update() {
            var logPrefix = nameof(Publish) + "::" + nameof(Update);
            try {
                var parser = new DeployParser();

                if (!File.Exists(MetaFile)) {
                    _logger?.Error(logPrefix + " : Can't find meta file!! path = " + StringEx.ToReadablePath(MetaFile));
                    return false;
                }

                if (!parser.DeSerialize(File.ReadAllBytes(MetaFile), DeployList)) {
                    return false;
                }

                FileEx.DeleteDirectory(OutputDir, true);
                Directory.CreateDirectory(OutputDir);

                UpdateDeployList();

                var totalFileCount = GetTotalFileCount();
                var totalSize = GetTotalSize();
                var totalCompSize = GetTotalCompSize();

                return parser.Serialize(parser.Title, DeployDir, totalFileCount, totalSize, totalCompSize, MetaFile, DeployList);
            }
            catch (Exception e) {
                _logger?.Fatal(logPrefix, e);
                return false;
            }
        }

        /// <summary>
        /// Folds over every group, seeding each inner sum with the running total. It counts only
        /// entities with IsInstall set, so files no longer on disk after Update are left out.
        /// </summary>
        ulong GetTotalSize() {
            return DeployList.Aggregate((ulong) 0, (total, entities) => entities.Entities.Where(entity => entity.IsInstall).Aggregate(total, (current, entity) => current + entity.FileSize));
        }

        ulong GetTotalCompSize() {
            return DeployList.Aggregate((ulong) 0, (total, entities) => entities.Entities.Where(entity => entity.IsInstall).Aggregate(total, (current, entity) => current + entity.CompFileSize));
        }

        /// <summary>
        /// Counts every entity, including ones whose IsInstall is false, so after Update it can
        /// exceed the number of files the size totals cover.
        /// </summary>
        int GetTotalFileCount() {
            return DeployList.Sum(entities => entities.Entities.Count);
        }

        /// <summary>
        /// Every entity is first marked not installed, and the scan then marks each file still
        /// present. Entries for deleted files therefore stay in the list with IsInstall false.
        /// </summary>
        void UpdateDeployList() {
            var logPrefix = nameof(Publish) + "::" + nameof(UpdateDeployList);
            try {
                foreach (var entity in DeployList.SelectMany(entities => entities.Entities)) {
                    entity.IsInstall = false;
                }

                var dirs = new List<string> {
                    DeployDir
                };
                // The root is scanned first, then every subdirectory at any depth; a directory
                // with no direct files produces no group.
                dirs.AddRange(Directory.GetDirectories(DeployDir, "*.*", SearchOption.AllDirectories));

                foreach (var dir in dirs) {
                    var files = Directory.GetFiles(dir, "*.*", SearchOption.TopDirectoryOnly);
                    if (files.Length == 0) {
                        continue;
                    }

                    // Strips the root prefix: root C:\src and dir C:\src\data give "\data", which
                    // SetDirectory turns into "/data". The root itself gives "" and so "/".
                    var newDir = dir.Remove(0, DeployDir.Length);
                    var entities = new DeployEntities();
                    entities.SetDirectory(newDir);

                    // Groups are matched on the normalized local form, so a manifest directory
                    // written with either slash style lines up with the scanned one.
                    var found = DeployList.Find(e => e.ToLocalDirectory() == entities.ToLocalDirectory());
                    if (found != null) {
                        entities = found;
                    }
                    else {
                        DeployList.Add(entities);
                    }

                    foreach (var file in files) {
                        var info = new FileInfo(file);
                        var entity = entities.Entities.Find(en => en.FileName == info.Name);
                        // Evaluated in order, so a missing entry or a size change rezips without
                        // computing the CRC; the checksum is only taken when sizes match. For
                        // example, with a manifest size of 100, a file size of 100, the same CRC
                        // and ZipAll false, no zip is written and the entry is only marked
                        // installed.
                        if (entity == null || entity.FileSize != (ulong) info.Length || entity.Crc != FileEx.Crc32(info.FullName, 0) || ZipAll) {
                            string zipFile;
                            // At the root the zip sits directly in OutputDir as name.zip.
                            // Otherwise newDir, which keeps its leading separator, is inserted so
                            // the source tree is mirrored.
                            if (string.IsNullOrEmpty(newDir)) {
                                zipFile = OutputDir + "\\" + info.Name + ".zip";
                            }
                            else {
                                zipFile = OutputDir + "\\" + newDir + "\\" + info.Name + ".zip";
                            }

                            // Path.GetDirectoryName yields null for a root path. That case throws,
                            // which aborts the run, and Update then logs it and returns false.
                            var zipPath = Path.GetDirectoryName(zipFile);
                            if (!Directory.Exists(zipPath)) {
                                if (!string.IsNullOrEmpty(zipPath)) {
                                    Directory.CreateDirectory(zipPath);
                                }
                                else {
                                    throw new ArgumentNullException("Zip path is null!!, zip path = " + zipPath);
                                }
                            }

                            CreateZipFile(file, zipFile);

                            var current = entity;
                            if (entity == null) {
                                current = new DeployEntity();
                                entities.Add(current);
                            }

                            current.FileName = info.Name;
                            // The CRC is recomputed from the file here, and CompFileSize is read
                            // from the zip just written.
                            current.Crc = FileEx.Crc32(info.FullName, 0);
                            current.FileSize = (ulong) info.Length;
                            current.CompFileSize = (ulong) new FileInfo(zipFile).Length;
                            current.IsInstall = true;

                            _logger?.Debug(logPrefix + " : COMPLETE = " + StringEx.ToReadablePath(info.FullName));
                        }
                        else {
                            entity.IsInstall = true;
                        }
                    }
                }
            }
            catch (Exception e) {
                // Logged here and rethrown, so Update's handler logs it again and returns false
                // without writing the manifest.
                _logger?.Fatal(logPrefix, e);
                throw;
            }
        }

        /// <summary>
        /// Unlike the update path, it zips every file unconditionally and builds new groups without
        /// consulting existing DeployList entries.
        /// </summary>
        void MakeDeployList() {
            var logPrefix = nameof(Publish) + "::" + nameof(MakeDeployList);
            try {
                var dirs = new List<string> {
                    DeployDir
                };
                dirs.AddRange(Directory.GetDirectories(DeployDir, "*.*", SearchOption.AllDirectories));

                foreach (var dir in dirs) {
                    var files = Directory.GetFiles(dir, "*.*", SearchOption.TopDirectoryOnly);
                    if (files.Length == 0) {
                        continue;
                    }

                    var entities = new DeployEntities();

                    var newDir = dir.Remove(0, DeployDir.Length);
                    entities.SetDirectory(newDir);

                    foreach (var file in files) {
                        var info = new FileInfo(file);

                        string zipFile;
                        if (string.IsNullOrEmpty(newDir)) {
                            zipFile = OutputDir + "\\" + info.Name + ".zip";
                        }
                        else {
                            zipFile = OutputDir + "\\" + newDir + "\\" + info.Name + ".zip";
                        }

                        var zipPath = Path.GetDirectoryName(zipFile);
                        if (!Directory.Exists(zipPath)) {
                            if (!string.IsNullOrEmpty(zipPath)) {
                                Directory.CreateDirectory(zipPath);
                            }
                            else {
                                throw new ArgumentNullException("Zip path is null!!, zip path = " + zipPath);
                            }
                        }

                        CreateZipFile(file, zipFile);

                        var entity = new DeployEntity {
                            FileName = info.Name,
                            Crc = FileEx.Crc32(info.FullName, 0),
                            FileSize = (ulong) info.Length,
                            CompFileSize = (ulong) new FileInfo(zipFile).Length,
                            IsInstall = true
                        };
                        entities.Add(entity);

                        _logger?.Debug(logPrefix + " : COMPLETE = " + StringEx.ToReadablePath(info.FullName));
                    }

                    DeployList.Add(entities);
                }
            }
            catch (Exception e) {
                _logger?.Fatal(logPrefix, e);
                throw;
            }
        }

        /// <summary>
        /// Writes a zip holding one entry named after the source file, at deflate level 9 and
        /// stamped with the current time. The loop copies 4096-byte chunks until Read returns 0,
        /// and the final zero-length Write adds nothing. Finish writes the zip's central directory
        /// before the stream is closed.
        /// </summary>
        void CreateZipFile(string file, string zipFile) {
            using (var stream = new ZipOutputStream(File.Create(zipFile))) {
                stream.SetLevel(9);

                var buffer = new byte[4096];

                var entry = new ZipEntry(Path.GetFileName(file)) {
                    DateTime = DateTime.Now
                };
                stream.PutNextEntry(entry);

                using (var fs = File.OpenRead(file)) {
                    int sourceBytes;
                    do {
                        sourceBytes = fs.Read(buffer, 0, buffer.Length);
                        stream.Write(buffer, 0, sourceBytes);
                    }
                    while (sourceBytes > 0);
                }
                stream.Finish();
                stream.Close();
            }
        }
    }
}
