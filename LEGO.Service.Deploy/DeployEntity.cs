/*
 * Holds the per-file records of a deploy manifest, grouped by directory. Each DeployEntity carries
 * a file's name, install flag, size, compressed size and checksum. DeployEntities collects the
 * entries for one directory. It keeps that directory's path in forward-slash form, with "/" as the
 * root, and can render it either as a backslash local path or as a slash-terminated remote prefix.
 */
using System.Collections.Generic;
using System.Linq;

namespace LEGO.Service.Deploy {
    public class DeployEntity {
        public string FileName {
            get;
            set;
        }

        public bool IsInstall {
            get;
            set;
        }

        public bool IsNeedUpdate {
            get;
            set;
        }

        public ulong Crc {
            get;
            set;
        }

        public ulong FileSize {
            get;
            set;
        }

        public ulong CompFileSize {
            get;
            set;
        }

        public DeployEntity() {
            FileName = string.Empty;

            IsInstall = false;
            IsNeedUpdate = false;

            Crc = 0;
            FileSize = 0;
            CompFileSize = 0;
        }
    }

    public class DeployEntities {
        public string Directory {
            get;
            private set;
        }

        public List<DeployEntity> Entities {
            get;
        }

        public DeployEntities() {
            Entities = new List<DeployEntity>();
        }

        public void SetDirectory(string dir) {
            // Null or empty means the root, so a top-level folder is stored as "/". Backslashes
            // become slashes, so "\sub\x" is kept as "/sub/x".
            Directory = string.IsNullOrEmpty(dir) ? "/" : dir.Replace('\\', '/');
        }

        public string ToLocalDirectory() {
            // Adds a trailing separator except at the root: "/" gives "\" and "/sub" gives
            // "\sub\". Publish compares directories through this form.
            return Directory == "/" ? Directory.Replace('/', '\\') : (Directory + "/").Replace('/', '\\');
        }

        public string ToRemoteDirectory() => Directory == "/" ? Directory : Directory + "/";

        public void Add(DeployEntity entity) {
            Entities.Add(entity);
        }

        public ulong GetSize() {
            // Sums FileSize over every entity regardless of IsInstall; an empty list gives 0.
            return Entities.Aggregate((ulong) 0, (current, item) => current + item.FileSize);
        }

        public ulong GetCompSize() {
            return Entities.Aggregate((ulong) 0, (current, item) => current + item.CompFileSize);
        }
    }
}
