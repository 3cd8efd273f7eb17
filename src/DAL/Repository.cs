/*
 * Reads patients, studies and series from the PACS database through DBAccessHelper, and edits or
 * deletes a study in one of two ways: by handing it to DGateHelper, or by running SQL directly and
 * then changing the DICOM files. The direct path pairs each statement it runs with an inverse
 * statement and replays those in reverse if a later step fails. Study UIDs leave GetAllStudies
 * with dots turned into dashes. The edit and delete methods take that dashed form, use it to find
 * the current study in GetAllStudies, and only then turn it back into dots for queries and
 * helpers. Login checks against a single in-memory user list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using FastPACSAdmin.Helpers;
using FastPACSAdmin.Models;

namespace FastPACSAdmin.DAL
{
    /// <summary>
    /// Stateless apart from the static user list, so every member is static and can be called in
    /// any order.
    /// </summary>
    public class Repository
    {
        #region User
        /// <summary>
        /// Static, so it is built once per application domain. The password comes from the
        /// AdminPassword app setting and is null when that key is absent.
        /// </summary>
        static List<User> users = new List<User>() { new User() { Username = "administrator", Role = "Admin", Password = System.Configuration.ConfigurationManager.AppSettings["AdminPassword"] } };

        /// <summary>
        /// Matches the username case-insensitively and the password exactly, and returns null when
        /// nothing matches. A null user.Username throws NullReferenceException from ToLower.
        /// </summary>
        public static User GetUserDetails(User user)
        {
            return users.Where(u => u.Username.ToLower() == user.Username.ToLower() && u.Password == user.Password).FirstOrDefault();
        }
        #endregion

        /// <summary>
        /// Doubles each single quote so the value fits inside a single-quoted SQL literal; for
        /// example O'Brien becomes O''Brien. Null stays null, and string.Format renders that as an
        /// empty string. All other characters, including % and _, pass through unchanged, so they
        /// still act as LIKE wildcards.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Loads every row of DICOMPatients with no filter, trimming each text column. An empty
        /// table gives an empty list.
        /// </summary>
        public static List<PatientModel> GetAllPatients()
        {
            List<PatientModel> results = new List<PatientModel>();

            DataTable patients = DBAccessHelper.GetDataQueryDBase("SELECT * FROM DICOMPatients");
            foreach (DataRow row in patients.Rows)
            {
                PatientModel patient = new PatientModel();
                patient.PatientID = row["patientid"].ToString().Trim();
                patient.PatientName = row["patientnam"].ToString().Trim();
                patient.PatientDOB = row["patientbir"].ToString().Trim();
                patient.PatientSex = row["patientsex"].ToString().Trim();
                patient.LastModified = row["accesstime"].ToString().Trim();
                // This overwrites the raw value set above with a yyyy-MM-dd date, for example
                // "19800131" becomes "1980-01-31". A non-blank value that is not a yyyyMMdd date
                // keeps its raw form.
                DateTime dob;
                patient.PatientDOB = string.IsNullOrWhiteSpace(row["patientbir"].ToString()) ? "" : DateTime.TryParseExact(row["patientbir"].ToString(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dob) ? dob.ToString("yyyy-MM-dd") : patient.PatientDOB;
                results.Add(patient);
            }

            return results;
        }

        /// <summary>
        /// With null searchParameters every study with a non-null STUDYINSTA is returned. Each
        /// filter that is set adds an AND clause. Text filters are lowercased on both sides and
        /// matched as substrings; for example PatientName "Smi" adds " AND LOWER(PATIENTNAM) LIKE
        /// '%smi%'".
        /// </summary>
        public static List<StudyModel> GetAllStudies(SearchModel searchParameters = null)
        {
            string whereCondition = "WHERE STUDYINSTA IS NOT NULL";
            if (searchParameters != null)
            {
                if (!string.IsNullOrWhiteSpace(searchParameters.PatientID))
                {
                    whereCondition += string.Format(" AND LOWER(PATIENTID) LIKE '%{0}%'", EscapeSql(searchParameters.PatientID.ToLower()));
                }
                if (!string.IsNullOrWhiteSpace(searchParameters.PatientName))
                {
                    whereCondition += string.Format(" AND LOWER(PATIENTNAM) LIKE '%{0}%'", EscapeSql(searchParameters.PatientName.ToLower()));
                }
                // A DOB equal to DateTime.MinValue counts as unset. Otherwise it is written as
                // yyyyMMdd, so 1980-01-31 becomes LIKE '%19800131%'.
                if (searchParameters.PatientDOB != null)
                {
                    if (searchParameters.PatientDOB > DateTime.MinValue)
                    {
                        whereCondition += string.Format(" AND LOWER(PATIENTBIR) LIKE '%{0}%'", ((DateTime)searchParameters.PatientDOB).ToString("yyyyMMdd"));
                    }
                }
                if (searchParameters.StudyDate != null)
                {
                    // Handled the same way as the DOB filter: MinValue is skipped, and any other
                    // date becomes a yyyyMMdd substring match.
                    if (searchParameters.StudyDate > DateTime.MinValue)
                    {
                        whereCondition += string.Format(" AND LOWER(STUDYDATE) LIKE '%{0}%'", ((DateTime)searchParameters.StudyDate).ToString("yyyyMMdd"));
                    }
                }
            }
            List<StudyModel> results = new List<StudyModel>();

            DataTable studies = DBAccessHelper.GetDataQueryDBase(string.Format("SELECT STUDYINSTA, STUDYDESCR, REFERPHYSI, PATIENTID, PATIENTNAM, PATIENTBIR, STUDYDATE FROM DICOMStudies {0}", whereCondition));
            foreach (DataRow row in studies.Rows)
            {
                StudyModel study = new StudyModel();
                // Each row is parsed inside its own try. A date that is not yyyyMMdd makes
                // ParseExact throw, which logs that row and skips it while the other rows are
                // still read. This differs from GetAllPatients, which keeps the raw DOB instead.
                try
                {
                    // Dots become dashes before trimming, so "1.2.840" becomes "1-2-840". Callers
                    // must pass this dashed form back to the edit and delete methods.
                    study.StudyInstanceUID = row["studyinsta"].ToString().Replace(".", "-").Trim();
                    study.StudyDescription = row["studydescr"].ToString().Trim();
                    study.ReferPhysi = row["referphysi"].ToString().Trim();
                    study.PatientID = row["patientid"].ToString().Trim();
                    study.PatientName = row["patientnam"].ToString().Trim();
                    study.PatientDOB = string.IsNullOrWhiteSpace(row["patientbir"].ToString()) ? "" : DateTime.ParseExact(row["patientbir"].ToString(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
                    study.StudyDate = string.IsNullOrWhiteSpace(row["studydate"].ToString()) ? "" : DateTime.ParseExact(row["studydate"].ToString(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");

                    // A row whose UID is empty after trimming is left out of the results.
                    if (!string.IsNullOrEmpty(study.StudyInstanceUID))
                    {
                        results.Add(study);
                    }
                }
                catch (Exception e)
                {
                    // Logs the two raw date columns, since these are what ParseExact rejects.
                    LogHelper.Error(row["patientbir"].ToString() + " " + row["studydate"].ToString() + " " + e.Message);
                }
            }

            return results;
        }

        /// <summary>
        /// Expects the dotted UID as stored in the table. Returns trimmed series UIDs, or an empty
        /// list when the study has none.
        /// </summary>
        public static List<string> GetAllSeries(string StudyInstanceUID)
        {
            List<string> results = new List<string>();

            DataTable series = DBAccessHelper.GetDataQueryDBase(string.Format("SELECT SERIESINST FROM DICOMSeries WHERE STUDYINSTA='{0}'", EscapeSql(StudyInstanceUID)));
            foreach (DataRow row in series.Rows)
            {
                results.Add(row["SERIESINST"].ToString().Trim());
            }

            return results;
        }

        /// <summary>
        /// Edits through DGateHelper instead of direct SQL, passing the study's current patient ID
        /// together with the new values. Returns "success" or an error message, and logs old
        /// against new in either case.
        /// </summary>
        public static string EditStudyDGate(StudyEditModel saveModel)
        {
            // Must run before the dash-to-dot conversion, because GetAllStudies returns dashed
            // UIDs. First throws InvalidOperationException when no study matches.
            StudyModel currentStudy = GetAllStudies().Where(x => x.StudyInstanceUID == saveModel.StudyInstanceUID).First();
            saveModel.StudyInstanceUID = saveModel.StudyInstanceUID.Replace("-", ".");
            List<string> Series = GetAllSeries(saveModel.StudyInstanceUID);
            // Builds the yyyy-MM-dd form only for the log entries. DGateHelper receives the
            // nullable DateTime itself.
            string newPatientsDOB = (saveModel.PatientDOB != null) ? ((System.DateTime)saveModel.PatientDOB).ToString("yyyy-MM-dd") : "";
            if (DGateHelper.EditStudy(currentStudy.PatientID, saveModel.StudyInstanceUID, Series, saveModel.PatientID, saveModel.PatientName, saveModel.ReferPhysi, saveModel.StudyDescription, saveModel.PatientDOB))
            {
                DicomLogHelper.LogModifyOperation(currentStudy.StudyInstanceUID, currentStudy.PatientID, currentStudy.PatientName, currentStudy.ReferPhysi, currentStudy.StudyDescription, currentStudy.PatientDOB, saveModel.PatientID, saveModel.PatientName, saveModel.ReferPhysi, saveModel.StudyDescription, newPatientsDOB);
                return "success";
            }
            else
            {
                DicomLogHelper.LogModifyOperationError(currentStudy.StudyInstanceUID, currentStudy.PatientID, currentStudy.PatientName, currentStudy.ReferPhysi, currentStudy.StudyDescription, currentStudy.PatientDOB, saveModel.PatientID, saveModel.PatientName, saveModel.ReferPhysi, saveModel.StudyDescription, newPatientsDOB);
                return "Error occured. Please, see log to find the cause of problem.";
            }
        }

        /// <summary>
        /// Updates patient, study, series and image rows in the PACS database, then rewrites the
        /// DICOM files, refreshes DIO storage and finally updates the Access database. Each SQL
        /// step records an inverse statement, and a file failure or an exception replays those in
        /// reverse order.
        /// </summary>
        public static string EditStudy(StudyEditModel saveModel)
        {
            // Declared outside the try so the catch block can replay whatever rollback statements
            // were collected before the failure.
            var Rollback = new KeyValuePair<string, List<System.Data.OleDb.OleDbParameter>>();
            var sqlStatement = new KeyValuePair<string, List<System.Data.OleDb.OleDbParameter>>();
            List<KeyValuePair<string, List<System.Data.OleDb.OleDbParameter>>> PACSQueriesForRollback = new List<KeyValuePair<string, List<System.Data.OleDb.OleDbParameter>>>();
            List<KeyValuePair<string, List<System.Data.OleDb.OleDbParameter>>> AccessDBQueriesForRollback = new List<KeyValuePair<string, List<System.Data.OleDb.OleDbParameter>>>();
            // Outside the try, so an unknown UID throws to the caller without logging or rollback.
            StudyModel currentStudy = GetAllStudies().Where(x => x.StudyInstanceUID == saveModel.StudyInstanceUID).First();

            try
            {
                // existingModel is null when the current patient ID has no DICOMPatients row.
                // Dereferencing it below then throws into the catch block.
                PatientModel existingModel = GetAllPatients().Where(x => x.PatientID == currentStudy.PatientID).FirstOrDefault();
                PatientModel newPatient = GetAllPatients().Where(x => x.PatientID == saveModel.PatientID).FirstOrDefault();
                // Other studies of the current patient decide whether that patient's row can be
                // renamed in place or must stay as it is.
                List<StudyModel> StudiesWithSamePatient = GetAllStudies().Where(x => x.PatientID == currentStudy.PatientID && x.StudyInstanceUID != currentStudy.StudyInstanceUID).ToList();

                saveModel.StudyInstanceUID = saveModel.StudyInstanceUID.Replace("-", ".");
                List<string> Series = GetAllSeries(saveModel.StudyInstanceUID);

                StudyUpdateModel SendModel = StudyUpdateModel.GenerateFromStudyModel(saveModel);
                SendModel.OldPatientID = existingModel.PatientID;
                StudyUpdateModel RollbackModel = StudyUpdateModel.GenerateFromStudyModel(StudyEdit.GenerateEditFromStudyModel(currentStudy));
                RollbackModel.OldPatientID = existingModel.PatientID;
                // Both flags stay false when the ID is unchanged, and also whenever the new ID
                // already exists. With no other studies and a new, unknown ID, the existing row is
                // renamed (UpdatePatientID). With other studies and a new, unknown ID, a new row
                // is inserted (InsertPatient) so that the old row still serves those studies.
                // RollbackModel copies the same flags.
                if (currentStudy.PatientID != saveModel.PatientID)
                {
                    if (StudiesWithSamePatient == null || StudiesWithSamePatient.Count == 0)
                    {
                        if (newPatient == null)
                        {
                            SendModel.InsertPatient = false;
                            SendModel.UpdatePatientID = true;
                            RollbackModel.InsertPatient = false;
                            RollbackModel.UpdatePatientID = true;
                        }
                        else
                        {
                            SendModel.InsertPatient = false;
                            SendModel.UpdatePatientID = false;
                            RollbackModel.InsertPatient = false;
                            RollbackModel.UpdatePatientID = false;
                        }
                    }
                    else
                    {
                        if (newPatient == null)
                        {
                            SendModel.InsertPatient = true;
                            SendModel.UpdatePatientID = true;
                            RollbackModel.InsertPatient = true;
                            RollbackModel.UpdatePatientID = true;
                        }
                        else
                        {
                            SendModel.InsertPatient = false;
                            SendModel.UpdatePatientID = false;
                            RollbackModel.InsertPatient = false;
                            RollbackModel.UpdatePatientID = false;
                        }
                    }
                }
                else
                {
                    SendModel.InsertPatient = false;
                    SendModel.UpdatePatientID = false;
                    RollbackModel.InsertPatient = false;
                    RollbackModel.UpdatePatientID = false;
                }

                PACSQueriesForRollback.Clear();
                AccessDBQueriesForRollback.Clear();

                #region Patients
                // Each statement runs before its rollback is added, so a statement that throws
                // leaves no inverse of itself to replay.
                if (SendModel.InsertPatient)
                {
                    sqlStatement = QueryHelper.GeneratePatientInsertCommand(SendModel.OldPatientID, SendModel.NewPatientID, SendModel.PatientName, SendModel.PatientDOB);
                    // Undoing an insert deletes the row under the new patient ID.
                    Rollback = QueryHelper.GeneratePatientDeleteCommand(SendModel.NewPatientID);
                    DBAccessHelper.ExecuteQueryWithParametersDBase(sqlStatement.Key, sqlStatement.Value);
                    PACSQueriesForRollback.Add(Rollback);
                }
                else
                {
                    sqlStatement = QueryHelper.GeneratePatientUpdateCommand(SendModel.OldPatientID, SendModel.NewPatientID, SendModel.PatientName, SendModel.PatientDOB, SendModel.UpdatePatientID);
                    // After a rename the row carries the new ID, so the rollback targets
                    // NewPatientID when UpdatePatientID is set and the old ID otherwise. It then
                    // writes back the values from RollbackModel.
                    Rollback = QueryHelper.GeneratePatientUpdateCommand(SendModel.UpdatePatientID ? SendModel.NewPatientID : RollbackModel.OldPatientID, RollbackModel.NewPatientID, RollbackModel.PatientName, RollbackModel.PatientDOB, SendModel.UpdatePatientID);
                    DBAccessHelper.ExecuteQueryWithParametersDBase(sqlStatement.Key, sqlStatement.Value);
                    PACSQueriesForRollback.Add(Rollback);
                }
                #endregion

                #region Study
                // Study, series and image updates are all keyed by the dotted UID, and each gets
                // an inverse built from RollbackModel.
                sqlStatement = QueryHelper.GenerateStudyUpdateCommand(SendModel, saveModel.StudyInstanceUID);
                Rollback = QueryHelper.GenerateStudyUpdateCommand(RollbackModel, saveModel.StudyInstanceUID);
                DBAccessHelper.ExecuteQueryWithParametersDBase(sqlStatement.Key, sqlStatement.Value);
                PACSQueriesForRollback.Add(Rollback);
                #endregion
                #region Series
                sqlStatement = QueryHelper.GenerateSeriesUpdateCommand(SendModel, saveModel.StudyInstanceUID);
                Rollback = QueryHelper.GenerateSeriesUpdateCommand(RollbackModel, saveModel.StudyInstanceUID);
                DBAccessHelper.ExecuteQueryWithParametersDBase(sqlStatement.Key, sqlStatement.Value);
                PACSQueriesForRollback.Add(Rollback);
                #endregion
                #region Images
                sqlStatement = QueryHelper.GenerateImagesUpdateCommand(SendModel, saveModel.StudyInstanceUID);
                Rollback = QueryHelper.GenerateImagesUpdateCommand(RollbackModel, saveModel.StudyInstanceUID);
                DBAccessHelper.ExecuteQueryWithParametersDBase(sqlStatement.Key, sqlStatement.Value);
                PACSQueriesForRollback.Add(Rollback);
                #endregion
                #region DICOMFILE

                // Files take the DOB as yyyyMMdd, or null when no DOB was given.
                string newDOB = (saveModel.PatientDOB != null) ? ((System.DateTime)saveModel.PatientDOB).ToString("yyyyMMdd") : null;

                // Files are located by the old patient ID and the series list, which was read
                // before any update.
                if (!DicomFileHelper.ModifyConquestDicomFile(existingModel.PatientID, Series, saveModel.PatientID, saveModel.PatientName, saveModel.ReferPhysi, saveModel.StudyDescription, newDOB))
                {
                    string result = "Error during file modifications. Please, see in log the cause of problem.";

                    // Reverse order undoes the last change first, so the patient row is restored
                    // after the study, series and image rows.
                    AccessDBQueriesForRollback.Reverse();
                    foreach (KeyValuePair<string, List<System.Data.OleDb.OleDbParameter>> statement in AccessDBQueriesForRollback)
                    {
                        DBAccessHelper.ExecuteQueryWithParametersAccessDB(statement.Key, statement.Value);
                    }

                    PACSQueriesForRollback.Reverse();
                    foreach (KeyValuePair<string, List<System.Data.OleDb.OleDbParameter>> statement in PACSQueriesForRollback)
                    {
                        DBAccessHelper.ExecuteQueryWithParametersDBase(statement.Key, statement.Value);
                    }
                    DicomLogHelper.LogModifyOperationError(currentStudy.StudyInstanceUID, currentStudy.PatientID, currentStudy.PatientName, currentStudy.ReferPhysi, currentStudy.StudyDescription, saveModel.PatientID, saveModel.PatientName, saveModel.ReferPhysi, saveModel.StudyDescription);

                    return result;
                }
                else
                {
                    // These steps run after the files have been changed, and a failure here
                    // returns an error without replaying any rollback statements.
                    if (!DicomFileHelper.DeleteDioStorageDicomFile(saveModel.StudyInstanceUID))
                    {
                        return "Error during file modifications. Please, see in log the cause of problem.";
                    }

                    if (!DGateHelper.PushStudyToDIOStorage(saveModel.PatientID, saveModel.StudyInstanceUID))
                    {
                        return "Error during send updated study to DIO STORAGE.";
                    }
                }
                #endregion

                #region Update on Access DB
                // The Access database is updated only after the study has been pushed to DIO
                // storage. Its rollback is recorded in the same way as the PACS statements.
                sqlStatement = QueryHelper.GenerateDIOStorageUpdateCommand(SendModel.NewPatientID, SendModel.PatientName, SendModel.StudyInstanceUID);
                Rollback = QueryHelper.GenerateDIOStorageUpdateCommand(RollbackModel.NewPatientID, RollbackModel.PatientName, RollbackModel.StudyInstanceUID);
                DBAccessHelper.ExecuteQueryWithParametersAccessDB(sqlStatement.Key, sqlStatement.Value);
                AccessDBQueriesForRollback.Add(Rollback);
                #endregion

                DicomLogHelper.LogModifyOperation(currentStudy.StudyInstanceUID, currentStudy.PatientID, currentStudy.PatientName, currentStudy.ReferPhysi, currentStudy.StudyDescription, saveModel.PatientID, saveModel.PatientName, saveModel.ReferPhysi, saveModel.StudyDescription);

                return "success";
            }
            catch (Exception ex)
            {
                // Catches any failure inside the try, logs it, replays the collected Access and
                // then PACS rollbacks in reverse order, and returns a generic message.
                string result = "Error during database modifications. Please, see in log the cause of problem.";

                LogHelper.Error(string.Format("Error during database modifications: {0}", ex.Message), ex);

                AccessDBQueriesForRollback.Reverse();
                foreach (KeyValuePair<string, List<System.Data.OleDb.OleDbParameter>> statement in AccessDBQueriesForRollback)
                {
                    DBAccessHelper.ExecuteQueryWithParametersAccessDB(statement.Key, statement.Value);
                }

                PACSQueriesForRollback.Reverse();
                foreach (KeyValuePair<string, List<System.Data.OleDb.OleDbParameter>> statement in PACSQueriesForRollback)
                {
                    DBAccessHelper.ExecuteQueryWithParametersDBase(statement.Key, statement.Value);
                }
                DicomLogHelper.LogModifyOperationError(currentStudy.StudyInstanceUID, currentStudy.PatientID, currentStudy.PatientName, currentStudy.ReferPhysi, currentStudy.StudyDescription, saveModel.PatientID, saveModel.PatientName, saveModel.ReferPhysi, saveModel.StudyDescription);

                return result;
            }
        }

        /// <summary>
        /// Deletes through DGateHelper using the study's patient ID and dotted UID, and logs the
        /// outcome. As in EditStudyDGate, the lookup must use the dashed UID, and First throws when
        /// nothing matches.
        /// </summary>
        public static string DeleteStudyDGate(string id)
        {
            StudyModel currentStudy = GetAllStudies().Where(x => x.StudyInstanceUID == id).First();
            id = id.Replace("-", ".");
            if (DGateHelper.DeleteStudy(currentStudy.PatientID, id))
            {
                DicomLogHelper.LogDeleteOperation(id, currentStudy.PatientID, currentStudy.PatientName, currentStudy.PatientDOB);
                return "success";
            }
            else
            {
                DicomLogHelper.LogDeleteOperationError(id, currentStudy.PatientID, currentStudy.PatientName, currentStudy.PatientDOB);
                return "Error occured. Please see log to detect cause of problem.";
            }
        }

        /// <summary>
        /// Deletes the study's rows from DICOMStudies, DICOMSeries and DICOMImages, and its
        /// DICOMSTUDY row in the Access database, then deletes the files. A file failure or an
        /// exception replays the saved rollback statements in reverse for each database.
        /// </summary>
        public static string DeleteStudy(string id)
        {
            List<string> rollBackPACS = new List<string>();
            List<string> rollBackAccessDB = new List<string>();

            StudyModel currentStudy = GetAllStudies().Where(x => x.StudyInstanceUID == id).First();
            id = id.Replace("-", ".");
            try
            {
                // Read before the DICOMSeries rows are deleted, because the file deletion needs
                // this list and the query would come back empty afterwards.
                List<string> Series = GetAllSeries(id);
                List<string> DeleteCommands = new List<string>();

                // The rollback statements are generated before the matching delete, so they are
                // built from rows that still exist.
                DeleteCommands = DBAccessHelper.GenerateRollbackDeleteQueryDBase("DICOMStudies", string.Format("WHERE STUDYINSTA='{0}'", EscapeSql(id)));
                DBAccessHelper.ExecuteQueryDBase(QueryHelper.GenerateDeleteQuery("DICOMStudies", string.Format("WHERE STUDYINSTA='{0}'", EscapeSql(id))));
                rollBackPACS.AddRange(DeleteCommands);

                DeleteCommands = DBAccessHelper.GenerateRollbackDeleteQueryDBase("DICOMSeries", string.Format("WHERE STUDYINSTA='{0}'", EscapeSql(id)));
                DBAccessHelper.ExecuteQueryDBase(QueryHelper.GenerateDeleteQuery("DICOMSeries", string.Format("WHERE STUDYINSTA='{0}'", EscapeSql(id))));
                rollBackPACS.AddRange(DeleteCommands);

                DeleteCommands = DBAccessHelper.GenerateRollbackDeleteQueryDBase("DICOMImages", string.Format("WHERE STUDYINSTA='{0}'", EscapeSql(id)));
                DBAccessHelper.ExecuteQueryDBase(QueryHelper.GenerateDeleteQuery("DICOMImages", string.Format("WHERE STUDYINSTA='{0}'", EscapeSql(id))));
                rollBackPACS.AddRange(DeleteCommands);

                // In the Access database the study is matched on PATH equal to the dotted UID.
                DeleteCommands = DBAccessHelper.GenerateRollbackDeleteQueryAccess("DICOMSTUDY", string.Format("WHERE PATH='{0}'", EscapeSql(id)));
                DBAccessHelper.ExecuteQueryAccessDB(QueryHelper.GenerateDeleteQuery("DICOMSTUDY", string.Format("WHERE PATH='{0}'", EscapeSql(id))));
                rollBackAccessDB.AddRange(DeleteCommands);

                // DeleteDicomFile receives the patient ID found before deletion along with the
                // series list read earlier.
                if (!DicomFileHelper.DeleteDicomFile(currentStudy.PatientID, Series, id))
                {
                    rollBackPACS.Reverse();
                    foreach (string rollback in rollBackPACS)
                    {
                        DBAccessHelper.ExecuteQueryDBase(rollback);
                    }

                    rollBackAccessDB.Reverse();
                    foreach (string rollback in rollBackAccessDB)
                    {
                        DBAccessHelper.ExecuteQueryAccessDB(rollback);
                    }
                    DicomLogHelper.LogDeleteOperationError(id, currentStudy.PatientID, currentStudy.PatientName);
                    return "Error occured: Files not deleted";
                }
                else
                {
                    DicomLogHelper.LogDeleteOperation(id, currentStudy.PatientID, currentStudy.PatientName);
                }
            }
            catch (Exception ex)
            {
                // Replays PACS rollbacks before Access ones here, which is the reverse of the
                // order EditStudy uses. The exception message is appended to the returned text.
                rollBackPACS.Reverse();
                foreach (string rollback in rollBackPACS)
                {
                    DBAccessHelper.ExecuteQueryDBase(rollback);
                }

                rollBackAccessDB.Reverse();
                foreach (string rollback in rollBackAccessDB)
                {
                    DBAccessHelper.ExecuteQueryAccessDB(rollback);
                }
                DicomLogHelper.LogDeleteOperationError(id, currentStudy.PatientID, currentStudy.PatientName);
                return "Error occured: " + ex.Message;
            }

            // Reached only when every delete and the file deletion succeeded.
            return "success";
        }
    }
}
