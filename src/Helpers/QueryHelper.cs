/*
 * Builds SQL statements for the patient, study, series and image tables together with their
 * OleDbParameter lists, pairing text and parameters in a KeyValuePair that a caller can apply to a
 * command. Placeholders are positional ? marks, which OLE DB binds by order, so each list must
 * follow the order of its ? marks; the parameter names are only labels. The Query variants leave
 * out the birth date, while the Command variants also write PATIENTBIR. The methods only build
 * values and never touch a database.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Web;

namespace FastPACSAdmin.Helpers
{
    public static class QueryHelper
    {
        /// <summary>
        /// With updatePatientID, the row keyed by oldID gets newID and the name. Without it, only
        /// the name changes and newID is ignored. In both cases oldID comes last because it fills
        /// the WHERE clause.
        /// </summary>
        public static KeyValuePair<string, List<OleDbParameter>> GeneratePatientUpdateQuery(string oldID, string newID, string patientName, bool updatePatientID)
        {
            if (updatePatientID)
                return new KeyValuePair<string, List<OleDbParameter>>("UPDATE DICOMPatients SET PATIENTID=?, PATIENTNAM=? WHERE PATIENTID=?",
                    new List<OleDbParameter>() { new OleDbParameter("NEWID", newID), new OleDbParameter("PATIENTNAM", patientName), new OleDbParameter("OLDID", oldID) });
            else
                return new KeyValuePair<string, List<OleDbParameter>>("UPDATE DICOMPatients SET PATIENTNAM=? WHERE PATIENTID=?",
                    new List<OleDbParameter>() { new OleDbParameter("PATIENTNAM", patientName), new OleDbParameter("OLDID", oldID) });
        }

        /// <summary>
        /// Same as GeneratePatientUpdateQuery, but also sets PATIENTBIR from patientDOB, passed
        /// exactly as the string given.
        /// </summary>
        public static KeyValuePair<string, List<OleDbParameter>> GeneratePatientUpdateCommand(string oldID, string newID, string patientName, string patientDOB, bool updatePatientID)
        {
            if (updatePatientID)
            {
                var commandText = "UPDATE DICOMPatients SET PATIENTID=?, PATIENTNAM=?,PATIENTBIR=? WHERE PATIENTID=?";
                var parameters = new List<OleDbParameter>()
                {
                    new OleDbParameter("NEWID", newID),
                    new OleDbParameter("PATIENTNAM", patientName),
                    new OleDbParameter("PATIENTBIR", patientDOB),
                    new OleDbParameter("OLDID", oldID),
                };
                return new KeyValuePair<string, List<OleDbParameter>>(commandText, parameters);
            }
            else
            {
                var commandText = "UPDATE DICOMPatients SET PATIENTNAM=?, PATIENTBIR=? WHERE PATIENTID=?";
                var parameters = new List<OleDbParameter>()
                {
                    new OleDbParameter("PATIENTNAM", patientName),
                    new OleDbParameter("PATIENTBIR", patientDOB),
                    new OleDbParameter("OLDID", oldID),
                };
                return new KeyValuePair<string, List<OleDbParameter>>(commandText, parameters);
            }
        }

        /// <summary>
        /// Copies the row of oldPatientID into a new row under newPatientID, keeping every other
        /// column. If no row matches, nothing is inserted; if several match, one copy is made for
        /// each.
        /// </summary>
        public static KeyValuePair<string, List<OleDbParameter>> GeneratePatientInsertQuery(string oldPatientID, string newPatientID)
        {
            return new KeyValuePair<string, List<OleDbParameter>>(@"INSERT INTO DICOMPatients
                                                    (PATIENTID,PATIENTNAM,PATIENTBIR,PATIENTSEX,ACCESSTIME,QTIMESTAMP,QFLAGS,QSPARE)
                                                    SELECT ?,PATIENTNAM,PATIENTBIR,PATIENTSEX,ACCESSTIME,QTIMESTAMP,QFLAGS,QSPARE
                                                    FROM DICOMPatients
                                                    WHERE PATIENTID=?",
                new List<OleDbParameter>() { new OleDbParameter("NEWID", newPatientID), new OleDbParameter("OLDID", oldPatientID) });
        }

        /// <summary>
        /// Like GeneratePatientInsertQuery, but the copy takes the new name and birth date instead
        /// of the old ones. The four parameters run new ID, name and birth date, then the old ID
        /// for the WHERE clause.
        /// </summary>
        public static KeyValuePair<string, List<OleDbParameter>> GeneratePatientInsertCommand(string oldPatientID, string newPatientID, string newPatientName, string newPatientDOB)
        {
            var commandText = @"INSERT INTO DICOMPatients
                                                    (PATIENTID,PATIENTNAM,PATIENTBIR,PATIENTSEX,ACCESSTIME,QTIMESTAMP,QFLAGS,QSPARE)
                                                    SELECT ?,?,?,PATIENTSEX,ACCESSTIME,QTIMESTAMP,QFLAGS,QSPARE
                                                    FROM DICOMPatients
                                                    WHERE PATIENTID=?";
            var parameters = new List<OleDbParameter>()
            {
                new OleDbParameter("NEWID", newPatientID),
                new OleDbParameter("PATIENTNAM", newPatientName),
                new OleDbParameter("PATIENTBIR", newPatientDOB),
                new OleDbParameter("OLDID", oldPatientID),
            };
            return new KeyValuePair<string, List<OleDbParameter>>(commandText, parameters);
        }

        /// <summary>
        /// Delegates to GeneratePatientDeleteCommand, so both return the same statement.
        /// </summary>
        public static KeyValuePair<string, List<OleDbParameter>> GeneratePatientDeleteQuery(string patientID)
        {
            return GeneratePatientDeleteCommand(patientID);
        }

        public static KeyValuePair<string, List<OleDbParameter>> GeneratePatientDeleteCommand(string patientID)
        {
            var commandText = "DELETE FROM DICOMPatients WHERE PATIENTID=?";
            var parameters = new List<OleDbParameter>()
            {
                new OleDbParameter("PATIENTID", patientID)
            };
            return new KeyValuePair<string, List<OleDbParameter>>(commandText, parameters);
        }

        /// <summary>
        /// Updates every DICOMStudies row whose STUDYINSTA equals StudyInstanceUID, copying
        /// description, referring physician, new patient ID and name from saveModel.
        /// </summary>
        public static KeyValuePair<string, List<OleDbParameter>> GenerateStudyUpdateQuery(Models.StudyUpdateModel saveModel, string StudyInstanceUID)
        {
            return new KeyValuePair<string, List<OleDbParameter>>("UPDATE DICOMStudies SET STUDYDESCR=?, REFERPHYSI=?, PATIENTID=?, PATIENTNAM=? WHERE STUDYINSTA=?",
                new List<OleDbParameter>() { new OleDbParameter("STUDYDESCR", saveModel.StudyDescription), new OleDbParameter("REFERPHYSI", saveModel.ReferPhysi),
                    new OleDbParameter("PATIENTID", saveModel.NewPatientID), new OleDbParameter("PATIENTNAM", saveModel.PatientName), new OleDbParameter("STUDYINSTA", StudyInstanceUID) });
        }

        /// <summary>
        /// Adds PATIENTBIR to the columns of GenerateStudyUpdateQuery. The six parameters follow
        /// the five SET columns, then the WHERE key.
        /// </summary>
        public static KeyValuePair<string, List<OleDbParameter>> GenerateStudyUpdateCommand(Models.StudyUpdateModel saveModel, string StudyInstanceUID)
        {
            var commandText = "UPDATE DICOMStudies SET STUDYDESCR=?, REFERPHYSI=?, PATIENTID=?, PATIENTNAM=?, PATIENTBIR=? WHERE STUDYINSTA=?";

            var parameters = new List<OleDbParameter>()
            {
                new OleDbParameter("STUDYDESCR", saveModel.StudyDescription),
                new OleDbParameter("REFERPHYSI", saveModel.ReferPhysi),
                new OleDbParameter("PATIENTID", saveModel.NewPatientID),
                new OleDbParameter("PATIENTNAM", saveModel.PatientName),
                new OleDbParameter("PATIENTBIR", saveModel.PatientDOB),
                new OleDbParameter("STUDYINSTA", saveModel.StudyInstanceUID),
            };

            return new KeyValuePair<string, List<OleDbParameter>>(commandText, parameters);
        }

        /// <summary>
        /// Changes only the name and birth date of the study rows and leaves the patient ID as it
        /// is.
        /// </summary>
        public static KeyValuePair<string, List<OleDbParameter>> GenerateStudyUpdateNameCommand(string PatientName, string PatientDOB, string StudyInstanceUID)
        {
            var commandText = "UPDATE DICOMStudies SET PATIENTNAM=?, PATIENTBIR=? WHERE STUDYINSTA=?";

            var parameters = new List<OleDbParameter>()
            {
                new OleDbParameter("PATIENTNAM", PatientName),
                new OleDbParameter("PATIENTBIR", PatientDOB),
                new OleDbParameter("STUDYINSTA", StudyInstanceUID),
            };

            return new KeyValuePair<string, List<OleDbParameter>>(commandText, parameters);
        }

        /// <summary>
        /// Series rows keep the patient ID in SERIESPAT, which receives saveModel.NewPatientID.
        /// Rows are matched by study UID, so every series of the study is updated.
        /// </summary>
        public static KeyValuePair<string, List<OleDbParameter>> GenerateSeriesUpdateQuery(Models.StudyUpdateModel saveModel, string StudyInstanceUID)
        {
            return new KeyValuePair<string, List<OleDbParameter>>("UPDATE DICOMSeries SET STUDYDESCR=?, SERIESPAT=?, PATIENTNAM=? WHERE STUDYINSTA=?",
                new List<OleDbParameter>() { new OleDbParameter("STUDYDESCR", saveModel.StudyDescription), new OleDbParameter("SERIESPAT", saveModel.NewPatientID),
                    new OleDbParameter("PATIENTNAM", saveModel.PatientName), new OleDbParameter("STUDYINSTA", StudyInstanceUID) });
        }

        /// <summary>
        /// Adds PATIENTBIR to the columns of GenerateSeriesUpdateQuery.
        /// </summary>
        public static KeyValuePair<string, List<OleDbParameter>> GenerateSeriesUpdateCommand(Models.StudyUpdateModel saveModel, string StudyInstanceUID)
        {
            var commandText = "UPDATE DICOMSeries SET STUDYDESCR=?, SERIESPAT=?, PATIENTNAM=?, PATIENTBIR=? WHERE STUDYINSTA=?";

            var parameters = new List<OleDbParameter>()
            {
                new OleDbParameter("STUDYDESCR", saveModel.StudyDescription),
                new OleDbParameter("SERIESPAT", saveModel.NewPatientID),
                new OleDbParameter("PATIENTNAM", saveModel.PatientName),
                new OleDbParameter("PATIENTBIR", saveModel.PatientDOB),
                new OleDbParameter("STUDYINSTA", saveModel.StudyInstanceUID),
            };

            return new KeyValuePair<string, List<OleDbParameter>>(commandText, parameters);
        }

        public static KeyValuePair<string, List<OleDbParameter>> GenerateSeriesUpdateNameCommand(string PatientName, string PatientDOB, string StudyInstanceUID)
        {
            var commandText = "UPDATE DICOMSeries SET PATIENTNAM=?, PATIENTBIR=? WHERE STUDYINSTA=?";

            var parameters = new List<OleDbParameter>()
            {
                new OleDbParameter("PATIENTNAM", PatientName),
                new OleDbParameter("PATIENTBIR", PatientDOB),
                new OleDbParameter("STUDYINSTA", StudyInstanceUID),
            };

            return new KeyValuePair<string, List<OleDbParameter>>(commandText, parameters);
        }

        /// <summary>
        /// Image rows hold the patient ID in IMAGEPAT and are matched by study UID, so all images
        /// of a study change together.
        /// </summary>
        public static KeyValuePair<string, List<OleDbParameter>> GenerateImagesUpdateQuery(Models.StudyUpdateModel saveModel, string StudyInstanceUID)
        {
            return new KeyValuePair<string, List<OleDbParameter>>("UPDATE DICOMImages SET STUDYDESCR=?, IMAGEPAT=?, PATIENTNAM=? WHERE STUDYINSTA=?",
                new List<OleDbParameter>() { new OleDbParameter("STUDYDESCR", saveModel.StudyDescription), new OleDbParameter("IMAGEPAT", saveModel.NewPatientID),
                    new OleDbParameter("PATIENTNAM", saveModel.PatientName), new OleDbParameter("STUDYINSTA", StudyInstanceUID) });
        }

        /// <summary>
        /// Adds PATIENTBIR to the columns of GenerateImagesUpdateQuery.
        /// </summary>
        public static KeyValuePair<string, List<OleDbParameter>> GenerateImagesUpdateCommand(Models.StudyUpdateModel saveModel, string StudyInstanceUID)
        {
            var commandText = "UPDATE DICOMImages SET STUDYDESCR=?, IMAGEPAT=?, PATIENTNAM=?, PATIENTBIR=? WHERE STUDYINSTA=?";

            var parameters = new List<OleDbParameter>()
            {
                new OleDbParameter("STUDYDESCR", saveModel.StudyDescription),
                new OleDbParameter("IMAGEPAT", saveModel.NewPatientID),
                new OleDbParameter("PATIENTNAM", saveModel.PatientName),
                new OleDbParameter("PATIENTBIR", saveModel.PatientDOB),
                new OleDbParameter("STUDYINSTA", saveModel.StudyInstanceUID),
            };

            return new KeyValuePair<string, List<OleDbParameter>>(commandText, parameters);
        }

        /// <summary>
        /// Changes only the name and birth date on the study's image rows.
        /// </summary>
        public static KeyValuePair<string, List<OleDbParameter>> GenerateImagesUpdateNameCommand(string PatientName, string PatientDOB, string StudyInstanceUID)
        {
            var commandText = "UPDATE DICOMImages SET PATIENTNAM=?, PATIENTBIR=? WHERE STUDYINSTA=?";

            var parameters = new List<OleDbParameter>()
            {
                new OleDbParameter("PATIENTNAM", PatientName),
                new OleDbParameter("PATIENTBIR", PatientDOB),
                new OleDbParameter("STUDYINSTA", StudyInstanceUID),
            };

            return new KeyValuePair<string, List<OleDbParameter>>(commandText, parameters);
        }

        /// <summary>
        /// Sets patient ID and name on DICOMSTUDY rows whose PATH equals the studyInstanceUID
        /// argument.
        /// </summary>
        public static KeyValuePair<string, List<OleDbParameter>> GenerateDIOStorageUpdateQuery(string patientID, string patientName, string studyInstanceUID)
        {
            return new KeyValuePair<string, List<OleDbParameter>>("UPDATE DICOMSTUDY SET PATIENTID=?, PATIENTNAME=? WHERE PATH=?;",
                new List<OleDbParameter>() { new OleDbParameter("PATIENTID", patientID), new OleDbParameter("PATIENTNAME", patientName), new OleDbParameter("PATH", studyInstanceUID) });
        }

        /// <summary>
        /// A null patientName drops both the PATIENTNAME column and its parameter, keeping text and
        /// list in step. With a name there are three parameters; without one there are two,
        /// PATIENTID then PATH. An empty string is not null, so it still sets the column.
        /// </summary>
        public static KeyValuePair<string, List<OleDbParameter>> GenerateDIOStorageUpdateCommand(string patientID, string patientName, string studyInstanceUID)
        {
            var commandText = patientName != null ?
                "UPDATE DICOMSTUDY SET PATIENTID=?, PATIENTNAME=? WHERE PATH=?;" :
                "UPDATE DICOMSTUDY SET PATIENTID=? WHERE PATH=?;";

            var parameters = new List<OleDbParameter>()
            {
                new OleDbParameter("PATIENTID", patientID)
            };
            if (patientName != null)
            {
                parameters.Add(new OleDbParameter("PATIENTNAME", patientName));
            }
            parameters.Add(new OleDbParameter("PATH", studyInstanceUID));

            return new KeyValuePair<string, List<OleDbParameter>>(commandText, parameters);
        }

        /// <summary>
        /// Changes only PATIENTNAME, with the name first and the PATH match second.
        /// </summary>
        public static KeyValuePair<string, List<OleDbParameter>> GenerateDIOStorageUpdateNameCommand(string patientName, string studyInstanceUID)
        {
            var commandText = "UPDATE DICOMSTUDY SET PATIENTNAME=? WHERE PATH=?;";
            var parameters = new List<OleDbParameter>()
            {
                new OleDbParameter("PATIENTNAME", patientName),
                new OleDbParameter("PATH", studyInstanceUID),
            };

            return new KeyValuePair<string, List<OleDbParameter>>(commandText, parameters);
        }

        /// <summary>
        /// Joins the table name and the where text with a space, unchanged. where must carry its
        /// own WHERE keyword; an empty where leaves a statement with no condition, which deletes
        /// every row of the table.
        /// </summary>
        public static string GenerateDeleteQuery(string tableName, string where)
        {
            return String.Format("DELETE FROM {0} {1}", tableName, where);
        }
    }
}
