using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Reflection;

namespace GarmeTor
{
    /// <summary>
    /// FileUtils is a group of file utility methods.
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// Removes Root from the front when it matches ignoring case; otherwise FullPath comes back
        /// unchanged. No separator is added or removed, so "C:\Data\a.txt" with Root "C:\Data"
        /// gives "\a.txt", and with Root "C:\Data\" gives "a.txt".
        /// </summary>
        public static string GetRelativePath(string FullPath, string Root)
        {
            if (FullPath.StartsWith(Root, StringComparison.OrdinalIgnoreCase))
            {
                FullPath = FullPath.Substring(Root.Length);
            }
            return FullPath;
        }

        /// <summary>
        /// Throws ArgumentException unless the fully resolved combination lies strictly below
        /// rootPath. "..\x" under "C:\app" resolves to "C:\x" and throws. A rooted relativePath
        /// replaces rootPath in Path.Combine and throws too. An empty relativePath resolves to the
        /// root itself and also throws.
        /// </summary>
        public static string SafeCombine(string rootPath, string relativePath)
        {
            string combinedPath = Path.Combine(rootPath, relativePath);
            // Trimming and then appending one separator makes "C:\app" and "C:\app\" give the same
            // allowed root. The trailing separator also keeps a sibling such as "C:\app2" from
            // matching as a prefix.
            string tempAllowedRoot = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar).TrimEnd(Path.AltDirectorySeparatorChar);
            string allowedRoot = tempAllowedRoot + Path.DirectorySeparatorChar;
            string tempCombinedPath = Path.GetFullPath(combinedPath);

            if (!tempCombinedPath.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(string.Format("Invalid path {0} relative to {1} ({2} should descend from {3})",
                                            relativePath, rootPath, tempCombinedPath, allowedRoot), "relativePath");

            // The combined path is returned as built, not resolved, so ".." segments that stay
            // inside the root remain in the string.
            return combinedPath;
        }

        /// <summary>
        /// Runs the same check as SafeCombine but answers false instead of throwing, so the two
        /// must stay in step. Path.GetFullPath can still throw on malformed input.
        /// </summary>
        public static bool IsSafeCombine(string rootPath, string relativePath)
        {
            string combinedPath = Path.Combine(rootPath, relativePath);
            string tempAllowedRoot = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar).TrimEnd(Path.AltDirectorySeparatorChar);
            string allowedRoot = tempAllowedRoot + Path.DirectorySeparatorChar;
            string tempCombinedPath = Path.GetFullPath(combinedPath);

            if (!tempCombinedPath.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// True only when the combination passes the root check and names an existing file. On a
        /// missing file combinedPath is reset to "". When the root check fails it is left as passed
        /// in.
        /// </summary>
        public static bool EnsureSafeCombine(string rootPath, string relativePath, ref string combinedPath)
        {
            if (!IsSafeCombine(rootPath, relativePath))
                return false;

            combinedPath = SafeCombine(rootPath, relativePath);

            if (File.Exists(combinedPath))
                return true;

            combinedPath = "";
            return false;
        }

        /// <summary>
        /// Looks for the file under the executing assembly's folder first, then under the current
        /// directory. Throws ApplicationException when neither holds it.
        /// </summary>
        public static string GetChildExePath(string relativeExePath, string errorMessageOnFail)
        {
            string tempPath     = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string trueExePath  = "";

            // The assembly folder wins when both locations hold the file; the second lookup runs
            // only if the first fails.
            if (!EnsureSafeCombine(tempPath, relativeExePath, ref trueExePath) && !EnsureSafeCombine(Directory.GetCurrentDirectory(), relativeExePath, ref trueExePath))
                throw new ApplicationException(errorMessageOnFail + "\r\nInvalid Path: " + trueExePath);

            return trueExePath;
        }

        /// <summary>
        /// Copies from Source's current position to its end; neither stream is flushed, closed or
        /// rewound.
        /// </summary>
        public static void CopyStream(Stream Source, Stream Dest)
        {
            const int bufSize   = 8192;
            byte[]  buffer      = new byte[bufSize];
            int     BytesJustRead;
            // Reads to the end of the source from where it stands, without asking its length.
            while ((BytesJustRead = Source.Read(buffer, 0, bufSize)) > 0)
            {
                Dest.Write(buffer, 0, BytesJustRead);
            }
        }

        /// <summary>
        /// Replace any bad filename chars in a given string with a replacement character.
        /// Because the filenames may come in the form "C:\dir\dir\..\filename.ext would break up the dir structure at the "\" char, we will replace those as well.
        /// Thus this function should not be used on a string representing a path.
        /// </summary>
        /// <param name="str">The string to change.  Will be changed in place, so if you need to retain the original name, use ref.</param>
        /// <param name="cReplaceWith">The char to replace all bad chars with.  NOTE this should be a valid filename character itself!</param>
        public static void ReplaceInvalidFilenameChars(ref string str, char cReplaceWith)
        {
            // Replace some of the first characters to avoid unnecessary sub-replacements.
            str = str.Replace('\\', cReplaceWith);
            // Only these nine characters are replaced; control characters are left as they are.
            str = str.Replace('/', cReplaceWith);
            str = str.Replace(':', cReplaceWith);
            str = str.Replace('*', cReplaceWith);
            str = str.Replace('?', cReplaceWith);
            str = str.Replace('"', cReplaceWith);
            str = str.Replace('<', cReplaceWith);
            str = str.Replace('>', cReplaceWith);
            str = str.Replace('|', cReplaceWith);
        }

        public static string Normalize(string str)
        {
            string path = new Uri(str).LocalPath;
            path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return path.ToUpperInvariant();
        }

        /// <summary>
        /// Strings are immutable, so the caller's str is untouched; "a/b:c" comes back as "a_b_c".
        /// </summary>
        public static string MakeValidFilename(string str)
        {
            string sNew = str;
            ReplaceInvalidFilenameChars(ref sNew, '_');
            return sNew;
             
        }

        /// <summary>
        /// Returns the amount of free space on a given drive.
        /// Returns 0 if the drive is not found
        /// </summary>
        /// <param name="driveLetter">The "C" in C:\ fi drive</param>
        /// <returns>The amount of FREE space on the drive. 0 if there was an error or if the disk is full.</returns>
        public static double GetDriveFreeSpace(char driveLetter)
        {
            double dwFreeSpace = 0;
            try
            {
                var ti = System.Globalization.CultureInfo.CurrentCulture.TextInfo;
                // Both sides are lower-cased with the current culture, so 'C' and 'c' pick the
                // same drive.
                driveLetter = ti.ToLower(driveLetter);
                DriveInfo[] theDrives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in theDrives)
                {
                    // Drive.Name begins with the letter, as in "C:\", so its first character is
                    // compared.
                    if (ti.ToLower(drive.Name[0]) == driveLetter)
                    {
                        // TotalFreeSpace counts all free bytes on the volume, ignoring per-user
                        // quotas. A drive that is not ready throws here, and the catch turns that
                        // into 0.
                        dwFreeSpace = drive.TotalFreeSpace;
                        break;
                    }
                }
            }
            catch
            {
                // Probably some kind of invalid letter.  Return 0.
            }
            return dwFreeSpace;
        }

        /// <summary>
        /// Creates a folder with the given name & path.
        /// </summary>
        /// <param name="Folder">Folder name with path.</param>
        /// <returns>Folder name with path if the operation was successful; otherwise, String.Empty.</returns>
        public static string CreateFolder(string Folder)
        {
            // Returns Folder both when it already existed and when it was created. Null or empty
            // input, and any exception such as an invalid path or denied access, all give "".
            string newFile = string.Empty;
            try
            {
                if (Folder != null && !Folder.Equals(string.Empty))
                {
                    if (!FolderExist(Folder))
                    {
                        Directory.CreateDirectory(Folder);
                        newFile = Folder;
                    }
                    else
                    {
                        newFile = Folder;
                    }
                }
            }
            catch
            {
            }
            return newFile;
        }

        /// <summary>
        /// Creates a folder with the given name & path.
        /// </summary>
        /// <param name="Folder">Folder name with path.</param>
        /// <param name="icount">Integer variable for increment folder count.</param>
        /// <returns>Folder name with path if the operation was successful; otherwise, String.Empty.</returns>
        public static string CreateFolder(string Folder, int icount)
        {
            // Creates the first free name from Folder with a suffix counting up from icount. With
            // "C:\out" and "C:\out(1)" taken and icount 0, "C:\out(2)" is created. An icount of 0
            // or less adds no suffix. Unlike the one-argument overload, exceptions propagate here.
            string newFile = string.Empty;
            if (Folder != null && !Folder.Equals(string.Empty))
            {
                string fldTemp = Folder;
                if (icount > 0)
                {
                    fldTemp = fldTemp + "(" + icount.ToString() + ")";
                }
                if (!Directory.Exists(fldTemp))
                {
                    Directory.CreateDirectory(fldTemp);
                    newFile = fldTemp;
                }
                else
                {
                    // The base Folder is passed on rather than fldTemp, so suffixes replace each
                    // other instead of stacking as "out(1)(2)". Each taken name adds one level of
                    // recursion.
                    newFile = CreateFolder(Folder, icount + 1);
                }
            }
            return newFile;
        }

        /// <summary>
        /// Deletes folder with given name at the given path.
        /// </summary>
        /// <param name="Folder">Folder name with path to be deleted.</param>
        public static bool DeleteFolder(string Folder)
        {
            // False for a null, empty or missing folder; true after a successful recursive delete.
            // Exceptions from Delete, such as a read-only or locked file, propagate.
            bool IsDeleted = false;
            if (Folder != null && Folder != string.Empty && FolderExist(Folder))
            {
                if (Directory.Exists(Folder))
                {
                    DirectoryInfo di = new DirectoryInfo(Folder);
                    if (di.Exists)
                    {
                        di.Delete(true);
                        Thread.Sleep(100);
                        IsDeleted = true;
                    }
                    else
                    {
                        IsDeleted = true;
                    }
                }
                else
                {
                    IsDeleted = true;
                }
            }
            return IsDeleted;
        }

        /// <summary>
        /// Verifies a folder exists.
        /// </summary>
        /// <param name="Folder">Folder name with path to be verified.</param>
        /// <returns>Returns TRUE if folder exists at the given path; otherwise, FALSE.</returns>
        public static bool FolderExist(string Folder)
        {
            bool flg = false;
            if (Folder != null)
            {
                flg = Directory.Exists(Folder);
            }
            return flg;
        }

        /// <summary>
        /// Null for a null or missing folder. Paths are listed folder by folder in filter order,
        /// with subfolders visited depth first. A file matching two filters is listed twice.
        /// filters must not be null, since it is enumerated.
        /// </summary>
        public static string[] ReadAllFileList(string sFolder, string[] filters, bool SubFld)
        {
            if (sFolder == null || !FolderExist(sFolder))
            {
                return null;
            }
            else
            {
                System.Collections.ArrayList fileList = ReadAllFileTree(sFolder, filters, SubFld);
                return (string[])fileList.ToArray(typeof(string));
            }
        }

        private static System.Collections.ArrayList ReadAllFileTree(string sFolder, string[] filters, bool SubFld)
        {
            System.Collections.ArrayList alFiles = new System.Collections.ArrayList();

            if (sFolder == null)
            {
                return null;
            }

            if (Directory.Exists(sFolder))
            {
                foreach (string filter in filters)
                {
                    // Filters follow Directory.GetFiles wildcard rules, such as "*.txt".
                    foreach (string fileName in Directory.GetFiles(sFolder, filter))
                    {
                        alFiles.Add(fileName);
                    }
                }
            }

            if (SubFld)
            {
                foreach (string directoryName in Directory.GetDirectories(sFolder))
                {
                    foreach (object O in ReadAllFileTree(directoryName, filters, SubFld))
                    {
                        alFiles.Add(O);
                    }
                }
            }
            return alFiles;
        }

        /// <summary>
        /// Checks whether the given expression is a valid file name.
        /// </summary>
        /// <param name="expression">File name to be validated.</param>
        /// <returns>Returns TRUE if given file name is valid; otherwise, FALSE.</returns>
        public static bool IsValidFileName(string expression)
        {
            //Regular expression to find valid file names
            string pattern = @"^(([a-zA-Z]:|\\)\\)?(((\.)|(\.\.)|([^\\/:\*\?""\|<>\. ](([^\\/:\*\?""\|<>\. ])|([^\\/:\*\?""\|<>]*[^\\/:\*\?""\|<>\. ]))?))\\)*[^\\/:\*\?""\|<>\. ](([^\\/:\*\?""\|<>\. ])|([^\\/:\*\?""\|<>]*[^\\/:\*\?""\|<>\. ]))?$";
            // Accepts an optional "X:\" or "\" prefix, then backslash-separated segments. Each
            // segment is ".", "..", or a name without \ / : * ? " | < > that neither starts nor
            // ends with a dot or space. The last segment must be a name. "C:\dir\file.txt" passes;
            // "file." and "a/b" fail. A null expression throws ArgumentNullException.
            return Regex.IsMatch(expression, pattern,RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Checks file existence by verifying given file path & returns TRUE if the file exists.
        /// </summary>
        /// <param name="FilePath">File path with name to be verified.</param>
        /// <returns>TRUE if the file exists; otherwise, FALSE.</returns>
        public static bool FileExist(string FilePath)
        {
            bool IsFileExist = false;
            if (FilePath != null && FilePath != String.Empty)
            {
                IsFileExist = System.IO.File.Exists(FilePath);
            }
            return IsFileExist;
        }

        /// <summary>
        /// Checks whether the file attribute is "read only".
        /// </summary>
        /// <param name="FilePath">File path with name to be verified.</param>
        /// <returns>TRUE if the file attribute is "read only"; otherwise, FALSE.</returns>
        public static bool FileReadOnly(string FilePath)
        {
            bool IsFileReadOnly = false;
            if (FilePath != null && FilePath != String.Empty && System.IO.File.Exists(FilePath))
            {
                IsFileReadOnly = ((System.IO.File.GetAttributes(FilePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly);
            }
            return IsFileReadOnly;
        }

        /// <summary>
        /// Mark a file attribute as "normal".
        /// </summary>
        /// <param name="FilePath">File path with name to be marked as "normal" file.</param>
        /// <returns>TRUE if the file attribute is set to "normal"; otherwise, FALSE.</returns>
        public static bool FileMarkWritable(string FilePath)
        {
            bool IsFileWritable = false;
            if (FilePath != null && FilePath != String.Empty && System.IO.File.Exists(FilePath))
            {
                // Normal clears every other attribute too, such as hidden, system and archive, not
                // only read-only.
                System.IO.File.SetAttributes(FilePath, System.IO.FileAttributes.Normal);
                IsFileWritable = true;
            }
            return IsFileWritable;
        }

        /// <summary>
        /// Gets the size of  a file in bytes.
        /// </summary>
        /// <param name="FilePath">Physical file path.</param>
        /// <returns>Size of the file in bytes.</returns>
        public static double getFileBytesSize(string FilePath)
        {
            double size = 0;

            if (FilePath != null && FilePath != String.Empty)
            {
                if (System.IO.File.Exists(FilePath))
                {
                    System.IO.FileInfo f = new System.IO.FileInfo(FilePath);
                    size = f.Length;
                }
                else
                {
                    size = 0;
                }
            }

            return size;
        }

        /// <summary>
        /// Gets the size of  a file in kilobytes.
        /// </summary>
        /// <param name="FilePath">Physical file path.</param>
        /// <returns>Size of the file in kilobytes.</returns>
        public static double getFileKBSize(string FilePath)
        {
            double size = 0;

            if (FilePath != null && FilePath != String.Empty && System.IO.File.Exists(FilePath))
            {
                System.IO.FileInfo f = new System.IO.FileInfo(FilePath);

                if (f.Exists)
                {
                    size = f.Length;
                    // Uses 1024 bytes per KB, rounded to three places: 1536 bytes gives 1.5, and a
                    // 1-byte file gives 0.001.
                    size = size / 1024;
                    size = System.Math.Round(size, 3);
                }
                else
                {
                    size = 0;
                }
            }
            return size;
        }

        /// <summary>
        /// Gets the size of  a file in megabytes.
        /// </summary>
        /// <param name="FilePath">Physical file path.</param>
        /// <returns>Size of the file in megabytes.</returns>
        public static double getFileMBSize(string FilePath)
        {
            double size = 0;

            if (FilePath != null && FilePath != String.Empty && File.Exists(FilePath))
            {
                FileInfo f = new FileInfo(FilePath);
                if (f.Exists)
                {
                    size = Convert.ToDouble(f.Length);
                    // Uses 1048576 bytes per MB, rounded to three places: 524288 bytes gives 0.5,
                    // and anything under 525 bytes gives 0.
                    size = size / 1048576;
                    size = System.Math.Round(size, 3);
                }
                else
                {
                    size = 0;
                }
            }
            return size;
        }

        /// <summary>
        /// Gets the file creation date as well as time.
        /// </summary>
        /// <param name="FilePath">File path with name - Physical file path.</param>
        /// <returns>Returns file creation date as well as time in a string format if the file exists; Otherwise, blank string.</returns>
        public static string getFileDate(string FilePath)
        {
            string DateTime = string.Empty;
            if (FilePath != null && FilePath != String.Empty && File.Exists(FilePath))
            {
                System.IO.FileInfo f = new System.IO.FileInfo(FilePath);
                // CreationTime is local time, and both parts use current-culture short formats, so
                // the text differs between cultures.
                DateTime = f.CreationTime.ToShortDateString() + " " + f.CreationTime.ToShortTimeString();
            }
            return DateTime;
        }

        /// <summary>
        /// Gets the given file's extension.
        /// </summary>
        /// <param name="FilePath">File path with name - Physical file path.</param>
        /// <returns>Returns given file's extension; Otherwise, blank string.</returns>
        public static string getFileEXT(string FilePath)
        {
            string fileExt = string.Empty;

            if (FilePath != null && FilePath != String.Empty)
            {
                // Every ".ORG" is removed, case-sensitively, before the extension is taken, so
                // "a.txt.ORG" gives ".txt". The file need not exist.
                FileInfo file = new System.IO.FileInfo(FilePath.Replace(".ORG", ""));
                fileExt = file.Extension;
            }

            return fileExt;
        }

        /// <summary>
        /// With IsExist true, the name is returned only for an existing file, otherwise "". Every
        /// ".ORG" is stripped from the result, so "report.pdf.ORG" gives "report.pdf".
        /// </summary>
        public static string GetFileName(string SourceFilePath, bool IsExist)
        {
            string fileName = string.Empty;
            if (SourceFilePath != null && SourceFilePath != String.Empty)
            {
                FileInfo flInfo = new FileInfo(SourceFilePath);
                if (IsExist == true)
                {
                    if (System.IO.File.Exists(SourceFilePath) && flInfo.Exists)
                    {
                        fileName = flInfo.Name;
                    }
                }
                else
                {
                    fileName = flInfo.Name;
                }
            }
            return fileName.Replace(".ORG", "");
        }


        /// <summary>
        /// DeleteFile clears the destination first. A missing destination goes straight to the
        /// copy; an existing one is deleted when OverWrite is set, or throws when it is not, and
        /// that throw is rewrapped here as IOException. False comes only from a missing source or a
        /// null or empty destination.
        /// </summary>
        public static bool CopyFile(string SourceFilePath, string DestinationFileNM, bool OverWrite)
        {
            bool IsFileCopied = false;

            if (SourceFilePath != null && SourceFilePath != String.Empty && System.IO.File.Exists(SourceFilePath))
            {
                FileInfo flInfo = new FileInfo(SourceFilePath);
                try
                {
                    if (DeleteFile(DestinationFileNM, OverWrite))
                    { 
                        // The delete has already happened, so a copy that fails here leaves
                        // nothing at the destination.
                        System.IO.File.Copy(SourceFilePath, DestinationFileNM);
                        IsFileCopied = true;
                    }
                    else
                    {
                        IsFileCopied = false;
                    }
                }
                catch (Exception e)
                {
                    IsFileCopied = false;
                    throw new System.IO.IOException("Error copying the file '" + SourceFilePath + "' to '" + DestinationFileNM + "'", e);
                }
            }
            return IsFileCopied;
        }

        /// <summary>
        /// Follows the same order as CopyFile, using File.Move. The source is not checked first, so
        /// a missing source surfaces as the wrapped IOException.
        /// </summary>
        public static bool RenameFile(string SourceFilePath, string DestinationFile, bool OverWrite)
        {
            bool retVal = false;
            if (SourceFilePath != null && SourceFilePath != String.Empty)
            {
                FileInfo flInfo = new FileInfo(SourceFilePath);
                try
                {
                    if (DeleteFile(DestinationFile, OverWrite))
                    {
                        System.IO.File.Move(SourceFilePath, DestinationFile);
                        retVal = true;
                    }
                    else
                    {
                        retVal = false;
                    }
                }
                catch (Exception e)
                {
                    retVal = false;
                    throw new System.IO.IOException("Error renaming the file '" + SourceFilePath + "' to '" + DestinationFile + "'", e);
                }
            }
            return retVal;
        }

        /// <summary>
        /// True when the file was deleted or never existed; false for a null or empty path. An
        /// existing file without Force throws, and the catch below rewraps that, so callers see
        /// "Error deleting the file" with the exists message as the inner exception.
        /// </summary>
        public static bool DeleteFile(string SourceFilePath, bool Force)
        {
            if (SourceFilePath != null && SourceFilePath != String.Empty)
            {
                FileInfo myFile = new FileInfo(SourceFilePath);
                try
                {
                    if (myFile.Exists & Force)
                    {
                        System.IO.File.Delete(SourceFilePath);
                        return true;
                    }
                    else if (myFile.Exists && Force == false)
                    {
                        throw new System.IO.IOException("The file '" + myFile.Name + "' exists at '" + myFile.DirectoryName + "'");
                    }
                    else if (myFile.Exists == false)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (System.Exception e)
                {
                    throw new System.IO.IOException("Error deleting the file '" + SourceFilePath + "'", e);
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Copies a given file into a specified folder with optionally overwriting the existation.
        /// </summary>
        /// <param name="SourceFilePath">Source file to be copied.</param>
        /// <param name="DestinationFilePath">Destination folder in which file is to be copied.</param>
        /// <returns>Returns copied file name if succeeds; Otherwise, an empty string.</returns>
        public static string CopyNewFile(string SourceFilePath, string DestinationFilePath, bool newFile)
        {
            // DestinationFilePath is treated as a full file name. With newFile false it is
            // overwritten; with newFile true a free "(n)" variant is picked first. Exceptions from
            // CopyFile propagate, and "" means CopyFile answered false.
            string filePath = string.Empty;
            if (newFile == false)
            {
                if (CopyFile(SourceFilePath, DestinationFilePath, true) == true)
                {
                    return DestinationFilePath;
                }
            }
            else
            {
                filePath = GetNewFile(DestinationFilePath, string.Empty, string.Empty, 0);
                if (CopyFile(SourceFilePath, filePath, true) == true)
                {
                    return filePath;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// On the first call FileNameDest is "", and FileNameFld is split into folder, base name
        /// and extension; later calls pass the folder back in. With "a.txt" and "a(1).txt" present,
        /// "C:\out\a.txt" gives "C:\out\a(2).txt". A non-empty FileNameDest means FileNameFld is a
        /// folder and Ext includes its dot.
        /// </summary>
        public static string GetNewFile(string FileNameFld, string FileNameDest, string Ext, int fileid)
        {
            string destinationFolder = string.Empty;
            if (FileNameDest.Equals(string.Empty))
            {
                FileInfo fileFullInfo = new FileInfo(FileNameFld);
                Ext = fileFullInfo.Extension;
                destinationFolder = fileFullInfo.DirectoryName;
                FileNameDest = Ext.Length == 0 ? fileFullInfo.Name : fileFullInfo.Name.Substring(0, fileFullInfo.Name.Length - Ext.Length);
            }
            else
            {
                destinationFolder = FileNameFld;
            }
            string newFileName = FileNameDest + ((fileid == 0) ? String.Empty : "(" + fileid.ToString() + ")") + Ext;
            FileInfo fi = new FileInfo(destinationFolder + "\\" + newFileName);
            if (fi.Exists)
            {
                fileid = fileid + 1;
                return GetNewFile(destinationFolder, FileNameDest, Ext, fileid);
            }
            return destinationFolder + "\\" + newFileName;
        }

        public static string CreateTempFile(string ext)
        {
            // Generate a file name.
            string strTempFile = GetTempFilenameAndPath(ext);
            // Create the file and close it.
            using (FileStream fs = File.Create(strTempFile))
            {
                fs.Close();
            }
            return strTempFile;
        }

        /// <summary>
        /// Generates a unique, temporary filename for the current user.  The file is NOT created.
        /// </summary>
        /// <param name="ext">Desired file extension</param>
        /// <returns>The full path for the generated file.  Never null nor empty.</returns>
        public static string GetTempFilenameAndPath(string ext)
        { return GetTempFilenameAndPath(Path.GetTempPath(), ext); }

        /// <summary>
        /// The name is a new GUID, a dot and ext, so ext is passed without its dot: "tmp" gives
        /// "&lt;guid&gt;.tmp". The file is not created. Ten collisions in a row raise IOException.
        /// </summary>
        public static string GetTempFilenameAndPath(string directoryPath, string ext)
        {
            int i = 0;
            bool isUnique = false;
            string strTempFile = "";
            while (!isUnique)
            {
                string strNewFileName = string.Format("{0}.{1}", System.Guid.NewGuid().ToString(), ext);
                strTempFile = Path.Combine(directoryPath, strNewFileName);
                // Check whether the file already exists.
                if (File.Exists(strTempFile))
                {
                    // Must have been dup. yeah right.
                    // Increase count and try again.
                    i++;
                    if (i >= 10)
                        throw new IOException("Unable to generate a temporary filename."); // Uh Oh ... something must be stuck!!!
                }
                else
                {
                    isUnique = true;
                } // We found an unused filename.
            }
            // Return the full file path
            return strTempFile;
        }


        /// <summary>
        /// Reads the whole file named FilePath + "." + Stream into memory, e.g. "a.txt.meta" for
        /// "a.txt" and "meta", and hands the bytes to ADSFile.Write. Always returns true; failures
        /// arrive as exceptions.
        /// </summary>
        public static bool SaveADS(String FilePath, String Stream, Boolean DeleteSrc)
        {
            using (FileStream sourcestream = new FileStream(FilePath + "." + Stream, FileMode.Open, FileAccess.Read))
            {
                ADSFile.Write(ReadFully(sourcestream, 0), FilePath, Stream);
            }
            // force since this ads file was just created and it would otherwise fail related to requiring the 'ignorereadonly'
            if (DeleteSrc)
                DeleteFile(FilePath + "." + Stream, true);
            return true;
        }

        public static Stream ReadADS(String FilePath, String stream)
        {
            return new MemoryStream(ADSFile.Read(FilePath, stream));
        }

        /// <summary>
        /// Reads from the current position to the end in 32 KB chunks; the stream stays open.
        /// </summary>
        public static byte[] ReadFully(Stream stream)
        {
            byte[] buffer = new byte[32768];
            using (MemoryStream ms = new MemoryStream())
            {
                while (true)
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                        return ms.ToArray();
                    ms.Write(buffer, 0, read);
                }
            }
        }

        /// <summary>
        /// initialLength is only a size hint, and a value below 1 becomes 32768. Reads from the
        /// current position to the end and does not close the stream.
        /// </summary>
        public static byte[] ReadFully(Stream stream, int initialLength)
        {
            if (initialLength < 1)
            {
                initialLength = 32768;
            }

            byte[] buffer = new byte[initialLength];
            int read = 0;

            int chunk;
            while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += chunk;

                // A full buffer can mean either the end or more data, so one byte is probed. With
                // initialLength 4 and a 10-byte stream, the buffer fills at 4, then grows to 8
                // holding 5. It fills again at 8, grows to 16 holding 9, and the last read gives
                // 10.
                if (read == buffer.Length)
                {
                    int nextByte = stream.ReadByte();

                    if (nextByte == -1)
                    {
                        // An exact fit returns the buffer itself without copying.
                        return buffer;
                    }

                    byte[] newBuffer = new byte[buffer.Length * 2];
                    Array.Copy(buffer, newBuffer, buffer.Length);
                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                }
            }

            byte[] ret = new byte[read];
            Array.Copy(buffer, ret, read);
            return ret;
        }

        /// <summary>
        /// The whole file is loaded into memory and closed before returning; the MemoryStream
        /// starts at position 0.
        /// </summary>
        public static Stream ReadFileIntoStream_Raw(String Filename)
        {
            using (FileStream sourcestream = new FileStream(Filename, FileMode.Open, FileAccess.Read))
            {
                return new MemoryStream(ReadFully(sourcestream, 0));
            }
        }

        public static Stream ReadFileIntoStream(String Filename)
        {
            return ReadFileIntoStream_Raw(Filename);
        }

        /// <summary>
        /// Check if a path can have files created in it.
        /// </summary>
        /// <param name="path"> Path of the directory to be checked.</param>
        /// <returns> true if path is writable else false. </returns>
        public static bool IsPathWritable(String path)
        {
            try
            {
                string randomTestFileName = Path.GetRandomFileName();
                if (!FileUtils.IsSafeCombine(path, randomTestFileName))
                    return false;

                // DeleteOnClose removes the probe file when the handle closes, so a successful
                // check leaves nothing behind. Any exception, such as denied access, gives false.
                using (File.Create(FileUtils.SafeCombine(path, randomTestFileName), 512 /*bufferSize*/, FileOptions.DeleteOnClose))
                { return true; }
            }
            catch (Exception)
            { return false; }
        }
    }
}
