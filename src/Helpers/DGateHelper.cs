/*
 * Edits and deletes DICOM studies across a Conquest archive and a DioStorage store. It does this
 * by running Conquest's dgate command-line tool, deleting DioStorage files and database rows
 * through OleDb, and restarting the DioStorage service. An edit removes the study's DioStorage
 * file, rewrites the study in Conquest, moves it back to DioStorage under the resulting patient ID
 * and then updates the database row. A change of patient ID is done by copying the series files,
 * stamping the new ID, deleting the study from Conquest and adding the copies back. Each dgate
 * call is one child process whose exit code decides success, and a failing step returns false
 * without undoing earlier steps.
 */
using Dicom;
using SimpleImpersonation;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Data.OleDb;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Transactions;

namespace FastPACSAdmin.Helpers
{
    public class DGateHelper
    {
        /// <summary>
        /// Collects the edited fields as tag/value pairs. The birth date is added only when given,
        /// in DICOM date form, so 5 March 1980 becomes "19800305". PatientID is always added, which
        /// EditStudyConquest needs because it reads that entry directly.
        /// </summary>
        public static bool EditStudy(string oldPatientId, string studyInstanceUID, IEnumerable<string> listSeriesUIDs, string newPatientId, string newPatientName, string newReferringPhysician, string newStudyDescription, DateTime? newDob)
        {
            IDictionary<DicomTag, string> values = new Dictionary<DicomTag, string>();
            values.Add(DicomTag.PatientName, newPatientName);
            values.Add(DicomTag.ReferringPhysicianName, newReferringPhysician);
            values.Add(DicomTag.StudyDescription, newStudyDescription);
            if (newDob.HasValue)
            {
                values.Add(DicomTag.PatientBirthDate, newDob.Value.ToString("yyyyMMdd"));
            }
            values.Add(DicomTag.PatientID, newPatientId);
            return EditStudy(oldPatientId, studyInstanceUID, listSeriesUIDs.ToArray(), values);
        }

        /// <summary>
        /// Any exception, including the ArgumentException for a value containing a double quote, is
        /// logged and turned into false.
        /// </summary>
        public static bool EditStudy(string oldPatientId, string studyInstanceUID, string[] listSeriesUIDs, IDictionary<DicomTag, string> newValues)
        {
            try
            {
                // The DioStorage copy is removed before Conquest is touched; if a later step fails
                // it stays removed.
                if(!DicomFileHelper.DeleteDioStorageDicomFile(studyInstanceUID))
                {
                    return false;
                }

                if (!EditStudyConquest(oldPatientId, studyInstanceUID, listSeriesUIDs, newValues))
                {
                    return false;
                }

                // The study is moved and its row updated under the new ID when one is given,
                // otherwise under the old one.
                string patientId = oldPatientId;
                if (newValues.Keys.Contains(DicomTag.PatientID))
                {
                    patientId = newValues[DicomTag.PatientID];
                }
                if (!PushStudyToDIOStorage(patientId, studyInstanceUID))
                {
                    return false;
                }

                // A null name is passed on when PatientName is not among the values.
                string newPatientName = null;
                if (newValues.Keys.Contains(DicomTag.PatientName))
                {
                    newPatientName = newValues[DicomTag.PatientName];
                }
                var updateValues = QueryHelper.GenerateDIOStorageUpdateCommand(patientId, newPatientName, studyInstanceUID);
                DBAccessHelper.ExecuteQueryWithParametersAccessDB(updateValues.Key, updateValues.Value);
                return true;
            }
            catch(Exception e)
            {
                LogHelper.Error("Error during modifications: "+e.Message, e);
                return false;
            }
        }

        /// <summary>
        /// Nothing here is caught, so exceptions reach the caller. The result depends only on the
        /// file delete and the dgate delete. The service restart's result is ignored.
        /// </summary>
        public static bool DeleteStudy(string patientId, string studyInstanceUID)
        {
            if (!DicomFileHelper.DeleteDioStorageDicomFile(studyInstanceUID))
            {
                return false;
            }

            // The row is matched on PATH equal to the study UID; a null UID is matched as an empty
            // string.
            DBAccessHelper.ExecuteQueryWithParametersAccessDB(
                QueryHelper.GenerateDeleteQuery("DICOMSTUDY", "WHERE PATH=?"),
                new List<OleDbParameter> { new OleDbParameter("@PATH", studyInstanceUID ?? string.Empty) });
           
            if(!RunDGateTool("--deletestudy:" + patientId + ":" + studyInstanceUID))
            {
                return false;
            }
            RefreshDioStorage();
            return true;
        }

        /// <summary>
        /// One dgate modifystudy call changes every tag except PatientID, for example
        /// "--modifystudy:P1,1.2.3,set 0010,0010 to "DOE^JOHN";". A new patient ID is instead
        /// applied by rewriting copies of the files below.
        /// </summary>
        public static bool EditStudyConquest(string oldPatientId, string studyInstanceUID, string[] listSeriesUIDs, IDictionary<DicomTag, string> newValues)
        {
            string arguments = "--modifystudy:" + oldPatientId + "," + studyInstanceUID;

            string values = GenerateScriptString(newValues
                .Where(x => x.Key != DicomTag.PatientID)
                .ToDictionary(i => i.Key, i => 
                i.Value));
            if (!RunDGateTool(arguments + "," + values))
            {
                return false;
            }

            // Only files in the old patient's folder named with a listed series UID followed by an
            // underscore are picked up. An empty series list means nothing is added back after the
            // delete.
            if (oldPatientId != newValues[DicomTag.PatientID])
            {
                string folderPath = Path.Combine(ConnectionStringHelper.GetConquestDicomRootFolder(), oldPatientId);
                var patterns = new string[listSeriesUIDs.Length];
                uint i = 0;

                foreach (string seriesInstanceUID in listSeriesUIDs)
                {
                    patterns[i++] = string.Format("{0}_*.dcm", seriesInstanceUID);
                }
                var files = patterns
                    .SelectMany(f => Directory.GetFiles(folderPath, f))
                    .ToArray();
                // Untouched copies go in a new GUID folder and edited copies in its tmp subfolder,
                // so both keep the original file names without clashing. Only the files are
                // deleted at the end; the folders remain.
                var tempPath = Path.GetTempPath();
                tempPath += Guid.NewGuid().ToString() + "\\";
                var fixedTempPath = tempPath+"tmp\\";
                Directory.CreateDirectory(fixedTempPath);
                List<string> filesToSend = new List<string>();
                List<string> filesToDelete = new List<string>();
                foreach(string fileName in files)
                {
                    var tempFileName = tempPath + Path.GetFileName(fileName);
                    File.Copy(fileName, tempFileName);
                    filesToDelete.Add(tempFileName);

                    var tmpFileName = fixedTempPath + Path.GetFileName(fileName);
                    // Edits are made on a temporary copy, so the archive's file only changes when
                    // the study is deleted and re-added. A null result returns false with the
                    // temporary files left in place.
                    DicomFile dicomFile = DicomFile.Open(tempFileName);
                    if (dicomFile == null)
                    {
                        return false;
                    }
                    dicomFile.Dataset.Add(DicomTag.PatientID, newValues[DicomTag.PatientID]);
                    dicomFile.Save(tmpFileName);
                    filesToSend.Add(tmpFileName);
                    filesToDelete.Add(tmpFileName);
                }
                // The old study is deleted only after every edited copy has been written.
                if (!RunDGateTool("--deletestudy:" + oldPatientId + ":" + studyInstanceUID))
                {
                    return false;
                }
                // The study is already deleted from the archive, so the copies are kept when they
                // cannot all be added again.
                if (!SendFiles(filesToSend))
                {
                    return false;
                }
                foreach (string fileToDelete in filesToDelete)
                {
                    File.Delete(fileToDelete);
                }
            }
            return true;
        }
  
        /// <summary>
        /// Each file is added with its own dgate call. The loop stops at the first failure, leaving
        /// the files before it already added.
        /// </summary>
        public static bool SendFiles(List<string> filesToSend)
        {
            foreach(string fileToSend in filesToSend)
            {
                if (!RunDGateTool("--addlocalfile:" + fileToSend))
                {
                    return false;
                }
            }
            return true;
        }

        #region Helper Methods
        /// <summary>
        /// Moves the study from the Conquest AE title to the DioStorage AE title, both read from
        /// app settings. The study is identified as "patientId:studyUID".
        /// </summary>
        public static bool PushStudyToDIOStorage(string patientId, string studyInstanceUID)
        {
            var conquestName = ConfigurationManager.AppSettings["ConquestAETitle"];
            var dioStorageName = ConfigurationManager.AppSettings["DioStorageAETitle"];
            if(!RunDGateTool("--movestudy:" + conquestName + "," + dioStorageName + "," + patientId + ":" + studyInstanceUID))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds one clause per entry, such as set 0010,0010 to "DOE^JOHN"; with group and element
        /// as four lowercase hex digits. A null value becomes "". An empty dictionary gives "". A
        /// double quote is rejected because it would end the quoted value early.
        /// </summary>
        private static string GenerateScriptString(IDictionary<DicomTag, string> values)
        {
            var result = "";
            foreach (var value in values)
            {
                string tag = string.Format("{0:x4},{1:x4}", value.Key.Group, value.Key.Element);
                string val = value.Value ?? string.Empty;
                if (val.IndexOf('"') >= 0)
                {
                    throw new ArgumentException("Value for tag " + tag + " must not contain a double quote.");
                }
                val = "\"" + val + "\"";
                result += "set " + tag + " to " + val + ";";
            }
            return result;
        }

        /// <summary>
        /// Starts dgate from the configured path and passes the whole argument string as one quoted
        /// argument. Success means exit code 0. Any standard output and error text is logged as an
        /// error, except for addlocalfile calls.
        /// </summary>
        private static bool RunDGateTool(string arguments)
        {
            var result = "";
            var p = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = ConnectionStringHelper.GetConquestDGatePath(),
                    Arguments = QuoteArgument(arguments),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
            p.Start();

            // Standard error is read while standard output is, so that neither pipe fills up and
            // blocks the tool.
            var error = p.StandardError.ReadToEndAsync();
            // Output is read line by line until the stream ends, which happens when the tool
            // closes it, before waiting for exit.
            while (!p.StandardOutput.EndOfStream)
            {
                string line = p.StandardOutput.ReadLine();
                result += line + Environment.NewLine;
            }
            result += error.Result;
            p.WaitForExit();
            var exitCode = p.ExitCode;
            p.Dispose();

            if (!string.IsNullOrWhiteSpace(result) && !arguments.Contains("--addlocalfile"))
            {
                LogHelper.Error("dgate with arguments: "+arguments+" result:"+result);
            }
            return exitCode == 0;
        }

        /// <summary>
        /// Quotes the string for Windows command-line parsing so it reaches dgate as a single
        /// argument. Backslashes stay literal unless they come before a quote. For example, a\"b
        /// becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\". Null becomes "".
        /// </summary>
        private static string QuoteArgument(string argument)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in argument ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes before an embedded quote are doubled plus one so the quote is kept
                // literally; before any other character they are copied as they are.
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // A trailing run of backslashes is doubled so it does not escape the closing quote.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
        #endregion
        #region Restart DioStorage Services
        /// <summary>
        /// The restart runs under the account named by the SysAdmin app settings, using an
        /// interactive logon. Any failure, including logon or timeout, is logged as a warning and
        /// gives false instead of throwing.
        /// </summary>
        private static bool RefreshDioStorage()
        {
            try
            {
                var domain = ConfigurationManager.AppSettings["SysAdminDomain"];
                var sysUsername = ConfigurationManager.AppSettings["SysAdminUsername"];
                var sysPassword = ConfigurationManager.AppSettings["SysAdminPassword"];

                using (Impersonation.LogonUser(domain, sysUsername, sysPassword, LogonType.Interactive))
                {
                    // restart the DioStorage services
                    RestartDioStorage();
                }
                return true;
            }
            catch(Exception e)
            {
                LogHelper.Warning("Could not restart Dio Storage because: " + e.Message);
                return false;
            }

        }

        /// <summary>
        /// Stops and then starts the service, waiting up to 5 seconds for each. WaitForStatus
        /// throws on timeout, which RefreshDioStorage catches. It returns true whenever no
        /// exception occurs.
        /// </summary>
        private static bool RestartDioStorage()
        {
            // get service
            ServiceController dioStorage = new ServiceController(ConfigurationManager.AppSettings["DioStorageServiceName"]);
            TimeSpan timeout = TimeSpan.FromMilliseconds(5000);
            
            // stop service
            if (dioStorage.Status.Equals(ServiceControllerStatus.Stopped) == false &&
                dioStorage.Status.Equals(ServiceControllerStatus.StopPending) == false)
            {
                dioStorage.Stop();
                dioStorage.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            
            // start service
            if (dioStorage.Status.Equals(ServiceControllerStatus.Running) == false &&
                dioStorage.Status.Equals(ServiceControllerStatus.StartPending) == false)
            {
                dioStorage.Start();
                dioStorage.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }

            return true;
        }

        #endregion



    }
}
