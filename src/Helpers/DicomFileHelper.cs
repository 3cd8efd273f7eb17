/*
 * Edits and deletes DICOM files in two on-disk layouts. In the first, a root holds one folder per
 * patient ID, and files are named by series UID, series number and instance number. In the second,
 * a root holds one folder per study UID, with one subfolder per series. Each public entry point
 * resolves its folder through CombineWithinRoot, finds files by wildcard or by directory listing,
 * loads them through DicomRepository, overwrites the requested tags and passes the whole batch to
 * one repository save or delete call. Overloads that take a single UID, an IEnumerable or loose
 * field values all lead into the string-array or dictionary forms, so changes in behaviour belong
 * there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dicom;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web;
using FastPACSAdmin.Models;
using FastPACSAdmin.DAL;

namespace FastPACSAdmin.Helpers
{
    /// <summary>
    /// Keeps no state of its own and asks ConnectionStringHelper for the root folder on every call.
    /// </summary>
    public static class DicomFileHelper
    {
        /// <summary>
        /// Wraps one series UID in an array; the string-array overload decides how the fields map
        /// to tags.
        /// </summary>
        public static bool ModifyConquestDicomFile(string oldPatientId, string seriesInstanceUID, string newPatientId, string newPatientName, string newReferringPhysician, string newStudyDescription, string newDoB)
        {
            return ModifyConquestDicomFile(oldPatientId, new[] { seriesInstanceUID }, newPatientId, newPatientName, newReferringPhysician, newStudyDescription, newDoB);
        }

        public static bool ModifyConquestDicomFile(string oldPatientId, IEnumerable<string> listSeriesInstanceUID, string newPatientId, string newPatientName, string newReferringPhysician, string newStudyDescription, string newDoB)
        {
            return ModifyConquestDicomFile(oldPatientId, listSeriesInstanceUID.ToArray(), newPatientId, newPatientName, newReferringPhysician, newStudyDescription, newDoB);
        }

        /// <summary>
        /// Builds the tag map from the loose fields. PatientID, PatientName, ReferringPhysicianName
        /// and StudyDescription are always added, even when their value is null. The birth date is
        /// added only when newDoB is not null, so passing null leaves each file's existing birth
        /// date untouched because SetValue is never called for that tag.
        /// </summary>
        public static bool ModifyConquestDicomFile(string oldPatientId, string[] listSeriesInstanceUID, string newPatientId, string newPatientName, string newReferringPhysician, string newStudyDescription, string newDoB)
        {
            IDictionary<DicomTag, string> dict = new Dictionary<DicomTag, string>();
            dict.Add(DicomTag.PatientID, newPatientId);
            dict.Add(DicomTag.PatientName, newPatientName);
            dict.Add(DicomTag.ReferringPhysicianName, newReferringPhysician);
            dict.Add(DicomTag.StudyDescription, newStudyDescription);
            if (newDoB != null)
                dict.Add(DicomTag.PatientBirthDate, newDoB);

            return ModifyConquestDicomFile(oldPatientId, listSeriesInstanceUID.ToArray(), dict);
        }

        public static bool ModifyConquestDicomFile(string oldPatientId, IEnumerable<string> listSeriesInstanceUID, IDictionary<DicomTag, string> newValues)
        {
            return ModifyConquestDicomFile(oldPatientId, listSeriesInstanceUID.ToArray(), newValues);
        }

        public static bool ModifyConquestDicomFile(string oldPatientId, string seriesInstanceUID, IDictionary<DicomTag, string> newValues)
        {
            return ModifyConquestDicomFile(oldPatientId, new[] { seriesInstanceUID }, newValues);
        }
        
        /// <summary>
        /// Loads every file of the listed series from the old patient's folder, applies every entry
        /// of newValues to each file and saves them as one batch. Patterns have the form
        /// "{uid}_*.dcm", so UID 1.2.3 matches 1.2.3_0001_000001.dcm. A UID listed twice yields its
        /// files twice. An empty list produces no files, and the save step then returns true.
        /// Directory.GetFiles throws if the patient folder does not exist.
        /// </summary>
        public static bool ModifyConquestDicomFile(string oldPatientId, string[] listSeriesInstanceUID, IDictionary<DicomTag, string> newValues)
        {
            var folderPath = CombineWithinRoot(ConnectionStringHelper.GetConquestDicomRootFolder(), oldPatientId);
           
            string[] seriesFilePatterns = new string[listSeriesInstanceUID.Length];
            int i = 0;
            foreach (var seriesInstanceUID in listSeriesInstanceUID)
            {
                seriesFilePatterns[i++] = string.Format("{0}_*.dcm", seriesInstanceUID);
            }
            // SelectMany joins the matches of each pattern in list order; the length of this array
            // fixes the size of dicomFileModels below.
            var filePaths = seriesFilePatterns.SelectMany(f => Directory.GetFiles(folderPath, f)).ToArray();

            var dicomFileModels = new DicomFileModel[filePaths.Length];
            i = 0;
            foreach (var path in filePaths)
            {
                var dicomFileModel = DicomRepository.GetDicomFile(path);

                foreach (var tag in newValues.Keys)
                {
                    dicomFileModel.SetValue(tag, newValues[tag]);
                }

                dicomFileModels[i++] = dicomFileModel;
            }

            // SaveConquestDicomFiles takes its target folder from the first model's PatientID. By
            // this point that is the new value whenever newValues contains PatientID, so a patient
            // ID change aims the batch at the new patient's folder, not the old one.
            return SaveConquestDicomFiles(dicomFileModels);
        }

        public static bool DeleteConquestDicomFile(string patientId, string seriesInstanceUID)
        {
            return DeleteConquestDicomFile(patientId, new[] { seriesInstanceUID });
        }

        public static bool DeleteConquestDicomFile(string patientId, IEnumerable<string> listSeriesInstanceUID)
        {
            return DeleteConquestDicomFile(patientId, listSeriesInstanceUID.ToArray());
        }

        /// <summary>
        /// Collects the files of each listed series in the patient folder with the same
        /// "{uid}_*.dcm" patterns as the modify path, deletes them in one repository call and
        /// returns that call's result. The patient folder itself is not removed here.
        /// </summary>
        public static bool DeleteConquestDicomFile(string patientId, string[] listSeriesInstanceUID)
        {
            var folderPath = CombineWithinRoot(ConnectionStringHelper.GetConquestDicomRootFolder(), patientId);

            string[] seriesFilePatterns = new string[listSeriesInstanceUID.Length];
            int i = 0;
            foreach (var seriesInstanceUID in listSeriesInstanceUID)
            {
                seriesFilePatterns[i++] = string.Format("{0}_*.dcm", seriesInstanceUID);
            }
            return DicomRepository.DeleteDicomFiles(seriesFilePatterns.SelectMany(f => Directory.GetFiles(folderPath, f)).ToArray(), true);
        }

        /// <summary>
        /// Returns the first file whose name starts with the series UID, series number and instance
        /// number joined by underscores, or null when none matches. The numbers are matched as
        /// text, so they must be padded the way SaveConquestDicomFile names files (four and six
        /// digits). Because of the trailing wildcard, instance "00001" would also match 000010 to
        /// 000019.
        /// </summary>
        public static DicomFileModel ReadConquestDicomFile(string patientId, string seriesInstanceId, string seriesNumber, string instanceNumber)
        {
            var folderPath = CombineWithinRoot(ConnectionStringHelper.GetConquestDicomRootFolder(), patientId);

            var fileName = string.Format("{0}_{1}_{2}*.dcm", seriesInstanceId, seriesNumber, instanceNumber);
            var files = Directory.GetFiles(folderPath, fileName);
            if (files == null || files.Length == 0)
                return null;

            return DicomRepository.GetDicomFile(files[0]);
        }

        /// <summary>
        /// Writes one model into the folder named by its own PatientID tag. The file name comes
        /// from outputFileName, then from the model's OriginalFileName, and otherwise is built from
        /// tags. For example, series UID 1.2.3, series number 7 and instance number 42 give
        /// 1.2.3_0007_000042.dcm.
        /// </summary>
        public static bool SaveConquestDicomFile(DicomFileModel dicomFileModel, string outputFileName = null)
        {
            var patientId = dicomFileModel.GetValue(DicomTag.PatientID);

            var folderPath = CombineWithinRoot(ConnectionStringHelper.GetConquestDicomRootFolder(), patientId);

            if (outputFileName == null)
                outputFileName = dicomFileModel.OriginalFileName;

            if (outputFileName == null)
            {
                var seriesInstanceUID = dicomFileModel.GetValue(DicomTag.SeriesInstanceUID);
                // D4 and D6 zero-pad to at least four and six digits; longer numbers are not cut,
                // so series 12345 stays 12345.
                var seriesNumberString = dicomFileModel.GetValue<int>(DicomTag.SeriesNumber).ToString("D4");
                var instanceNumberString = dicomFileModel.GetValue<int>(DicomTag.InstanceNumber).ToString("D6");
                outputFileName = string.Format("{0}_{1}_{2}.dcm", seriesInstanceUID, seriesNumberString, instanceNumberString);
            }

            return DicomRepository.SaveDicomFile(dicomFileModel, folderPath, outputFileName, true);
        }

        /// <summary>
        /// Saves a batch into one folder taken from the first model's PatientID. The other models'
        /// patient IDs are not checked, so a batch should hold files of a single patient. A null or
        /// empty array counts as nothing to do and returns true.
        /// </summary>
        public static bool SaveConquestDicomFiles(DicomFileModel[] dicomFileModels)
        {
            if (dicomFileModels == null || dicomFileModels.Length == 0)
                return true;

            var patientId = dicomFileModels[0].GetValue(DicomTag.PatientID);

            var folderPath = CombineWithinRoot(ConnectionStringHelper.GetConquestDicomRootFolder(), patientId);
            return DicomRepository.SaveDicomFiles(dicomFileModels, folderPath, true, true);
        }

        /// <summary>
        /// Deletes a model in two steps: first at the directory and name it was loaded from, then
        /// any file in its PatientID folder that matches the Conquest name built from its tags. The
        /// second step runs even if the first fails, and true is returned only when both succeed.
        /// The second step counts no match as success, so a file already removed by the first step
        /// does not turn the result false.
        /// </summary>
        public static bool DeleteConquestDicomFile(DicomFileModel dicomFileModel)
        {
            bool ret1 = DicomRepository.DeleteDicomFile(dicomFileModel.OriginalDirectoryName, dicomFileModel.OriginalFileName);

            var patientId = dicomFileModel.GetValue(DicomTag.PatientID);
            var seriesInstanceUID = dicomFileModel.GetValue(DicomTag.SeriesInstanceUID);
            var seriesNumberString = dicomFileModel.GetValue<int>(DicomTag.SeriesNumber).ToString("D4");
            var instanceNumberString = dicomFileModel.GetValue<int>(DicomTag.InstanceNumber).ToString("D6");
            bool ret2 = DeleteConquestDicomFile(patientId, seriesInstanceUID, seriesNumberString, instanceNumberString);

            return ret1 && ret2;
        }

        /// <summary>
        /// Finds files by the same prefix pattern as ReadConquestDicomFile but deletes every match.
        /// When nothing matches it returns true without calling the repository.
        /// </summary>
        public static bool DeleteConquestDicomFile(string patientId, string seriesInstanceId, string seriesNumber, string instanceNumber)
        {
            var folderPath = CombineWithinRoot(ConnectionStringHelper.GetConquestDicomRootFolder(), patientId);

            var fileName = string.Format("{0}_{1}_{2}*.dcm", seriesInstanceId, seriesNumber, instanceNumber);
            var files = Directory.GetFiles(folderPath, fileName);
            if (files == null || files.Length == 0)
                return true;

            return DicomRepository.DeleteDicomFiles(files, true);
        }


        /// <summary>
        /// Unlike the Conquest field overload, this always puts PatientBirthDate in the map, so a
        /// null newDob is passed to SetValue for every file.
        /// </summary>
        public static bool ModifyDioStorageDicomFile(string studyInstanceUID, string newPatientId, string newPatientName, string newReferringPhysician, string newStudyDescription, string newDob)
        {
            IDictionary<DicomTag, string> dict = new Dictionary<DicomTag, string>();
            dict.Add(DicomTag.PatientID, newPatientId);
            dict.Add(DicomTag.PatientName, newPatientName);
            dict.Add(DicomTag.ReferringPhysicianName, newReferringPhysician);
            dict.Add(DicomTag.StudyDescription, newStudyDescription);
            dict.Add(DicomTag.PatientBirthDate, newDob);

            return ModifyDioStorageDicomFile(studyInstanceUID, dict);
        }

        /// <summary>
        /// Rewrites every file in each series subfolder of the study folder in place: each model is
        /// saved back to the directory and name it was loaded from. Those targets travel in two
        /// lists kept index-aligned with dicomFileModels. Files lying directly in the study folder,
        /// outside any series subfolder, are not read. Directory.GetDirectories throws if the study
        /// folder is missing.
        /// </summary>
        public static bool ModifyDioStorageDicomFile(string studyInstanceUID, IDictionary<DicomTag, string> newValues)
        {
            var folderPath = CombineWithinRoot(ConnectionStringHelper.GetDioStorageDicomRootFolder(), studyInstanceUID);

            var seriesFolders = Directory.GetDirectories(folderPath);

            List<DicomFileModel> dicomFileModels = new List<DicomFileModel>();
            List<string> directoryPaths = new List<string>();
            List<string> filePaths = new List<string>();
            foreach (var seriesFolder in seriesFolders)
            {
                var dicomfilePaths = Directory.GetFiles(seriesFolder);
                foreach (var filePath in dicomfilePaths)
                {
                    var dicomFileModel = DicomRepository.GetDicomFile(filePath);
                    foreach (var tag in newValues.Keys)
                    {
                        dicomFileModel.SetValue(tag, newValues[tag]);
                    }

                    dicomFileModels.Add(dicomFileModel);
                    directoryPaths.Add(dicomFileModel.OriginalDirectoryName);
                    filePaths.Add(dicomFileModel.OriginalFileName);
                }
            }

            return DicomRepository.SaveDicomFiles(dicomFileModels.ToArray(), directoryPaths.ToArray(), filePaths.ToArray(), true, true);
        }

        public static bool DeleteDioStorageDicomFile(string studyInstanceUID)
        {
            return DeleteDioStorageDicomFile(new[] { studyInstanceUID });
        }

        public static bool DeleteDioStorageDicomFile(IEnumerable<string> listStudyInstanceUID)
        {
            return DeleteDioStorageDicomFile(listStudyInstanceUID.ToArray());
        }

        /// <summary>
        /// Gathers files from every existing study folder, both inside its series subfolders and at
        /// its top level, and deletes them in one call. It then asks the repository to remove the
        /// emptied study folders. The return value reflects only the file deletion; the result of
        /// the folder cleanup is not checked.
        /// </summary>
        public static bool DeleteDioStorageDicomFile(string[] listStudyInstanceUID)
        {
            List<string> studyFolders = new List<string>();
            List<string> dicomfilePaths = new List<string>();

            foreach (var studyInstanceUID in listStudyInstanceUID)
            {
                // CombineWithinRoot runs before the existence check, so a UID that resolves
                // outside the root throws even when no such folder exists.
                var folderPath = CombineWithinRoot(ConnectionStringHelper.GetDioStorageDicomRootFolder(), studyInstanceUID);
                // A study that is not stored has nothing to delete.
                if (!Directory.Exists(folderPath))
                    continue;
                studyFolders.Add(folderPath);


                var seriesFolders = Directory.GetDirectories(folderPath);
                foreach (var seriesFolder in seriesFolders)
                {
                    dicomfilePaths.AddRange(Directory.GetFiles(seriesFolder));
                }

                dicomfilePaths.AddRange(Directory.GetFiles(folderPath));
            }
            var ret = DicomRepository.DeleteDicomFiles(dicomfilePaths.ToArray(), true);
            // Runs only after the file deletion, once the folders' contents have been handed to
            // the repository; its outcome does not affect the return value.
            DicomRepository.DeleteEmptyFolders(studyFolders.ToArray(), true, true);
            return ret;
        }


        /// <summary>
        /// Wraps one series UID. The combined overloads change the listed series in the patient-ID
        /// layout and the whole study in the study-UID layout in a single save.
        /// </summary>
        public static bool ModifyDicomFile(string oldPatientId, string seriesInstanceUID, string studyInstanceUID, string newPatientId, string newPatientName, string newReferringPhysician, string newStudyDescription)
        {
            return ModifyDicomFile(oldPatientId, new[] { seriesInstanceUID }, studyInstanceUID, newPatientId, newPatientName, newReferringPhysician, newStudyDescription);
        }

        public static bool ModifyDicomFile(string oldPatientId, IEnumerable<string> listSeriesInstanceUID, string studyInstanceUID, string newPatientId, string newPatientName, string newReferringPhysician, string newStudyDescription)
        {
            return ModifyDicomFile(oldPatientId, listSeriesInstanceUID.ToArray(), studyInstanceUID, newPatientId, newPatientName, newReferringPhysician, newStudyDescription);
        }

        /// <summary>
        /// Maps the four loose fields to tags, nulls included. There is no birth date parameter, so
        /// this overload never changes birth dates.
        /// </summary>
        public static bool ModifyDicomFile(string oldPatientId, string[] listSeriesInstanceUID, string studyInstanceUID, string newPatientId, string newPatientName, string newReferringPhysician, string newStudyDescription)
        {
            IDictionary<DicomTag, string> dict = new Dictionary<DicomTag, string>();
            dict.Add(DicomTag.PatientID, newPatientId);
            dict.Add(DicomTag.PatientName, newPatientName);
            dict.Add(DicomTag.ReferringPhysicianName, newReferringPhysician);
            dict.Add(DicomTag.StudyDescription, newStudyDescription);

            return ModifyDicomFile(oldPatientId, listSeriesInstanceUID.ToArray(), studyInstanceUID, dict);
        }

        public static bool ModifyDicomFile(string oldPatientId, IEnumerable<string> listSeriesInstanceUID, string studyInstanceUID, IDictionary<DicomTag, string> newValues)
        {
            return ModifyDicomFile(oldPatientId, listSeriesInstanceUID.ToArray(), studyInstanceUID, newValues);
        }

        public static bool ModifyDicomFile(string oldPatientId, string seriesInstanceUID, string studyInstanceUID, IDictionary<DicomTag, string> newValues)
        {
            return ModifyDicomFile(oldPatientId, new[] { seriesInstanceUID }, studyInstanceUID, newValues);
        }

        /// <summary>
        /// Applies newValues to both copies of the data: the listed series from the old patient's
        /// folder, and every file in the study's series subfolders. All models, their target
        /// directories and their file names travel in three index-aligned lists, so the repository
        /// can write each file to its own place in one call.
        /// </summary>
        public static bool ModifyDicomFile(string oldPatientId, string[] listSeriesInstanceUID, string studyInstanceUID, IDictionary<DicomTag, string> newValues)
        {
            var folderPath1 = CombineWithinRoot(ConnectionStringHelper.GetConquestDicomRootFolder(), oldPatientId);

            string[] seriesFilePatterns = new string[listSeriesInstanceUID.Length];
            int i = 0;
            foreach (var seriesInstanceUID in listSeriesInstanceUID)
            {
                seriesFilePatterns[i++] = string.Format("{0}_*.dcm", seriesInstanceUID);
            }
            var filePath1 = seriesFilePatterns.SelectMany(f => Directory.GetFiles(folderPath1, f)).ToArray();

            List<DicomFileModel> dicomFileModels = new List<DicomFileModel>();
            List<string> directoryPaths = new List<string>();
            List<string> filePaths = new List<string>();
            foreach (var path in filePath1)
            {
                var dicomFileModel = DicomRepository.GetDicomFile(path);

                foreach (var tag in newValues.Keys)
                {
                    dicomFileModel.SetValue(tag, newValues[tag]);
                }
                // The target folder is read back after the edit, so when PatientID changes, a file
                // from folder A1 is aimed at folder B2 under its original file name.
                var patientId = dicomFileModel.GetValue(DicomTag.PatientID);
                var folderPath = CombineWithinRoot(ConnectionStringHelper.GetConquestDicomRootFolder(), patientId);

                dicomFileModels.Add(dicomFileModel);
                directoryPaths.Add(folderPath);
                filePaths.Add(dicomFileModel.OriginalFileName);
            }

            // Files in the study layout, by contrast, keep their original directory and name; this
            // folder must exist, or GetDirectories throws.
            var folderPath2 = CombineWithinRoot(ConnectionStringHelper.GetDioStorageDicomRootFolder(), studyInstanceUID);
            var seriesFolders = Directory.GetDirectories(folderPath2);
            foreach (var seriesFolder in seriesFolders)
            {
                var dicomfilePaths = Directory.GetFiles(seriesFolder);
                foreach (var filePath in dicomfilePaths)
                {
                    var dicomFileModel = DicomRepository.GetDicomFile(filePath);
                    foreach (var tag in newValues.Keys)
                    {
                        dicomFileModel.SetValue(tag, newValues[tag]);
                    }

                    dicomFileModels.Add(dicomFileModel);
                    directoryPaths.Add(dicomFileModel.OriginalDirectoryName);
                    filePaths.Add(dicomFileModel.OriginalFileName);
                }
            }


            return DicomRepository.SaveDicomFiles(dicomFileModels.ToArray(), directoryPaths.ToArray(), filePaths.ToArray(), true, true);
        }

        public static bool DeleteDicomFile(string patientId, IEnumerable<string> listSeriesInstanceUID, string studyInstanceUID)
        {
            return DeleteDicomFile(patientId, listSeriesInstanceUID.ToArray(), studyInstanceUID);
        }

        /// <summary>
        /// Deletes the listed series from the patient folder and all files in the study's series
        /// subfolders in one call, then asks the repository to remove both folders if they are
        /// empty. Unlike DeleteDioStorageDicomFile, this does not collect files lying directly in
        /// the study folder, and it checks neither folder for existence first. Only the result of
        /// the file deletion is returned.
        /// </summary>
        public static bool DeleteDicomFile(string patientId, string[] listSeriesInstanceUID, string studyInstanceUID)
        {
            List<string> dicomfilePaths = new List<string>();
            var folderPath1 = CombineWithinRoot(ConnectionStringHelper.GetConquestDicomRootFolder(), patientId);

            string[] seriesFilePatterns = new string[listSeriesInstanceUID.Length];
            int i = 0;
            foreach (var seriesInstanceUID in listSeriesInstanceUID)
            {
                seriesFilePatterns[i++] = string.Format("{0}_*.dcm", seriesInstanceUID);
            }
            dicomfilePaths.AddRange(seriesFilePatterns.SelectMany(f => Directory.GetFiles(folderPath1, f)));


            var folderPath2 = CombineWithinRoot(ConnectionStringHelper.GetDioStorageDicomRootFolder(), studyInstanceUID);
            var seriesFolders = Directory.GetDirectories(folderPath2);
            foreach (var seriesFolder in seriesFolders)
            {
                dicomfilePaths.AddRange(Directory.GetFiles(seriesFolder));
            }

            var ret = DicomRepository.DeleteDicomFiles(dicomfilePaths.ToArray(), true);
            DicomRepository.DeleteEmptyFolder(folderPath1, true, true);
            DicomRepository.DeleteEmptyFolder(folderPath2, true, true);
            return ret;
        }

        /// <summary>
        /// Joins a root and a single name and throws for any result that resolves outside the root.
        /// The root gets exactly one trailing separator so that a sibling folder cannot pass as a
        /// prefix: with root D:\dicom, name ..\dicom2 resolves to D:\dicom2, which does not start
        /// with D:\dicom\ and therefore throws. An absolute name, which Path.Combine returns
        /// unchanged, is caught the same way. An empty root means the current directory, and the
        /// comparison ignores case. The method returns the combined path, not the normalised full
        /// path.
        /// </summary>
        private static string CombineWithinRoot(string rootFolder, string name)
        {
            var folderPath = Path.Combine(rootFolder, name);
            var rootFullPath = Path.GetFullPath(string.IsNullOrEmpty(rootFolder) ? "." : rootFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(folderPath);
            if (!fullPath.StartsWith(rootFullPath, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Path is outside the DICOM root folder.", "name");
            return folderPath;
        }
    }
}
