/*
 * Cuts one target file into fixed-size 7-Zip volumes in an output directory and writes a manifest
 * listing them. SplitOne points SevenZipSharp at the native library matching the process bitness,
 * wipes the output directory and compresses. It then scans the output to build DeployList and
 * computes the totals from the files on disk. The listing and totals read whatever
 * CreateMultiVolumeFiles left in OutputDir, so they must run after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LEGO.BCL;
using SevenZip;

namespace LEGO.Service.Deploy {
    public class Split {
        ILogger _logger;

        public string Title {
            get; set;
        }

        public string MetaFile {
            get; set;
        }

        public string TargetFile {
            get; set;
        }

        public string OutputDir {
            get; set;
        }

        public List<DeployEntities> DeployList {
            get; set;
        }

        /// <summary>
        /// Volume size in mebibytes; it is multiplied by 1048576 to get the byte size passed to the
        /// compressor.
        /// </summary>
        public int VolumeSizeMB {
            get; set;
        }

        public Split() {
            DeployList = new List<DeployEntities>();
        }

        public void SetLogger(ILogger logger) {
            _logger = logger;
        }

        /// <summary>
        /// 대상 파일을 지정된 크기로 수개의 파일로 분할하여 저장한다.
        /// </summary>
        public bool SplitOne() {
            var logPrefix = nameof(Split) + "::" + nameof(SplitOne);
            try {
                // Setup 7zip.
                SevenZipBase.SetLibraryPath(Environment.Is64BitProcess ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "7z64.dll") : Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "7z.dll"));

                // Initialize output directory.
                FileEx.DeleteDirectory(OutputDir, true);
                // The output is wiped first, so the file count and sizes computed below reflect
                // only this run's volumes.
                Directory.CreateDirectory(OutputDir);

                // A compression error is logged and thrown, so no manifest is written and
                // SplitOne returns false.
                CreateMultiVolumeFiles();
                CreateDeployList();

                var parser = new DeployParser();
                var totalFileCount = GetTotalFileCount();
                // TotalSize is the original file's length, while the compressed total is the sum
                // of the volumes on disk.
                var totalSize = (ulong) new FileInfo(TargetFile).Length;
                var totalCompSize = GetTotalCompSize();

                // TargetFile is stored in the manifest's deploy-directory field.
                return parser.Serialize(Title, TargetFile, totalFileCount, totalSize, totalCompSize, MetaFile, DeployList);
            }
            catch (Exception e) {
                _logger?.Fatal(logPrefix, e);
                return false;
            }
        }

        /// <summary>
        /// 출력 디렉토리에 생성된 파일 갯수를 반환한다.
        /// </summary>
        /// <returns>출력 디렉토리에 생성된 파일 갯수를 반환한다.</returns>
        int GetTotalFileCount() {
            var logPrefix = nameof(Split) + "::" + nameof(GetTotalFileCount);
            try {
                // Counts only top-level files; an error is logged and yields 0 rather than failing
                // SplitOne.
                return Directory.GetFiles(OutputDir, "*.*", SearchOption.TopDirectoryOnly).Length;
            }
            catch (Exception e) {
                _logger?.Fatal(logPrefix, e);
                return 0;
            }
        }

        /// <summary>
        /// 압축된 파일들의 총합을 반환한다.
        /// </summary>
        /// <returns>압축된 파일들의 총합을 반환한다.</returns>
        ulong GetTotalCompSize() {
            var logPrefix = nameof(Split) + "::" + nameof(GetTotalCompSize);
            try {
                var compFiles = Directory.GetFiles(OutputDir, "*.*", SearchOption.TopDirectoryOnly);
                // An empty output directory is logged as an error but still yields 0, so SplitOne
                // goes on and writes a manifest with a zero compressed total.
                if (compFiles.Length == 0) {
                    _logger?.Error(logPrefix + " : Invalid compressed files. Check output directory. " + StringEx.ToReadablePath(OutputDir));
                    return 0;
                }

                return compFiles.Select(file => new FileInfo(file)).Aggregate((ulong) 0, (current, info) => current + (ulong) info.Length);
            }
            catch (Exception e) {
                _logger?.Fatal(logPrefix, e);
                return 0;
            }
        }

        /// <summary>
        /// 지정된 볼륨 크기로 split된 파일을 Output directory에 생성한다.
        /// </summary>
        void CreateMultiVolumeFiles() {
            var logPrefix = nameof(Split) + "::" + nameof(CreateMultiVolumeFiles);
            try {
                _logger?.Debug(logPrefix + " : BEGIN");
                _logger?.Debug(logPrefix + " : Target = " + StringEx.ToReadablePath(TargetFile) + ", Output = " + StringEx.ToReadablePath(OutputDir));

                // The 1048576L literal keeps the multiplication in long: VolumeSizeMB 10 gives
                // 10485760-byte volumes.
                var sevenZipCompressor = new SevenZipCompressor {
                    VolumeSize = 1048576L * VolumeSizeMB,
                    CompressionLevel = CompressionLevel.Fast,
                    CompressionMethod = CompressionMethod.Deflate
                };

                // These handlers only log progress and do not affect the output.
                sevenZipCompressor.Compressing += (sender, args) => {
                    _logger?.Debug($"{logPrefix} : Compressing [{args.PercentDone}%]");
                };

                sevenZipCompressor.CompressionFinished += (sender, args) => {
                    _logger?.Debug(logPrefix + " : CompressionFinished");
                };

                sevenZipCompressor.FileCompressionStarted += (sender, args) => {
                    _logger?.Debug(logPrefix + " : FileCompressionStarted, FileName = " + args.FileName);
                };

                sevenZipCompressor.FileCompressionFinished += (sender, args) => {
                    _logger?.Debug(logPrefix + " : FileCompressionFinished");
                };

                // Compresses the single TargetFile into an archive whose path is OutputDir plus
                // the target's file name; with VolumeSize set, the output is split into volumes
                // there.
                sevenZipCompressor.CompressFiles(Path.Combine(OutputDir, Path.GetFileName(TargetFile)), TargetFile);

                _logger?.Debug(logPrefix + " : END");
            }
            catch (Exception e) {
                _logger?.Fatal(logPrefix, e);
                throw;
            }
        }

        /// <summary>
        /// 생성된 split 파일 리스트를 만든다.
        /// </summary>
        void CreateDeployList() {
            var logPrefix = nameof(Split) + "::" + nameof(CreateDeployList);
            try {
                var dirs = new List<string> {
                    OutputDir
                };
                dirs.AddRange(Directory.GetDirectories(OutputDir, "*.*", SearchOption.AllDirectories));

                foreach (var dir in dirs) {
                    var files = Directory.GetFiles(dir, "*.*", SearchOption.TopDirectoryOnly);
                    if (files.Length == 0) {
                        continue;
                    }

                    var entities = new DeployEntities();
                    // The relative directory is derived as in Publish, so the top level of
                    // OutputDir becomes "/".
                    var newDir = dir.Remove(0, OutputDir.Length);
                    entities.SetDirectory(newDir);

                    foreach (var file in files) {
                        var info = new FileInfo(file);


                        // Volumes are listed as they are, so FileSize and CompFileSize both hold
                        // the volume's length and every volume is marked installed.
                        var entity = new DeployEntity {
                            FileName = info.Name, 
                            Crc = FileEx.Crc32(info.FullName, 0), 
                            FileSize = (ulong) info.Length, 
                            CompFileSize = (ulong) info.Length,
                            IsInstall = true
                        };
                        entities.Add(entity);

                        _logger?.Debug(logPrefix + " : COMPLETE = " + StringEx.ToReadablePath(info.FullName));
                    }

                    DeployList.Add(entities);
                }
            }
            catch (Exception e) {
                // Rethrown so SplitOne logs it again and returns false without writing the
                // manifest.
                _logger?.Fatal(logPrefix, e);
                throw;
            }
        }
    }
}
