using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using GarmeTor;
using GarmeTor.Data;


namespace GarmeTor
{
    /// <summary>
    /// This class when instantiated monitors the data for changes which could
    /// invalidate the existing patient folder (i.e. the name of the document
    /// folder must be changed).  It can then be queried for the documents that
    /// are attched to the files that were invalidated and the document
    /// view/open command can be notified to update their data.
    /// </summary>
    public class PatientHistory
    {
        public enum ChangedPatientInfo
        {
            First = 0,
            Last = 1,
            FirstAndLast = 2,
            UserDefinedID = 3,
        }

        /// <summary>
        /// The folder name is Last-First-UserDefinedID; for example Smith, John and 42 gives
        /// "Smith-John-42".
        /// </summary>
        public static string GetPatientDocumentFolderName(string first, string last, long userDefinedID)
        {
            string strLast = FileUtils.MakeValidFilename(last);
            string strFirst = FileUtils.MakeValidFilename(first);

            // Finally, build the name and return.
            return string.Format("{0}-{1}-{2}", strLast, strFirst, userDefinedID);
        }

        public static string GetPatientDocumentPath(string sharedPath, string first, string last, long userDefinedID, bool ensureExists)
        {
            string patFolderName = GetPatientDocumentFolderName(first, last, userDefinedID);
            return GetPatientDocumentPath(sharedPath, patFolderName, ensureExists);
        }

        public static string GetPatientDocumentPath(string sharedPath, Connection conn, int personID, bool ensureExists)
        {
            string whereClause = "PersonT.ID = @PersonID";
            SqlParameter[] pParams = new SqlParameter[] { 
                new SqlParameter("@PersonID", personID), };
            return GetPatientDocumentPathFromData(sharedPath, conn, whereClause, pParams, ensureExists);
        }

        public static string GetPatientDocumentPathByUserDefinedID(string sharedPath, Connection conn, int userDefinedID, bool ensureExists)
        {
            string whereClause = "PatientsT.UserDefinedID = @UserDefinedID";
            SqlParameter[] pParams = new SqlParameter[] { 
                new SqlParameter("@UserDefinedID", userDefinedID), };
            return GetPatientDocumentPathFromData(sharedPath, conn, whereClause, pParams, ensureExists);
        }

        private static string GetPatientDocumentPath(string sharedPath, string patientFolderName, bool ensureExists)
        {
            string path = Path.Combine(Path.Combine(sharedPath, "Documents"), FileUtils.MakeValidFilename(patientFolderName));
            if (ensureExists)
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }

        /// <summary>
        /// Only the first matching row is used; when nothing matches the result is null and no
        /// folder is created.
        /// </summary>
        private static string GetPatientDocumentPathFromData(string sharedPath, Connection conn, string whereClause, SqlParameter[] sqlParameters, bool ensureExists)
        {
            // Look up by UserDefinedID, since that's what we'll actually be needing
            string sql = "SELECT PatientsT.UserDefinedID, PersonT.First, PersonT.Last \r\n" +
                "FROM PersonT \r\n" +
                "INNER JOIN PatientsT ON PersonT.ID = PatientsT.PersonID \r\n";
            if (!string.IsNullOrEmpty(whereClause)) {
                sql += "WHERE " + whereClause + " \r\n";
            }            
            using (DataReader rs = conn.CreateRecordset(sql, sqlParameters))
            {
                if (rs.Read())
                {
                    int userDefinedID = rs.Get<int>("UserDefinedID");
                    string first = rs.Get<string>("First", "");
                    string last = rs.Get<string>("Last", "");
                    return GetPatientDocumentPath(sharedPath, first, last, userDefinedID, ensureExists);
                }
            }
            return null;
        }

        #region Patient Documents (for Patients module and NxServer)
        public static string GetPatientDocumentName(string subkey, int patientID, int userDefinedID, string first, string last, string ext)
        {

            int nDigitCount = 6;
            string strBase;
            // A patient id of -25 is the multi-patient document case; any other negative id is
            // rejected.
            if (patientID >= 0) {
                // Strip out characters that might trip us up in the file system.
                strBase = string.Format("{0}_{1}_{2}_", first, last, patientID);
                // The prefix is cut to 250 characters before cleaning, so the later digits and
                // extension still give a name of usable length.
                if (strBase.Length > 250) {
                    strBase = strBase.Substring(0, 250);
                }
                strBase = FileUtils.MakeValidFilename(strBase);
                nDigitCount = 6;
            }
            else if (patientID == -25) {
                strBase = "MultiPatDoc";
                nDigitCount = 10;
            }
            else {
                throw new Exception(string.Format("GetPatientDocumentName Error 200:  {0} is not a valid patient ID", patientID));
            }

            // The folder is created when missing, so the Directory.GetFiles check later always has
            // a folder to search.
            string strPatDocPath = GetPatientDocumentPath(DockInfo.GetSharedPath(subkey), first, last, userDefinedID, true);
            return Path.Combine(strPatDocPath, CalcPatientDocumentName(subkey, patientID, strPatDocPath, ext, strBase, nDigitCount));
        }

        /// <summary>
        /// Computes the name of the next PatientDocument file
        /// </summary>
        /// <param name="subkey"></param>
        /// <param name="patientID"></param>
        /// <param name="strPatDocPath"></param>
        /// <param name="ext"></param>
        /// <param name="strBase">
        /// The filename without the extension
        /// </param>
        /// <param name="nDigitCount"></param>
        /// <returns></returns>
        private static string CalcPatientDocumentName(string subkey, int patientID, string strPatDocPath, string ext, string strBase, int nDigitCount)
        {
            if (string.IsNullOrEmpty(strBase))
            {
                return "";
            }

            // For the duration of this function, we will have a base prefix that will be the base file name
            // followed by a series of digits.  To avoid duplicates, we will use the number in the name with
            // the highest file count.
            string strDigits = string.Empty;
            for (int i = 0; i < nDigitCount; i++)
            {
                strDigits += "[0-9]";
            }

            // Now parse out reserved sql characters from the base name.  This will allow us to use this name
            // as a string in a SQL Like query while treating the escaped characters as the literal characters.
            string strBaseTemp = strBase;
            // Colon is the LIKE escape character in the queries below; underscore, bracket and
            // percent are escaped so the name matches literally.
            strBaseTemp = strBaseTemp.Replace("_", ":_");
            strBaseTemp = strBaseTemp.Replace("[", ":[");
            strBaseTemp = strBaseTemp.Replace("]", ":]");
            strBaseTemp = strBaseTemp.Replace("%", ":%");

            SqlParameter ExistingFile;
            if (patientID == -25)
            {
                // The multi-patient query is not limited to a person, so numbering for MultiPatDoc
                // is shared by all patients.
                string sqlCmd = "SELECT @ExistingFile = MAX(PathName) FROM MailSent WHERE (PathName LIKE @NewFile + '%' ESCAPE ':')";
                ExistingFile = new SqlParameter("@ExistingFile", SqlDbType.NVarChar, 512);
                ExistingFile.Direction = ParameterDirection.Output;
                Connection.ExecuteSql(subkey, sqlCmd, ExistingFile,
                    new SqlParameter("@NewFile", strBaseTemp + strDigits));
            }
            else
            {
                string sqlCmd = "SELECT @ExistingFile = MAX(PathName) FROM MailSent WHERE PersonID = @PatientID AND (PathName LIKE @NewFile + '%' ESCAPE ':')";
                ExistingFile = new SqlParameter("@ExistingFile", SqlDbType.NVarChar, 512);
                ExistingFile.Direction = ParameterDirection.Output;
                Connection.ExecuteSql(subkey, sqlCmd, ExistingFile,
                    new SqlParameter("@NewFile", strBaseTemp + strDigits),
                    new SqlParameter("@PatientID", patientID));
            } 

            string strMaxPathName = ExistingFile.Value == System.DBNull.Value ? null : (string)ExistingFile.Value;
            string strCurrentDigits;

            // If there were no results, this is the first document we are creating with this name,
            // so we start with the digits filled with 0.
            if (string.IsNullOrEmpty(strMaxPathName))
            {
                // With no earlier document the counter starts at all zeros, for example "000000";
                // the loop below moves it to 000001 before first use.
                strCurrentDigits = (0).ToString("D" + nDigitCount);
            }
            else
            {
                // The digits are read directly after the base name, so this assumes PathName holds
                // the bare file name with no folder before it.
                strCurrentDigits = strMaxPathName.Substring(strBase.Length, nDigitCount);
            }

            string strFileName = string.Format("{0}{1}", strBase, strCurrentDigits);

            // Now we need to increment the filename while a file exists with that name.
            while (IncrementFileName(ref strFileName, false))
            {
                // Do not use existing files
                if (Directory.GetFiles(strPatDocPath, strFileName + ".*").Length == 0)
                {
                    // At this point we have a file that isn't in progress or done and has no other files with its name
                    return strFileName + "." + ext;
                }
            }

            // Reached when every digit is 9 and the next character is not a digit, for example
            // after "base_999999".
            throw new Exception(string.Format("GetPatientDocumentName: Could not increment file name '{0}'!", strFileName));
        }

   
        // Increment the end of a numerical string.  ex. 'example998' becomes 'example999'.  Returns false if no digit can be incremented.
        // If the filename includes an extension, the digits before the extension are incremented.
        private static bool IncrementFileName(ref string strFile, bool bFilenameIncludesExtension)
        {
            string strResult = strFile;
            int nLastIndex;
            if (bFilenameIncludesExtension)
            {
                nLastIndex = strResult.LastIndexOf('.');
                int LastSlashIndex = strResult.LastIndexOf('\\');
                if (nLastIndex < LastSlashIndex)
                    nLastIndex = -1;
                if (nLastIndex == -1)
                {
                    // Filename does not have extension.                     
                    nLastIndex = strResult.Length - 1;
                }
                else
                {
                    // Moves the index from the dot to the last character before the extension.
                    nLastIndex -= 1; // This is the last numerical index then.
                }
            }
            else
            {
                nLastIndex = strResult.Length - 1;
            }

            while (true)
            {
                // A 9 becomes 0 and the carry moves one place left; for example "a199" becomes
                // "a200".
                if (strResult[nLastIndex] == '9')
                {
                    // Replace 9 with 0 and decrement index
                    strResult = strResult.Substring(0, nLastIndex) + "0" + (strResult.Length == nLastIndex ? "" : strResult.Substring(nLastIndex + 1));
                    nLastIndex--;
                }
                else
                {
                    // Try and increment this number by one.  This will offset for numbers with multiple digits.
                    int nVal = -1;
                    // Reaching a non-digit means every digit was 9, so nothing is written back and
                    // strFile stays unchanged.
                    if (int.TryParse(strResult[nLastIndex].ToString(), out nVal))
                    {
                        strResult = strResult.Substring(0, nLastIndex) + (nVal + 1) + (strResult.Length == nLastIndex ? "" : strResult.Substring(nLastIndex + 1));
                        // Success, the string was incremented
                        strFile = strResult;
                        return true;
                    }
                    else
                    {
                        // Could not parse, no digit left to increment.
                        return false;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Checks whether the patient history folder of a patient whose name or ID has changed needs to be
        /// moved, and moves it.  Returns false if there was an error (but still returns true if it either
        /// succeeds in updating the paths, or if it doesn't need to).
        /// </summary>
        public static bool EnsureCorrectHistoryFolder(string subkey, ChangedPatientInfo changedInfo, string firstChangedValue, string secondChangedValue, long patientPersonID)
        {
            // Get the path of the paths according to the data in the database before it's saved
            string sql = string.Format("SELECT [Last], [First], CASE WHEN PatientsT.UserDefinedID IS NULL THEN PersonT.ID ELSE PatientsT.UserDefinedID END AS UserDefinedID\r\n" +
                "        FROM PersonT LEFT JOIN PatientsT ON PersonT.ID = PatientsT.PersonID WHERE ID = @PersonID");
            using (Connection c = new Connection(Connection.MakeConnectionString(subkey))) {
                c.Open();
                using (DataReader rs = c.CreateRecordset(sql, new System.Data.SqlClient.SqlParameter("@PersonID", patientPersonID))) {
                    if (rs.Read()) {
                        string last = rs.Get<string>("Last", string.Empty);
                        string first = rs.Get<string>("First", string.Empty);
                        // For a person with no patient row the query falls back to the person ID,
                        // so the folder name still ends in a number.
                        long lUserDefinedID = rs.Get<int>("UserDefinedID");
                        string sUserDefinedID = lUserDefinedID.ToString() ?? "";

                        string oldPatDocFolder = FileUtils.MakeValidFilename(last + "-" + first + "-" + sUserDefinedID) ?? "";

                        // Get the old path.
                        string oldPath = GetPatientDocumentPath(DockInfo.GetSharedPath(subkey),
                            first, last, lUserDefinedID, false) ?? "";

                        // Get the path of the paths according to the data in the popup at the time it's saved and files moved
                        switch (changedInfo) {
                            case ChangedPatientInfo.First:
                                first = firstChangedValue;
                                break;
                            case ChangedPatientInfo.Last:
                                last = firstChangedValue;
                                break;
                            case ChangedPatientInfo.UserDefinedID:
                                sUserDefinedID = firstChangedValue;
                                // A new user-defined ID that is not numeric throws
                                // FormatException, which this method does not catch.
                                lUserDefinedID = Convert.ToInt64(sUserDefinedID);
                                break;
                            case ChangedPatientInfo.FirstAndLast:
                                first = firstChangedValue;
                                last = secondChangedValue;
                                break;
                            default:
                                throw new InvalidCastException("Invalid changed patient information type, " + changedInfo.ToString() + ", specified.");
                        }

                        string newPatDocFolder = FileUtils.MakeValidFilename(last + "-" + first + "-" + sUserDefinedID) ?? "";

                        string newPath = GetPatientDocumentPath(DockInfo.GetSharedPath(subkey),
                            first, last, lUserDefinedID, false) ?? "";

                        // Windows paths ignore case, so a change in letter case alone does not
                        // move anything.
                        if (newPath.Equals(oldPath, StringComparison.OrdinalIgnoreCase)) {
                            // They're not different!  So we're done ... and we were successful
                            return true;
                        }

                        // Move the directories, files and database records of the previous folder to the new folder if they exist
                        if (MoveRenamedPatientHistoryFolder(subkey, oldPath, newPath, patientPersonID, oldPatDocFolder, newPatDocFolder)) {
                            // We successfully moved the folder
                            return true;
                        }

                        // Since the folder was moved, we have to move it back, otherwise the user may end up getting
                        // interpretted file not found problems with the documents associated with their history and EMNs.
                        try {
                            // Tries to undo a move that may have happened; any error is ignored
                            // because false is returned either way.
                            Directory.Move(newPath, oldPath);
                        }
                        catch (Exception) {
                            // we tried to revert back to the original folder, but we failed
                        }

                        return false;
                    }
                    else {
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Moves an existing patient folder to the new location and updates all
        /// records that are based on the patient documents folderpath.
        /// </summary>
        /// <returns>
        /// true:returned if the folder can be moved or if path doesn't exist
        /// false:returned if an error occurs
        /// </returns>
        public static bool MoveRenamedPatientHistoryFolder(string subkey, string existingFolderPath, string newFolderPath, long patientPersonID,
            string oldFolderName, string newFolderName)
        {
            try {
                // Check if the existing folder exists
                try {
                    // A missing folder counts as success, because nothing needs moving, whether
                    // it is reported as a missing file or as a missing directory.
                    File.GetAttributes(existingFolderPath);
                }
                catch (System.IO.FileNotFoundException) {
                    return true;
                }
                catch (System.IO.DirectoryNotFoundException) {
                    return true;
                }
                catch (Exception) {
                    return false;
                }

                if (!Directory.Exists(newFolderPath)) {
                    // If the new directory doesn't already exist, move it into place, this will also move all it's sub directories and files
                    Directory.Move(existingFolderPath, newFolderPath);
                }
                else {
                    // Handle subdirectories
                    foreach (string path in Directory.GetDirectories(existingFolderPath, "*", SearchOption.AllDirectories)) {
                        // Path.Replace swaps every occurrence of the old folder path, which
                        // assumes that path appears only as the prefix.
                        Directory.CreateDirectory(path.Replace(existingFolderPath, newFolderPath));
                    }

                    // Handle files
                    foreach (string strFile in Directory.GetFiles(existingFolderPath, "*.*", SearchOption.AllDirectories)) {
                        // File.Move throws if the target file already exists, so a name clash in
                        // the merge ends the method with false, with part of the files moved.
                        File.Move(strFile, strFile.Replace(existingFolderPath, newFolderPath));
                    }

                    // Now that the new folder is populated with all the data of the old folder, we can delete the old folder
                    Directory.Delete(existingFolderPath, true);
                }

                // Cycle through all the mailsent items associated with the patient folder changes and update the database as well
                using (Connection c = new Connection(Connection.MakeConnectionString(subkey))) {
                    c.Open();

                    int paramCount = 0;

                    // Using SQL to update the old patient folder path to the new one for all mailsent records
                    string strSqlCmd = "";

                    // Collect the parameters for the batch
                    List<SqlParameter> paramArray = new List<SqlParameter>();

                    using (DataReader pathRS = c.CreateRecordset(
                        "SELECT MailID, PathName FROM MailSent \r\n" +
                                    "WHERE PersonID = @PersonID AND (PathName LIKE '%Documents\\' + @OldFolderName + '%' \r\n" +
                                    "OR PathName LIKE '%Documents/' + @OldFolderName + '%')",
                    new SqlParameter("@PersonID", patientPersonID),
                    new SqlParameter("@OldFolderName", oldFolderName)
                    )) {
                        while (pathRS.Read()) {
                            // Candidate rows match on the folder name alone; the IndexOf check
                            // below and the final check on the new path guard against wrong
                            // matches.
                            long mailID = pathRS.Get<int>("MailID");
                            string docPath = pathRS.Get<string>("PathName");

                            // Crafting the new path
                            int position = docPath.IndexOf("Documents\\" + oldFolderName);

                            // This is used to verify if PathName has a '\' or'/'
                            if (position == -1) {
                                position = docPath.IndexOf("Documents/" + oldFolderName);
                            }

                            // 10 is the length of "Documents\" and also of "Documents/", so the
                            // slice starts just after the separator.
                            string strResultPath = docPath.Substring(0, position + 10) + newFolderName + docPath.Substring(position + 10 + oldFolderName.Length);

                            // Run through a paranoid test just to make sure (as much as possible) that we're not changing
                            // the underlying patient paths improperly. The new folder name may itself hold the old one
                            // (ID 4 becoming 42), so only the path around it is searched.
                            if (-1 != (docPath.Substring(0, position + 10) + docPath.Substring(position + 10 + oldFolderName.Length)).IndexOf(oldFolderName)) {
                                // There's still an occurrence of the old folder name, so we'll just fail
                                return false;
                            }
                            else {
                                // Append the SQL statement and parameters
                                strSqlCmd += string.Format("\r\n" +
                                    "                                UPDATE MailSent SET PathName = @NewPathName{0} WHERE MailID = @DocumentMailID{1}\r\n" +
                                    "                                UPDATE MailSentNotesT SET Note = @NewPathName{2} WHERE Note = @OldPathName{3} AND MailID = @DocumentMailID{4}                                                        \r\n" +
                                    "                                ", paramCount, paramCount, paramCount, paramCount, paramCount);
                                paramArray.Add(new SqlParameter(string.Format("@NewPathName{0}", paramCount), strResultPath));
                                paramArray.Add(new SqlParameter(string.Format("@OldPathName{0}", paramCount), docPath));
                                paramArray.Add(new SqlParameter(string.Format("@DocumentMailID{0}", paramCount), mailID));

                                paramCount++;
                            }
                        }
                    }

                    if (strSqlCmd.Length > 0 && paramArray.Count > 0) {
                        // All updates run in one transaction with XACT_ABORT on, so either every
                        // MailSent and note path changes or none does.
                        strSqlCmd = @"SET XACT_ABORT ON
                                            SET NOCOUNT ON
                                            BEGIN TRAN 
                                            " + strSqlCmd + @" 
                                            SET NOCOUNT OFF
                                            COMMIT TRAN";
                        c.ExecuteSql(strSqlCmd, paramArray.ToArray());
                    }
                }

                return true;
            }
            catch (Exception) {
                return false;
            }
        }
    }
}
