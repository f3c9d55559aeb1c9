/*
 * Exercises the library's compression, process, file, auto-update and imaging helpers against real
 * files, child processes and a local HTTP server. Most tests that write files work inside a
 * TempFolder, which makes a uniquely named directory under the system temp path and deletes it
 * recursively on disposal, so tests never share scratch files. Several tests start external
 * programs such as /bin/sh, sleep, chmod, ln and mono, so they expect a Unix-like host with those
 * tools available. Assertions pin exact names, exit codes and byte contents, so a change to a
 * naming or format rule in the library shows up here.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using GarmeProcess = GarmeTor.Diagnostics.Process;

namespace GarmeTor.Tests
{
    public sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each instance gets its own folder
        /// name.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "garmetor-" + Guid.NewGuid().ToString("N"));
        public TempFolder() { Directory.CreateDirectory(Path); }
        public string File(string name) { return System.IO.Path.Combine(Path, name); }
        /// <summary>
        /// Deletion errors are swallowed so that a file still held open cannot raise a second
        /// exception during Dispose and hide the test's own result.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch (Exception) { } }
    }

    public class CompressionTests
    {
        /// <summary>
        /// Manifest name of the archive embedded in the test assembly; every 7z test extracts from
        /// it.
        /// </summary>
        static readonly string Resource = "GarmeTor.Tests.package.7z";

        /// <summary>
        /// Returns a path named 7zr.exe in the test assembly's folder, creating it as a symbolic
        /// link to /usr/bin/7zr when it is missing; the extraction test below shows that passing
        /// /usr/bin/7zr directly is refused with ArgumentException, whereas this path is accepted.
        /// </summary>
        static string SevenZipBesideTests()
        {
            string link = Path.Combine(Path.GetDirectoryName(typeof(CompressionTests).Assembly.Location), "7zr.exe");
            if (!File.Exists(link))
                System.Diagnostics.Process.Start("ln", "-sf /usr/bin/7zr \"" + link + "\"").WaitForExit();
            return link;
        }

        [Fact]
        public void GZipsWithAndWithoutTheTimeStampHeader()
        {
            // Input is the numbers 0 to 499 joined by commas, and each round trip below is checked
            // byte for byte against it.
            byte[] text = Encoding.UTF8.GetBytes(string.Join(",", Enumerable.Range(0, 500)));
            // The time carries DateTimeKind.Utc; the decompressor must hand back this exact value,
            // and the later call with an Unspecified time must fail.
            var stamp = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var packed = new MemoryStream();
            Compression.GZipCompressWithTimeStamp(new MemoryStream(text), packed, stamp);
            byte[] packedBytes = packed.ToArray();
            // The time-stamped format starts with a fixed four-character ASCII marker in place of
            // the gzip magic bytes, and reading plain gzip output as this format fails further
            // down.
            Assert.Equal("nxz0", Encoding.ASCII.GetString(packedBytes, 0, 4));

            var unpacked = new MemoryStream();
            // One call returns the stored time and writes the original bytes to the output stream,
            // so both halves are checked here.
            Assert.Equal(stamp, Compression.GZipDecompressWithTimeStamp(new MemoryStream(packedBytes), unpacked));
            Assert.Equal(text, unpacked.ToArray());

            var plain = new MemoryStream();
            // Plain gzip output is checked through both decompression overloads: the byte-array
            // one returning a new array and the stream one writing into a destination.
            Compression.GZipCompress(new MemoryStream(text), plain, 1);
            Assert.Equal(text, Compression.GZipDecompress(plain.ToArray()));
            var streamed = new MemoryStream();
            Compression.GZipDecompress(new MemoryStream(plain.ToArray()), streamed);
            Assert.Equal(text, streamed.ToArray());
            // An empty input array yields null rather than an empty array.
            Assert.Null(Compression.GZipDecompress(new byte[0]));

            // Assert.Throws matches the exact type, so these pin a plain Exception for a time of
            // Unspecified kind and InvalidDataException when plain gzip output, lacking the
            // marker, is read as the time-stamped format.
            Assert.Throws<Exception>(() => Compression.GZipCompressWithTimeStamp(new MemoryStream(text), new MemoryStream(), new DateTime(2020, 1, 1)));
            Assert.Throws<InvalidDataException>(() => Compression.GZipDecompressWithTimeStamp(new MemoryStream(plain.ToArray()), new MemoryStream()));
        }

        [Fact]
        public void ZipsAFileAndUnzipsWithAndWithoutOverwrite()
        {
            using (var dir = new TempFolder())
            {
                File.WriteAllText(dir.File("note.txt"), "first");
                // The archive holds the single file under its bare name, which is where the
                // extractions below look for note.txt.
                Compression.ZipCompress(dir.File("note.txt"), dir.File("note.zip"));
                string target = Path.Combine(dir.Path, "out");

                // The out folder does not exist beforehand, so extraction has to create it.
                Compression.UnZipArchive(dir.File("note.zip"), target, Compression.UnZipFlags.None);
                Assert.Equal("first", File.ReadAllText(Path.Combine(target, "note.txt")));

                // Editing the extracted copy shows whether a later extraction writes over it: with
                // UnZipFlags.None the edit survives, with OverwriteExistingFiles the archived text
                // comes back.
                File.WriteAllText(Path.Combine(target, "note.txt"), "changed");
                Compression.UnZipArchive(dir.File("note.zip"), target, Compression.UnZipFlags.None);
                Assert.Equal("changed", File.ReadAllText(Path.Combine(target, "note.txt")));
                Compression.UnZipArchive(dir.File("note.zip"), target, Compression.UnZipFlags.OverwriteExistingFiles);
                Assert.Equal("first", File.ReadAllText(Path.Combine(target, "note.txt")));
            }
        }

        [Fact]
        public async Task SevenZipExtractsTheEmbeddedPackageAndRunsIt()
        {
            string sevenZip = SevenZipBesideTests();
            var assembly = typeof(CompressionTests).Assembly;
            using (var dir = new TempFolder())
            {
                // With the linked archiver and an uncancelled token the embedded archive extracts
                // into the scratch folder and the call reports true.
                Assert.True(await Compression.SevenZipDecompressEmbeddedResourceArchiveAsync(assembly, Resource, dir.Path, true, sevenZip, CancellationToken.None));
                Assert.Equal("hello package\n", File.ReadAllText(dir.File("data.txt")));

                await Assert.ThrowsAsync<ArgumentException>(() => Compression.SevenZipDecompressEmbeddedResourceArchiveAsync(assembly, Resource, dir.Path, true, "/usr/bin/7zr", CancellationToken.None));
                // An already-cancelled token makes the call return false instead of throwing.
                Assert.False(await Compression.SevenZipDecompressEmbeddedResourceArchiveAsync(assembly, Resource, dir.Path, true, sevenZip, new CancellationToken(true)));
            }

            // ExtractAndRunEmbeddedPackageAsync takes a folder name, not a path, and extracts
            // beside the test assembly, so workingPath is built from the assembly's directory and
            // removed in the finally block rather than living in a TempFolder.
            string folder = "package-" + Guid.NewGuid().ToString("N");
            string workingPath = Path.Combine(Path.GetDirectoryName(assembly.Location), folder);
            try
            {
                // The package's run.sh runs in that folder with the two arguments; the call
                // returns the script's exit code, here 3, and ran.txt shows the arguments arrived
                // in order.
                int code = await Compression.ExtractAndRunEmbeddedPackageAsync(assembly, Resource, folder, "run.sh", CancellationToken.None,
                    GarmeProcess.ProcessCancellationMechanism.None, "two words", "x");
                Assert.Equal(3, code);
                Assert.Equal("two words x\n", File.ReadAllText(Path.Combine(workingPath, "ran.txt")));

                // A file planted in the extracted folder shows whether re-extraction clears the
                // folder before unpacking: stale.txt must be gone while run.sh is back.
                File.WriteAllText(Path.Combine(workingPath, "stale.txt"), "old");
                Assert.True(await Compression.ReExtractFolderFrom7zResourceAsync(assembly, Resource, folder, CancellationToken.None));
                Assert.False(File.Exists(Path.Combine(workingPath, "stale.txt")));
                Assert.True(File.Exists(Path.Combine(workingPath, "run.sh")));
            }
            finally
            {
                // Runs even when an assertion fails, so package folders do not pile up beside the
                // test assembly.
                Directory.Delete(workingPath, true);
            }
        }
    }

    public class ProcessTests
    {
        [Fact]
        public async Task RunsAndCancelsByKillOrNewline()
        {
            string dir = Path.GetTempPath();
            // Without cancellation RunAsync returns the child's exit code unchanged, here the 5
            // from exit 5.
            Assert.Equal(5, await GarmeProcess.RunAsync("/bin/sh", dir, CancellationToken.None, GarmeProcess.ProcessCancellationMechanism.None, "-c", "exit 5"));

            // The token fires after 300 ms while sleep would run 30 s; with the Kill mechanism the
            // call must return a non-zero code well inside the 20 s bound, showing the child was
            // ended rather than awaited.
            var watch = Stopwatch.StartNew();
            using (var cts = new CancellationTokenSource(300))
                Assert.NotEqual(0, await GarmeProcess.RunAsync("/bin/sleep", dir, cts.Token, GarmeProcess.ProcessCancellationMechanism.Kill, "30"));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));

            // With the Newline mechanism the code 4 can only come from the script itself, so read
            // returned after the token fired and the shell went on to exit 4 instead of being
            // killed.
            using (var cts = new CancellationTokenSource(300))
                Assert.Equal(4, await GarmeProcess.RunAsync("/bin/sh", dir, cts.Token, GarmeProcess.ProcessCancellationMechanism.Newline, "-c", "read line; exit 4"));

            // A cancel after the process has ended reaches no callback.
            foreach (var mechanism in new[] { GarmeProcess.ProcessCancellationMechanism.Kill, GarmeProcess.ProcessCancellationMechanism.Newline })
                using (var cts = new CancellationTokenSource())
                {
                    Assert.Equal(2, await GarmeProcess.RunAsync("/bin/sh", dir, cts.Token, mechanism, "-c", "exit 2"));
                    cts.Cancel();
                }
        }

        [Fact]
        public void QuotesEveryArgument()
        {
            // Every argument is wrapped in quotes, even an empty one, under the usual backslash
            // rules for quoted arguments: a trailing backslash is doubled before the closing quote
            // (dir\ becomes "dir\\"), an inner quote gets a backslash (say "hi" becomes "say
            // \"hi\""), and a backslash right before a quote is doubled and the quote escaped
            // (x\"y becomes "x\\\"y"). A null array gives null, not an empty string.
            Assert.Equal("\"a b\" \"\" \"dir\\\\\" \"say \\\"hi\\\"\" \"x\\\\\\\"y\"", GarmeProcess.GenerateCommandLine(new[] { "a b", "", "dir\\", "say \"hi\"", "x\\\"y" }));
            Assert.Null(GarmeProcess.GenerateCommandLine(null));
        }
    }

    public class FileUtilsTests
    {
        [Fact]
        public void CombinesOnlyBelowTheRoot()
        {
            using (var dir = new TempFolder())
            {
                // SafeCombine returns the joined path when the relative part stays inside the root
                // and throws ArgumentException when it climbs out with "..".
                Assert.Equal(Path.Combine(dir.Path, "sub/f.txt"), FileUtils.SafeCombine(dir.Path, "sub/f.txt"));
                Assert.Throws<ArgumentException>(() => FileUtils.SafeCombine(dir.Path, "../escape.txt"));
                // IsSafeCombine is the non-throwing check; an absolute second part counts as
                // outside the root.
                Assert.False(FileUtils.IsSafeCombine(dir.Path, "/etc/passwd"));

                string combined = null;
                // EnsureSafeCombine also requires the target to exist: while f.txt is missing it
                // returns false and sets the ref value to an empty string, and once the file is
                // written it returns true with the full path.
                Assert.False(FileUtils.EnsureSafeCombine(dir.Path, "f.txt", ref combined));
                Assert.Equal("", combined);
                File.WriteAllText(dir.File("f.txt"), "x");
                Assert.True(FileUtils.EnsureSafeCombine(dir.Path, "f.txt", ref combined));
                Assert.Equal(dir.File("f.txt"), combined);
                // GetRelativePath takes the full path first and the root second, and the result
                // keeps a leading slash.
                Assert.Equal("/f.txt", FileUtils.GetRelativePath(combined, dir.Path));
            }
        }

        [Fact]
        public void ManagesFoldersAndFiles()
        {
            using (var dir = new TempFolder())
            {
                string folder = dir.File("docs");
                // CreateFolder returns the path it made; with the extra argument 0 and docs
                // already present it returns docs(1) as the next free name.
                Assert.Equal(folder, FileUtils.CreateFolder(folder));
                Assert.Equal(folder + "(1)", FileUtils.CreateFolder(folder, 0));
                Assert.True(FileUtils.FolderExist(folder + "(1)"));
                Assert.True(FileUtils.DeleteFolder(folder + "(1)"));
                Assert.False(FileUtils.FolderExist(folder + "(1)"));

                string source = Path.Combine(folder, "scan.txt");
                File.WriteAllText(source, "page");
                string copy = Path.Combine(folder, "copy.txt");
                // With overwrite false the first copy succeeds, and a second copy onto the now
                // existing file throws IOException instead of returning false.
                Assert.True(FileUtils.CopyFile(source, copy, false));
                Assert.Throws<IOException>(() => FileUtils.CopyFile(source, copy, false));
                Assert.True(FileUtils.RenameFile(copy, Path.Combine(folder, "moved.txt"), true));
                // An empty destination makes CopyFile and RenameFile return false without touching
                // the source, as the File.Exists check confirms.
                Assert.False(FileUtils.CopyFile(source, "", true));
                Assert.False(FileUtils.RenameFile(source, "", true));
                Assert.True(File.Exists(source));
                Assert.True(FileUtils.FileExist(Path.Combine(folder, "moved.txt")));
                Assert.True(FileUtils.DeleteFile(Path.Combine(folder, "moved.txt"), true));
                Assert.False(FileUtils.FileExist(Path.Combine(folder, "moved.txt")));
                // The recursive *.txt search from the scratch root finds only docs/scan.txt, since
                // copy.txt was renamed to moved.txt and that was then deleted.
                Assert.Equal(new[] { source }, FileUtils.ReadAllFileList(dir.Path, new[] { "*.txt" }, true));

                // GetNewFile only proposes a free name by adding (1) before the extension and
                // creates nothing; CopyNewFile then copies into that name, so the next proposal
                // moves on to (2).
                Assert.Equal(folder + "\\scan(1).txt", FileUtils.GetNewFile(source, string.Empty, string.Empty, 0));
                Assert.Equal(folder + "\\scan(1).txt", FileUtils.CopyNewFile(source, source, true));
                Assert.Equal("page", File.ReadAllText(Path.Combine(folder, "scan(1).txt")));
                Assert.Equal(folder + "\\scan(2).txt", FileUtils.GetNewFile(source, string.Empty, string.Empty, 0));
            }
        }

        [Fact]
        public void MakesTempFilesReadsStreamsAndChecksWritablePaths()
        {
            // The temp file is created on disk, not just named, and ends with a dot and the given
            // extension.
            string temp = FileUtils.CreateTempFile("nxt");
            try
            {
                Assert.True(File.Exists(temp));
                Assert.EndsWith(".nxt", temp);
                // A second name for the same extension differs from the first.
                Assert.NotEqual(temp, FileUtils.GetTempFilenameAndPath("nxt"));
            }
            finally { File.Delete(temp); }

            byte[] data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            // The result is all 100 bytes whether the second argument is smaller than the stream's
            // length, equal to it, or left off.
            Assert.Equal(data, FileUtils.ReadFully(new MemoryStream(data), 7));
            Assert.Equal(data, FileUtils.ReadFully(new MemoryStream(data), 100));
            Assert.Equal(data, FileUtils.ReadFully(new MemoryStream(data)));
            // A source that cannot tell its length, such as a decompressing stream, is copied to its end.
            var packed = new MemoryStream();
            Compression.GZipCompress(new MemoryStream(data), packed);
            var copied = new MemoryStream();
            FileUtils.CopyStream(new System.IO.Compression.GZipStream(new MemoryStream(packed.ToArray()), System.IO.Compression.CompressionMode.Decompress), copied);
            Assert.Equal(data, copied.ToArray());

            using (var dir = new TempFolder())
            {
                // The writability probe leaves no file behind, and a path that does not exist is
                // reported as not writable.
                Assert.True(FileUtils.IsPathWritable(dir.Path));
                Assert.Empty(Directory.GetFiles(dir.Path));
                Assert.False(FileUtils.IsPathWritable(dir.File("missing")));
            }
        }

        [Fact]
        public void SavesAndReadsAlternateDataStreams()
        {
            using (var dir = new TempFolder())
            {
                string doc = dir.File("doc.pdf");
                File.WriteAllText(doc, "main");
                File.WriteAllText(doc + ".thumb", "small picture");

                // SaveADS moves the sibling file doc.pdf.thumb into a stream named thumb on
                // doc.pdf; with true the sibling is deleted afterwards, with false it stays.
                Assert.True(FileUtils.SaveADS(doc, "thumb", true));
                Assert.False(File.Exists(doc + ".thumb"));
                // ReadADS returns a stream over the saved data, and the final check shows neither
                // save touched the file's main content.
                Assert.Equal("small picture", new StreamReader(FileUtils.ReadADS(doc, "thumb")).ReadToEnd());
                File.WriteAllText(doc + ".note", "kept");
                Assert.True(FileUtils.SaveADS(doc, "note", false));
                Assert.True(File.Exists(doc + ".note"));
                Assert.Equal("main", new StreamReader(FileUtils.ReadFileIntoStream(doc)).ReadToEnd());
            }
        }
    }

    public class AutoUpdateTests
    {
        [Fact]
        public void DownloadsTheNewerExeOnce()
        {
            // Files maps a request path to the bytes and modification time that
            // QueryRemoteFileAsync is expected to report back.
            using (var server = new TestHttpServer())
            using (var dir = new TempFolder())
            {
                var remoteTime = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
                byte[] exe = Encoding.ASCII.GetBytes("new version of the program");
                server.Files["/app.exe"] = Tuple.Create(exe, remoteTime);
                string local = dir.File("app.exe");
                File.WriteAllText(local, "old");

                // The remote properties carry the byte length and the modification time; a missing
                // URL gives null rather than an exception.
                AutoUpdate.FileProps remote = AutoUpdate.QueryRemoteFileAsync(server.Url("/app.exe")).Result;
                Assert.Equal(exe.Length, remote.length);
                Assert.Equal(remoteTime, remote.modified.UtcDateTime);
                Assert.Null(AutoUpdate.QueryRemoteFileAsync(server.Url("/none.exe")).Result);
                // The three-byte local file counts as out of date against those properties.
                Assert.True(AutoUpdate.QueryLocalFile(local).IsOutOfDate(remote));

                bool downloaded;
                // The download lands beside the local file, named after it plus an underscore and
                // the remote time in yyyyMMddTHHmmss form, and takes the remote time as its
                // last-write time; FindLatest with the matching pattern then picks it.
                string path = AutoUpdate.DownloadLatestExeIfNewer(server.Url("/app.exe"), local, out downloaded);
                Assert.True(downloaded);
                Assert.Equal(dir.File("app_20240506T070809.exe"), path);
                Assert.Equal(exe, File.ReadAllBytes(path));
                Assert.Equal(remoteTime, File.GetLastWriteTimeUtc(path));
                Assert.Equal(path, AutoUpdate.FindLatest(dir.Path, "app_*.exe"));

                // A second call finds that copy already present and returns its path again, with
                // downloaded false.
                Assert.Equal(path, AutoUpdate.DownloadLatestExeIfNewer(server.Url("/app.exe"), local, out downloaded));
                Assert.False(downloaded);

                // Once the local file holds the same bytes with a last-write time three seconds
                // after the remote one it counts as current and the call returns an empty string,
                // as it does for a missing remote file.
                File.Copy(path, local, true);
                File.SetLastWriteTimeUtc(local, remoteTime.AddSeconds(3));
                Assert.Equal("", AutoUpdate.DownloadLatestExeIfNewer(server.Url("/app.exe"), local, out downloaded));
                Assert.False(downloaded);
                Assert.Equal("", AutoUpdate.DownloadLatestExeIfNewer(server.Url("/none.exe"), local, out downloaded));
            }
        }

        [Fact]
        public void SelfIsTheRunningProgram()
        {
            using (var server = new TestHttpServer())
            using (var dir = new TempFolder())
            {
                server.Files["/app.exe"] = Tuple.Create(Encoding.ASCII.GetBytes("new app"), new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc));
                string library = typeof(AutoUpdate).Assembly.Location;
                // A tiny executable referencing the library is compiled into the scratch folder
                // and prints the results of DownloadLatestSelfExeIfNewer and FindLatest(), so both
                // run with that executable as the running program.
                var options = new System.CodeDom.Compiler.CompilerParameters(new[] { library }, dir.File("app.exe")) { GenerateExecutable = true };
                // Keeping the compiler's temporary files in the scratch folder lets TempFolder
                // remove them.
                options.TempFiles = new System.CodeDom.Compiler.TempFileCollection(dir.Path);
                var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options,
                    "class App { static void Main(string[] args) { bool downloaded; System.Console.WriteLine(GarmeTor.AutoUpdate.DownloadLatestSelfExeIfNewer(args[0], out downloaded));"
                    + " System.Console.WriteLine(GarmeTor.AutoUpdate.FindLatest()); } }");
                Assert.Empty(compiled.Errors);

                // MONO_PATH points at the library's folder so the compiled app, living in the
                // scratch folder, can load it; standard output is read to its end before the lines
                // are compared.
                var start = new ProcessStartInfo("mono", "\"" + dir.File("app.exe") + "\" " + server.Url("/app.exe")) { UseShellExecute = false, RedirectStandardOutput = true };
                start.EnvironmentVariables["MONO_PATH"] = Path.GetDirectoryName(library);
                using (var app = System.Diagnostics.Process.Start(start))
                {
                    string[] lines = app.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    // Both lines name the time-stamped copy beside app.exe, showing the self
                    // variants work from the running executable's path and FindLatest without
                    // arguments finds the file just downloaded.
                    Assert.Equal(new[] { dir.File("app_20240506T070809.exe"), dir.File("app_20240506T070809.exe") }, lines);
                }
            }
        }

        [Fact]
        public void RespawnPassesTheArgumentsOn()
        {
            using (var dir = new TempFolder())
            {
                string script = dir.File("next.sh");
                // The script exits 7 only when its last argument is --no-update and 1 otherwise;
                // chmod makes it runnable.
                File.WriteAllText(script, "#!/bin/sh\nfor a; do last=$a; done\n[ \"$last\" = \"--no-update\" ] && exit 7\nexit 1\n");
                System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
                // RespawnWithNewProcess returns the new process's exit code; with true the
                // arguments it passes end in --no-update, with false they do not.
                Assert.Equal(7, AutoUpdate.RespawnWithNewProcess(script, true));
                Assert.Equal(1, AutoUpdate.RespawnWithNewProcess(script, false));
            }
        }
    }

    public class DrawingUtilsTests
    {
        [Fact]
        public void ResizesOnlyImagesLargerThanTheBox()
        {
            using (var dir = new TempFolder())
            {
                string big = dir.File("big.png");
                // A blank 210 by 100 bitmap saved as PNG is wider than the box used next.
                using (var bitmap = new Bitmap(210, 100))
                    bitmap.Save(big, ImageFormat.Png);

                // The box is 105 by 101; the width ratio 105/210 = 0.5 is smaller than the height
                // ratio 101/100, so both sides scale by 0.5 to 105 by 50, keeping the aspect
                // ratio, and the bytes are PNG again.
                using (var resized = new Bitmap(new MemoryStream(DrawingUtils.GetResizedImageBytes(big, 105, 101))))
                {
                    Assert.Equal(105, resized.Width);
                    Assert.Equal(50, resized.Height);
                    Assert.Equal(ImageFormat.Png, resized.RawFormat);
                }
                // An image that already fits the 300 by 300 box comes back as the file's original
                // bytes, and a missing file yields null.
                Assert.Equal(File.ReadAllBytes(big), DrawingUtils.GetResizedImageBytes(big, 300, 300));
                Assert.Null(DrawingUtils.GetResizedImageBytes(dir.File("none.png"), 10, 10));
            }
        }

        [Fact]
        public void PicksTheFormatByExtension()
        {
            // The extension is matched without regard to case and after any folder part; .tiff is
            // recognised while .tif and a name without extension throw ArgumentException.
            Assert.Equal(ImageFormat.Jpeg, DrawingUtils.GetImageFormat("a.JPEG"));
            Assert.Equal(ImageFormat.Gif, DrawingUtils.GetImageFormat("c:\\x\\b.gif"));
            Assert.Equal(ImageFormat.Tiff, DrawingUtils.GetImageFormat("b.tiff"));
            Assert.Throws<ArgumentException>(() => DrawingUtils.GetImageFormat("b.tif"));
            Assert.Throws<ArgumentException>(() => DrawingUtils.GetImageFormat("noextension"));
        }
    }
}
