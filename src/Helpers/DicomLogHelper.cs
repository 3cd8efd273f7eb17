/*
 * Formats audit messages for study modifications and deletions and writes them through LogHelper:
 * at Info level for completed operations and at Error level for failed ones. A modify message
 * starts with a header naming the study and its old patient ID and name. It then adds one line for
 * each field whose old and new values differ. Each Obsolete overload either forwards to its newer
 * form or repeats its text without the birth date.
 */
using FastPACSAdmin.Models;
using log4net;
using System;
using System.Linq;
using System.Text;

namespace FastPACSAdmin.Helpers
{
    public class DicomLogHelper
    {
        /// <summary>
        /// Forwards with null for both birth dates; because null equals null, the PatientBirthDate
        /// line never appears.
        /// </summary>
        [Obsolete]
        public static void LogModifyOperation(string studyInstanceUID
                    , string oldPatientID, string oldPatientName
                    , string oldReferringPhysician, string oldStudyDescription
                    , string newPatientID, string newPatientName
                    , string newReferringPhysician, string newStudyDescription)
        {
            LogModifyOperation(studyInstanceUID
                             , oldPatientID, oldPatientName
                             , oldReferringPhysician, oldStudyDescription
                             , null
                             , newPatientID, newPatientName
                             , newReferringPhysician, newStudyDescription
                             , null);
        }

        /// <summary>
        /// Fields are compared with string equality, which is ordinal and case-sensitive, so a
        /// change from "smith" to "Smith" is logged, and so is a change from null to an empty
        /// string; nulls print as empty quotes. Changed lines follow a fixed order: PatientID,
        /// PatientName, PatientBirthDate, ReferringPhysician, StudyDescription. For example, old ID
        /// P1 and new ID P2 with nothing else changed give the header, a newline, and - changed
        /// PatientID from 'P1' to 'P2'. When nothing changed, only the header is logged, ending in
        /// a colon and a space.
        /// </summary>
        public static void LogModifyOperation(string studyInstanceUID
                , string oldPatientID, string oldPatientName
                , string oldReferringPhysician, string oldStudyDescription
                , string oldDoB
                , string newPatientID, string newPatientName
                , string newReferringPhysician, string newStudyDescription
                , string newDoB)
        {
            var sb = new StringBuilder();
            sb.Append(string.Format("Modified study with StudyInstanceUID = '{0}', PatientID = '{1}', PatientName = '{2}': ", studyInstanceUID, oldPatientID, oldPatientName));
            if (newPatientID != oldPatientID)
            {
                sb.Append(Environment.NewLine);
                sb.Append(string.Format("- changed {0} from '{1}' to '{2}'", "PatientID", oldPatientID, newPatientID));
            }
            if (newPatientName != oldPatientName)
            {
                sb.Append(Environment.NewLine);
                sb.Append(string.Format("- changed {0} from '{1}' to '{2}'", "PatientName", oldPatientName, newPatientName));
            }
            if (newDoB != oldDoB)
            {
                sb.Append(Environment.NewLine);
                sb.Append(string.Format("- changed {0} from '{1}' to '{2}'", "PatientBirthDate", oldDoB, newDoB));
            }
            if (newReferringPhysician != oldReferringPhysician)
            {
                sb.Append(Environment.NewLine);
                sb.Append(string.Format("- changed {0} from '{1}' to '{2}'", "ReferringPhysician", oldReferringPhysician, newReferringPhysician));
            }
            if (newStudyDescription != oldStudyDescription)
            {
                sb.Append(Environment.NewLine);
                sb.Append(string.Format("- changed {0} from '{1}' to '{2}'", "StudyDescription", oldStudyDescription, newStudyDescription));
            }
            LogHelper.Info(sb.ToString());
        }

        /// <summary>
        /// Same message as the four-argument overload without the birth date. It has its own body
        /// instead of forwarding, so any wording change must be made in both places.
        /// </summary>
        [Obsolete]
        public static void LogDeleteOperation(string studyInstanceUID
            , string patientID, string patientName)
        {
            var sb = new StringBuilder();
            sb.Append(string.Format("Deleted study with StudyInstanceUID = '{0}', PatientID = '{1}', PatientName = '{2}'", studyInstanceUID, patientID, patientName));
            LogHelper.Info(sb.ToString());
        }

        /// <summary>
        /// A null birth date prints as empty quotes.
        /// </summary>
        public static void LogDeleteOperation(string studyInstanceUID
            , string patientID, string patientName, string patientDoB)
        {
            var sb = new StringBuilder();
            sb.Append(string.Format("Deleted study with StudyInstanceUID = '{0}', PatientID = '{1}', PatientName = '{2}', PatientBirthDate = '{3}'", studyInstanceUID, patientID, patientName, patientDoB));
            LogHelper.Info(sb.ToString());
        }

        /// <summary>
        /// Forwards with null for both birth dates, so the PatientBirthDate line never appears in
        /// the error message either.
        /// </summary>
        [Obsolete]
        public static void LogModifyOperationError(string studyInstanceUID
                    , string oldPatientID, string oldPatientName
                    , string oldReferringPhysician, string oldStudyDescription
                    , string newPatientID, string newPatientName
                    , string newReferringPhysician, string newStudyDescription)
        {
            LogModifyOperationError(studyInstanceUID
                                  , oldPatientID, oldPatientName
                                  , oldReferringPhysician, oldStudyDescription
                                  , null
                                  , newPatientID, newPatientName
                                  , newReferringPhysician, newStudyDescription
                                  , null);
        }

        /// <summary>
        /// Builds the same change list as LogModifyOperation but logs at Error level. Its header
        /// leaves the study UID, patient ID and patient name unquoted, unlike the success message,
        /// so anything that parses both must allow for the difference.
        /// </summary>
        public static void LogModifyOperationError(string studyInstanceUID
            , string oldPatientID, string oldPatientName
            , string oldReferringPhysician, string oldStudyDescription
            , string oldDoB
            , string newPatientID, string newPatientName
            , string newReferringPhysician, string newStudyDescription
            , string newDoB)
        {
            var sb = new StringBuilder();
            sb.Append(string.Format("Failed to modify study with StudyInstanceUID = {0}, PatientID = {1}, PatientName = {2}: ", studyInstanceUID, oldPatientID, oldPatientName));
            if (newPatientID != oldPatientID)
            {
                sb.Append(Environment.NewLine);
                sb.Append(string.Format("- changed {0} from '{1}' to '{2}'", "PatientID", oldPatientID, newPatientID));
            }
            if (newPatientName != oldPatientName)
            {
                sb.Append(Environment.NewLine);
                sb.Append(string.Format("- changed {0} from '{1}' to '{2}'", "PatientName", oldPatientName, newPatientName));
            }
            if (newDoB != oldDoB)
            {
                sb.Append(Environment.NewLine);
                sb.Append(string.Format("- changed {0} from '{1}' to '{2}'", "PatientBirthDate", oldDoB, newDoB));
            }
            if (newReferringPhysician != oldReferringPhysician)
            {
                sb.Append(Environment.NewLine);
                sb.Append(string.Format("- changed {0} from '{1}' to '{2}'", "ReferringPhysician", oldReferringPhysician, newReferringPhysician));
            }
            if (newStudyDescription != oldStudyDescription)
            {
                sb.Append(Environment.NewLine);
                sb.Append(string.Format("- changed {0} from '{1}' to '{2}'", "StudyDescription", oldStudyDescription, newStudyDescription));
            }
            LogHelper.Error(sb.ToString());
        }

        /// <summary>
        /// Error-level counterpart of the obsolete three-argument delete message, with its own copy
        /// of the text.
        /// </summary>
        [Obsolete]
        public static void LogDeleteOperationError(string studyInstanceUID
            , string patientID, string patientName)
        {
            var sb = new StringBuilder();
            sb.Append(string.Format("Failed to delete study with StudyInstanceUID = '{0}', PatientID = '{1}', PatientName = '{2}'", studyInstanceUID, patientID, patientName));
            LogHelper.Error(sb.ToString());
        }

        /// <summary>
        /// Error-level twin of the four-argument LogDeleteOperation; the only difference in the
        /// text is the "Failed to delete" wording.
        /// </summary>
        public static void LogDeleteOperationError(string studyInstanceUID
            , string patientID, string patientName, string patientDoB)
        {
            var sb = new StringBuilder();
            sb.Append(string.Format("Failed to delete study with StudyInstanceUID = '{0}', PatientID = '{1}', PatientName = '{2}', PatientBirthDate = '{3}'", studyInstanceUID, patientID, patientName, patientDoB));
            LogHelper.Error(sb.ToString());
        }
    }
}
