/*
 * Writes and reads the JSON manifest that describes a deployment. Serialize builds a root object
 * holding the version, title, deploy directory, a local timestamp and three totals. It adds a
 * "deploy" object that maps each directory path to an object of file names, each holding a
 * four-element array. DeSerialize reads the same layout back, storing the header values in the
 * parser's properties and appending one DeployEntities per directory to the caller's list. Both
 * directions use the array order [install flag, size, compressed size, CRC] and must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LEGO.BCL;
using Newtonsoft.Json.Linq;

namespace LEGO.Service.Deploy {
    public class DeployParser {
        /// <summary>
        /// Used as the manifest version when a parsed manifest has no version key; currentVersion
        /// is what Serialize writes.
        /// </summary>
        static readonly Version initialVersion = new Version(1, 0, 0, 0);
        static readonly Version currentVersion = new Version(1, 0, 0, 0);

        const string versionKey = "version";
        const string titleKey = "title";
        const string deployDirKey = "deploy_dir";
        const string timeKey = "update_time";
        const string totalFileCountKey = "total_file_count";
        const string totalSizeKey = "total_size";
        const string totalCompSizeKey = "total_compressed_size";
        const string deploySectionKey = "deploy";

        public Version Version {
            get;
            private set;
        }

        public string Title {
            get;
            private set;
        }

        public string DeployDir {
            get;
            private set;
        }

        public string LastUpdateTime {
            get;
            private set;
        }

        public ulong TotalFileCount {
            get;
            private set;
        }

        public ulong TotalSize {
            get;
            private set;
        }

        public ulong TotalCompressedSize {
            get;
            private set;
        }

        public DeployParser() {
            Title = string.Empty;
            DeployDir = string.Empty;
            LastUpdateTime = string.Empty;

            TotalFileCount = 0;
            TotalSize = 0;
            TotalCompressedSize = 0;
        }

        /// <summary>
        /// Returns true once the manifest is written; any failure, whether building the JSON or
        /// writing metaFile, surfaces as an exception rather than a false result. The totals are
        /// written as given and are not recomputed from deployList.
        /// </summary>
        public bool Serialize(string title, string deployDir, int totalFileCount, ulong totalSize, ulong totalCompSize, string metaFile, List<DeployEntities> deployList) {
            try {
                // The timestamp uses local time, and in a custom format string "/" stands for the
                // current culture's date separator, so that character can vary with culture.
                var json = new JObject {
                    [versionKey] = currentVersion.ToString(),
                    [titleKey] = title,
                    [deployDirKey] = deployDir,
                    [timeKey] = $"{DateTime.Now:yyyy/MM/dd HH:mm:ss.fff}",
                    [totalFileCountKey] = totalFileCount,
                    [totalSizeKey] = totalSize,
                    [totalCompSizeKey] = totalCompSize
                };

                var deploySection = new JObject();
                foreach (var entities in deployList) {
                    var entitiesObject = new JObject();
                    foreach (var entity in entities.Entities) {
                        var entityArray = new JArray {
                            entity.IsInstall,
                            entity.FileSize,
                            entity.CompFileSize,
                            entity.Crc
                        };
                        // JObject.Add throws on a duplicate property name. Two entities with the
                        // same FileName in one directory, or two groups sharing a Directory below,
                        // therefore abort the write.
                        entitiesObject.Add(entity.FileName, entityArray);
                    }
                    deploySection.Add(entities.Directory, entitiesObject);
                }
                json.Add(deploySectionKey, deploySection);

                // Overwrites metaFile with the indented text that JObject.ToString produces.
                File.WriteAllText(metaFile, json.ToString());

                return true;
            }
            catch (Exception) {
                throw;
            }
        }

        /// <summary>
        /// Appends to pDeployList without clearing it, so entries already there stay alongside the
        /// parsed ones. Malformed JSON or an unparsable version string throws instead of returning
        /// false.
        /// </summary>
        public bool DeSerialize(byte[] bytes, List<DeployEntities> pDeployList) {
            try {
                // Every header key is optional: a missing one leaves its property at the initial
                // version, an empty string or 0.
                var json = JObject.Parse(Encoding.UTF8.GetString(bytes));

                // Parse version.
                Version = json.TryGetValue(versionKey, StringComparison.Ordinal, out var versionToken) ? new Version(versionToken.ToString()) : initialVersion;

                // Parse title.
                Title = json.TryGetValue(titleKey, StringComparison.Ordinal, out var titleToken) ? titleToken.ToString() : string.Empty;

                // Parse deploy dir.
                DeployDir = json.TryGetValue(deployDirKey, StringComparison.Ordinal, out var deployDirToken) ? deployDirToken.ToString() : string.Empty;

                // Parse time.
                LastUpdateTime = json.TryGetValue(timeKey, StringComparison.Ordinal, out var timeToken) ? timeToken.ToString() : string.Empty;

                // Parse total file count.
                TotalFileCount = json.TryGetValue(totalFileCountKey, StringComparison.Ordinal, out var totalFileCountToken) ? ParseEx.SafeParseToULong(totalFileCountToken.ToString()) : 0;

                // Parse total size.
                TotalSize = json.TryGetValue(totalSizeKey, StringComparison.Ordinal, out var totalSizeToken) ? ParseEx.SafeParseToULong(totalSizeToken.ToString()) : 0;

                // Parse total compressed size.
                TotalCompressedSize = json.TryGetValue(totalCompSizeKey, StringComparison.Ordinal, out var totalCompToken) ? ParseEx.SafeParseToULong(totalCompToken.ToString()) : 0;

                // Walks the properties of the "deploy" object in document order. If that key is
                // absent, the loop does not run and the list is left unchanged.
                for (var deployToken = json[deploySectionKey]?.First; deployToken != null; deployToken = deployToken.Next) {
                    var entities = new DeployEntities();

                    // The property name is the directory; SetDirectory normalizes it, so an empty
                    // name becomes "/".
                    var directory = deployToken.ToObject<JProperty>()?.Name;
                    entities.SetDirectory(directory);

                    // Values() on a directory property yields each file property inside its
                    // object, and on a file property it yields that file's array elements.
                    foreach (var entityToken in deployToken.Values()) {
                        var fileName = entityToken.ToObject<JProperty>()?.Name;
                        var entity = new DeployEntity { FileName = fileName };

                        var i = 0;
                        // Elements are assigned by position. Extras past the fourth are ignored,
                        // and a shorter array leaves the remaining fields at their constructor
                        // defaults: for example, [true, 120] sets IsInstall and FileSize and keeps
                        // CompFileSize and Crc at 0.
                        foreach (var valueToken in entityToken.Values()) {
                            switch (i++) {
                                case 0:
                                    entity.IsInstall = ParseEx.SafeParseToBool(valueToken.ToString());
                                    break;
                                case 1:
                                    entity.FileSize = ParseEx.SafeParseToULong(valueToken.ToString());
                                    break;
                                case 2:
                                    entity.CompFileSize = ParseEx.SafeParseToULong(valueToken.ToString());
                                    break;
                                case 3:
                                    entity.Crc = ParseEx.SafeParseToULong(valueToken.ToString());
                                    break;
                            }
                        }

                        entities.Add(entity);
                    }
                    pDeployList.Add(entities);
                }
                return true;
            }
            catch (Exception) {
                throw;
            }
        }
    }
}
