/*
 * Compresses and extracts data in three ways. GZip streams can carry an optional 12-byte header
 * holding a 4-byte ASCII ID and a UTC tick count. Single-file Zip archives are written and
 * unpacked with SharpZipLib. A 7z archive embedded as an assembly resource is written to a temp
 * file and unpacked by running 7zr.exe. Compression goes through SharpZipLib's GZipOutputStream,
 * decompression through the framework's GZipStream, and every stream-to-stream GZip path copies
 * through ProcessStreams. The 7z path is layered as ExtractAndRunEmbeddedPackageAsync, then
 * ReExtractFolderFrom7zResourceAsync, then SevenZipDecompressEmbeddedResourceArchiveAsync, and
 * each layer checks the cancellation token between steps and returns false or 1 rather than
 * throwing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using System.Data;
using System.Data.OleDb;
using ICSharpCode.SharpZipLib.Zip;
using icsharpcodezip=ICSharpCode.SharpZipLib.GZip;
using System.Threading.Tasks;
using System.Threading;
using GarmeTor.Diagnostics;

namespace GarmeTor
{
	public class Compression
	{
        /// <summary>
        /// Logger named after the declaring type, used only by the 7z extraction methods for
        /// step-by-step debug tracing.
        /// </summary>
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Chunk size shared by ProcessStreams and the byte-array GZipDecompress; it bounds each
        /// read, not the total size.
        /// </summary>
        static int bufferSize = 4096;

        /// <summary>
        /// GZip a stream and prefix output with a 4-byte ID and an 8-byte UTC timestamp
        /// When decompressing, the timestamp will be returned
        /// </summary>
        public static void GZipCompressWithTimeStamp(Stream inStream, /* uncompressed source */
            Stream outStream, /* gzip compressed out */
            DateTime timeStamp) {
            // you can't mix timezones in a file
            if (timeStamp.Kind == DateTimeKind.Local) {
                // Local times are converted so that the stored ticks always mean UTC, which is how
                // GZipDecompressWithTimeStamp interprets them.
                timeStamp = timeStamp.ToUniversalTime();
            } else if (timeStamp.Kind != DateTimeKind.Utc) {
                // DateTimeKind.Unspecified is rejected because its ticks could not later be read
                // back as a definite instant.
                throw new Exception("DateTime must be explicitly UTC or Local time");
            }

            // 4-byte file type identifier (NXZ0=Garmetor Archive)
            byte[] idString = System.Text.Encoding.ASCII.GetBytes("nxz0");
            // Header layout is bytes 0-3 for the ID and bytes 4-11 for the tick count, followed by
            // the gzip data; GZipDecompressWithTimeStamp reads the fields back in the same order.
            outStream.Write(idString, 0, 4);

            // 8-byte long timestamp field
            byte[] timeBytes = BitConverter.GetBytes(timeStamp.Ticks);
            // Ticks is a long, so this always writes 8 bytes.
            outStream.Write(timeBytes, 0, timeBytes.Length);

            // Goes through the two-argument overload, so the timestamped form is always compressed
            // at level 9.
            GZipCompress(inStream, outStream);
        }

		// returns time using UTC and is not converted to Local
        public static DateTime GZipDecompressWithTimeStamp(Stream inStream,	/* in */
            Stream outStream /* out */
            ) {
            // first check the header and read the time stamp

            // the ID is at the beginning of the stream
            // BinaryReader reads until it has every byte asked for, however few each Read gives.
            BinaryReader header = new BinaryReader(inStream);
            // At the end of the stream ReadBytes can return fewer than 4 bytes; the ID check below
            // then fails and throws instead of reading past the end.
            byte[] idBytes = header.ReadBytes(4);
    
            string id = Encoding.ASCII.GetString(idBytes);
            // The comparison is ordinal and case-sensitive, so only the exact lowercase ID written
            // by GZipCompressWithTimeStamp is accepted.
            if (id != "nxz0") {
				throw new InvalidDataException("This is not a UTC-prefixed GZip stream (NXZ0)");
			}

			// Read out time stamp from beginning of the stream
			long ticks = header.ReadInt64();

			// Decompression continues on inStream after the 12 header bytes the reader consumed;
			// disposing the GZipStream also closes inStream.
			using (GZipStream decompressionStream = new GZipStream(inStream,CompressionMode.Decompress)) {
				ProcessStreams(decompressionStream, outStream);
            }

			// create a UTC date
			return new DateTime(ticks,DateTimeKind.Utc);
        }

		/// <summary>
		/// GZip compress a stream (this uses best compression size by default)
		/// </summary>
		public static void GZipCompress(
            Stream inStream,	/* uncompressed source */
            Stream outStream /* gzip compressed out */
            ) {
            // Level 9 trades speed for the smallest output.
            GZipCompress(inStream, outStream, 9);			// 9 is best compression
        }

        public static void GZipCompress(Stream inStream,	/* uncompressed source */
            Stream outStream, /* gzip compressed out */
            int compressionLevel /* 1 = fastest, 9=smallest best-compression (example 71760 bytes fast, 71095 best-compression) */
            ) {
            // Disposing the GZipOutputStream at the end of the using block writes the gzip
            // trailer, so the output is only complete after this block exits.
            using (icsharpcodezip.GZipOutputStream compressionStream = new icsharpcodezip.GZipOutputStream(outStream)) {
				compressionStream.SetLevel(compressionLevel);

				ProcessStreams(inStream, compressionStream);
            }
        }

        public static void GZipDecompress(Stream inStream, /* in */
            Stream outStream /* out */
            ) {
            // The output of either GZipCompress overload is standard gzip, so the framework
            // GZipStream can read it even though a different library wrote it.
            using (GZipStream decompressionStream = new GZipStream(inStream, CompressionMode.Decompress)) {
                ProcessStreams(decompressionStream, outStream);
            }
        }

        /// <summary>
        /// Decompress a byte array and return a byte array. 
        /// </summary>
        public static byte[] GZipDecompress(byte[] compressedBuffer) {
            // Null or empty input gives null rather than an empty array, so callers must check for
            // null.
            if (compressedBuffer == null || compressedBuffer.Length == 0) {
                return null;
            }
            using (MemoryStream inms = new MemoryStream(compressedBuffer)) {
                using (GZipStream gzs = new GZipStream(inms, CompressionMode.Decompress)) {
                    using (MemoryStream outms = new MemoryStream()) {
                        byte[] buffer = new byte[bufferSize];
                        int size;

                        // Read returns 0 only at the end of the decompressed data; a short read
                        // just writes fewer bytes.
                        while ((size = gzs.Read(buffer, 0, buffer.Length)) != 0) {
                            outms.Write(buffer, 0, size);
                        }
                        return outms.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Copies until Read returns 0 and neither flushes nor closes either stream; the callers'
        /// using blocks finish the output.
        /// </summary>
        static void ProcessStreams(Stream inStream, Stream outStream) {
            int count = 0;
            byte[] buffer = new byte[bufferSize];

            while ((count = inStream.Read(buffer, 0, bufferSize)) > 0) {
                outStream.Write(buffer, 0, count);
            }
        }

		/// <summary>
		/// Writes one entry named after the input file's name only, with no directory, stamped with
		/// its last write time; the whole file is held in memory.
		/// </summary>
		public static void ZipCompress(string inputFile, string outputFile)
		{
			using (ZipOutputStream zipOut = new ZipOutputStream(File.Create(outputFile)))
			{
				FileInfo fileInfo = new FileInfo(inputFile);
				ZipEntry entry = new ZipEntry(fileInfo.Name);

				byte[] buffer;
				using (FileStream fileIn = File.OpenRead(inputFile))
				{
					// Convert.ToInt32 throws OverflowException for a file longer than int.MaxValue
					// bytes.
					buffer = new byte[Convert.ToInt32(fileIn.Length)];
					fileIn.Read(buffer,0, (int)fileIn.Length);

					entry.DateTime = fileInfo.LastWriteTime;
					entry.Size = fileIn.Length;
					fileIn.Close();
				}

				zipOut.PutNextEntry(entry);
				zipOut.Write(buffer, 0,buffer.Length);
				zipOut.Finish();
				zipOut.Close();
			}
		}

        /// <summary>
        /// Used only to label 7zr.exe's exit code in the failure message; a code with no member
        /// here prints as its plain number.
        /// </summary>
        public enum SevenZipExitCodes {
            Success = 0,
            Warning_OR_ENDTASK = 1,
            Fatal = 2,
            CommandLineError = 7,
            NotEnoughMemory = 8,
            UserStopped = 255
        }

        /// <summary>
        /// Bit flags, so more options can be OR-ed in; only overwrite exists now.
        /// </summary>
        [Flags]
        public enum UnZipFlags {
            None = 0,
            OverwriteExistingFiles = 1 << 0,
        }

        /// <summary>
        /// Unpacks every file and folder with FastZip and restores the stored file times; existing
        /// files are skipped unless OverwriteExistingFiles is set.
        /// </summary>
        public static void UnZipArchive(string zipFilePath /* path_to_zip_file/file.zip */
            ,string targetRootDirectory /* directory to extract into, which gets root folder added as subfolder */
            , UnZipFlags flags) {
            FastZip fz = new FastZip();
            FastZip.Overwrite overwrite = FastZip.Overwrite.Never;
            if ((flags & UnZipFlags.OverwriteExistingFiles) != 0) {
                overwrite = FastZip.Overwrite.Always;
            }
            bool restoreDateTime = true;
            string fileFilter = null /*include all files (null regex) */;
            string directoryFilter = null /*include all folders (null regex) */;

            fz.ExtractZip(zipFilePath, targetRootDirectory, overwrite, null /* no confirm overwrite callback */, fileFilter, directoryFilter, restoreDateTime /*restore file times*/);
        }

        /// <summary>
        /// Copies the named resource to a temp file, runs 7zr.exe on it into outputFolder, and
        /// always deletes the temp file. Returns true on exit code 0 and false on cancellation, and
        /// throws on any other failure.
        /// </summary>
        public static async Task<bool> SevenZipDecompressEmbeddedResourceArchiveAsync(
            System.Reflection.Assembly resourceAssembly
            , string resourceName
            , string outputFolder
            , bool overwrite
            , string pathTo7zrExe
            , CancellationToken cancel
        ) {

            log.Debug(@"SevenZipDecompressEmbeddedResourceArchive(" + resourceName + ") Validating parameters");
            if (string.IsNullOrWhiteSpace(resourceName)) {
                throw new ArgumentException("Must specify embedded resource name", "resourceName");
            }

            if (string.IsNullOrWhiteSpace(outputFolder)) {
                throw new ArgumentException("Must specify output folder", "outputFolder");
            }

            if (pathTo7zrExe == null) {
                throw new ArgumentNullException("pathTo7zrExe");
            }

            // Only the file name is checked, so any directory is accepted as long as the
            // executable is named 7zr.exe.
            if (!Path.GetFileName(pathTo7zrExe).Equals("7zr.exe", StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException("The path to the 7zip command line tool must refer to a file called '7zr.exe'", "pathTo7zrExe");
            }

            if (cancel.IsCancellationRequested) {
                log.Debug(@"SevenZipDecompressEmbeddedResourceArchive(" + resourceName + ") Cancelled before get temp file name");
                return false;
            }

            // Created outside the try, so a failure here leaves no temp file behind for the
            // finally block to delete.
            string tempfile = FileUtils.CreateTempFile("nxt");

            //copy embedded resource to a temp disk .7z file
            log.Debug(@"SevenZipDecompressEmbeddedResourceArchive(" + resourceName + ") Temp file will be: " + tempfile);
            // The finally block runs on every exit, including the early cancellation returns and
            // exceptions, and any error while deleting is swallowed.
            try {
                if (cancel.IsCancellationRequested) {
                    log.Debug(@"SevenZipDecompressEmbeddedResourceArchive(" + resourceName + ") Cancelled before creating temp file");
                    return false;
                }

                log.Debug(@"SevenZipDecompressEmbeddedResourceArchive(" + resourceName + ") Creating temp file from resource stream");
                // GetManifestResourceStream returns null for an unknown resource name, so CopyTo
                // then ends in an exception.
                using (System.IO.Stream resourceStream = resourceAssembly.GetManifestResourceStream(resourceName)) {
                    using (System.IO.FileStream tempFileStream = System.IO.File.Create(tempfile)) {
                        resourceStream.CopyTo(tempFileStream);
                    }
                }

                if (cancel.IsCancellationRequested) {
                    log.Debug(@"SevenZipDecompressEmbeddedResourceArchive(" + resourceName + ") Cancelled before extracting from temp file");
                    return false;
                }

                log.Debug(@"SevenZipDecompressEmbeddedResourceArchive(" + resourceName + ") Extracting from temp file to: " + outputFolder);

                // Arguments to 7zr.exe are x (extract with full paths), -o joined to the folder
                // with no space, the archive path, and -aoa (overwrite all) or -aos (skip
                // existing) depending on overwrite.
                var result = await Process.RunAsync(
                    pathTo7zrExe, //executable path
                    Environment.CurrentDirectory, //working directory
                    cancel, //cancellation token
                    Process.ProcessCancellationMechanism.Kill, //Kill the process if cancel is requested
                    "x"
                    , @"-o" + outputFolder // output to output folder
                    , tempfile ?? ""
                    , string.Format("-ao{0}", overwrite ? 'a' : 's')
                );

                // Only exit code 0 counts as success. A non-zero code while cancellation is
                // requested is treated as a cancelled run because the process is killed, and any
                // other non-zero code throws, for example code 2 gives "2=Fatal".
                if (result == 0) {
                    log.Debug(@"SevenZipDecompressEmbeddedResourceArchive(" + resourceName + ") Success");
                    return true;
                } else {
                    if (cancel.IsCancellationRequested) {
                        log.Debug(@"SevenZipDecompressEmbeddedResourceArchive(" + resourceName + ") Cancelled while extracting");
                        return false;
                    } else {
                        //Extraction process failed
                        throw new Exception(String.Format("7zr.exe exited with error code {0}={1}", result, (SevenZipExitCodes)result));
                    }
                }
            } finally {
                try {
                    //cleanup temp file
                    log.Debug(@"SevenZipDecompressEmbeddedResourceArchive(" + resourceName + ") Deleting temp file " + tempfile);
                    File.Delete(tempfile);
                } catch { }
            }
        }

        /// <summary>
        /// A rooted folder is returned unchanged, otherwise it is joined to basePath. For example
        /// "tools" under "C:\app" gives "C:\app\tools", and "D:\x" stays "D:\x".
        /// </summary>
        public static string AbsolutePath(string basePath, string folder) {
            if (Path.IsPathRooted(folder)) {
                return folder;
            }
            return Path.Combine(basePath, folder);
        }

        /// <summary>
        /// Replaces folder with a fresh extraction of the resource, resolving relative paths
        /// against the assembly's directory rather than the process's current directory. Returns
        /// true only when extraction completes.
        /// </summary>
        public static async Task<bool> ReExtractFolderFrom7zResourceAsync(
            System.Reflection.Assembly assembly
            , string resourceName
            , string folder
            , CancellationToken cancel
        ) {
            log.Debug("ReExtractFolderFrom7zResourceAsync(" + resourceName + ") Starting");
            if (cancel.IsCancellationRequested) {
                log.Debug("ReExtractFolderFrom7zResourceAsync(" + resourceName + ") Canceled before delete");
                return false;
            }

            //Since we want to extract to a relative path next to the current process, 
            //determine if this is an absolute path, and if not create an absolute path
            string currentDirectory = Path.GetDirectoryName(assembly.Location);
            string workingPath = AbsolutePath(currentDirectory, folder);
            log.Debug("ReExtractFolderFrom7zResourceAsync(" + resourceName + ") Working path '" + workingPath + "'");

            //If the folder already exists, delete it and extract a fresh copy
            log.Debug("ReExtractFolderFrom7zResourceAsync(" + resourceName + ") Checking for existing folder '" + workingPath + "'");
            if (Directory.Exists(workingPath)) {
                log.Debug("ReExtractFolderFrom7zResourceAsync(" + resourceName + ") Deleting existing folder '" + workingPath + "'");
                // A recursive delete removes the old contents first, so no stale files survive
                // into the new copy.
                Directory.Delete(workingPath, true);
            }

            if (cancel.IsCancellationRequested) {
                log.Debug("ReExtractFolderFrom7zResourceAsync(" + resourceName + ") Canceled before extract");
                return false;
            }

            //extract a fresh copy of the embedded distribution
            bool fullyExtracted = false;
            log.Debug("ReExtractFolderFrom7zResourceAsync(" + resourceName + ") Extracting to folder '" + workingPath + "'");
            try {
                fullyExtracted = await SevenZipDecompressEmbeddedResourceArchiveAsync(
                    assembly,
                    resourceName,
                    workingPath,
                    true, //overwrite
                    Path.Combine(currentDirectory, "7zr.exe"), //Path to 7zr.exe
                    cancel
                );

                return fullyExtracted;
            } finally {
                try {
                    if (!fullyExtracted && Directory.Exists(workingPath)) {
                        log.Debug("ReExtractFolderFrom7zResourceAsync(" + resourceName + ") Deleting partially created folder '" + workingPath + "'");
                        Directory.Delete(workingPath, true);
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Extracts the package fresh and then runs workingExeName inside it with args. Returns 1
        /// without running it if extraction returns false or cancellation is requested first, and
        /// otherwise returns the program's exit code.
        /// </summary>
        public static async Task<int> ExtractAndRunEmbeddedPackageAsync(
            System.Reflection.Assembly assembly
            , string resourceName
            , string workingFolder
            , string workingExeName
            , CancellationToken cancel
            , Process.ProcessCancellationMechanism cancelMechanism
            , params string[] args
        ) {
            log.Debug(@"ExtractAndRunEmbeddedPackage(" + resourceName + ") Starting");
            if (!(await ReExtractFolderFrom7zResourceAsync(assembly, resourceName, workingFolder, cancel))) {
                log.Debug(@"ExtractAndRunEmbeddedPackage(" + resourceName + ") Canceled during extract");
                return 1;
            }

            if (cancel.IsCancellationRequested) {
                log.Debug(@"ExtractAndRunEmbeddedPackage(" + resourceName + ") Canceled before run");
                return 1;
            }

            // Resolves the same absolute folder that ReExtractFolderFrom7zResourceAsync extracted
            // into.
            string workingPath = AbsolutePath(Path.GetDirectoryName(assembly.Location), workingFolder);
            log.Debug(@"ExtractAndRunEmbeddedPackage(" + resourceName + ") Running '" + workingExeName + "' in working path '" + workingPath + "'");
            int exitCode = await Process.RunAsync(
                Path.Combine(workingPath, workingExeName), //executable path
                workingPath, //working path
                cancel, //cancellation token
                cancelMechanism, //how to cancel the process
                args);

            return exitCode;
        }
    }
}
