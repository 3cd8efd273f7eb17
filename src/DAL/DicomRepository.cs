/*
 * Reads DICOM files into DicomFileModel objects, writes models back to disk, and deletes files and
 * empty folders. Failures are logged through LogHelper and reported as null or false rather than
 * thrown. Batch methods can run inside a TransactionScope with a TxFileManager, so a failure
 * part-way undoes the file changes already made. Otherwise they loop without a transaction, and
 * each file succeeds or fails on its own. Saves replace a target by writing to a tmp subfolder
 * first, and when a model was loaded from a different folder (as IsOtherFolder decides), its
 * source file is removed afterwards, so the save acts as a move.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;

using Dicom;

using ChinhDo.Transactions;
using System.Transactions;
using FastPACSAdmin.Helpers;
using FastPACSAdmin.Models;

namespace FastPACSAdmin.DAL
{
    /// <summary>
    /// Has only static methods and no state, so calls are independent and each batch method builds
    /// its own TxFileManager.
    /// </summary>
    public class DicomRepository
    {
        #region For editing

        /// <summary>
        /// Opens the file with the Dicom library and wraps it in a model. Any exception, such as a
        /// missing file or data that cannot be parsed, is logged and becomes null, so callers check
        /// for null instead of catching.
        /// </summary>
        public static DicomFileModel GetDicomFile(string filePath)
        {
            try
            {
                var dicomFile = DicomFile.Open(filePath);

                if (dicomFile == null)
                    return null;

                return new DicomFileModel(dicomFile);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message, ex);
                return null;
            }
        }

        #endregion

        #region For saving

        #region On top of one file level

        /// <summary>
        /// Writes the model to folderPath\fileName by saving it to folderPath\tmp\fileName first
        /// and then replacing the target, so the old file is removed only after the new one is
        /// fully written. Returns false on the first exception; steps already done are not undone,
        /// and the tmp folder is left in place.
        /// </summary>
        public static bool SaveDicomFile(DicomFileModel dicomFileModel, string folderPath, string fileName, bool shouldCleanUpOriginalFile = true)
        {
            try
            {
                var originalFilePath = Path.Combine(folderPath, fileName);
                var newFolderPath = Path.Combine(folderPath, "tmp");
                var newFilePath = Path.Combine(newFolderPath, fileName);

                // CreateDirectory also creates any missing parents, so a brand-new folderPath
                // needs no prior setup.
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                if (!Directory.Exists(newFolderPath))
                {
                    Directory.CreateDirectory(newFolderPath);
                }

                var dicomFile = new DicomFile(dicomFileModel.DicomDataset);
                dicomFile.Save(newFilePath);

                // File.Delete does nothing when the target does not exist yet, so first saves and
                // overwrites share this path. The delete is needed because File.Move throws if the
                // destination already exists.
                File.Delete(originalFilePath);
                File.Move(newFilePath, originalFilePath);

                // Example: a model read from C:\in\a.dcm and saved as a.dcm to C:\out leaves
                // C:\out\a.dcm and removes C:\in\a.dcm. Saved back to C:\in, nothing extra is
                // deleted because IsOtherFolder returns false.
                if (shouldCleanUpOriginalFile && IsOtherFolder(folderPath, dicomFileModel))
                {
                    File.Delete(Path.Combine(dicomFileModel.OriginalDirectoryName, dicomFileModel.OriginalFileName));
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Saves every model into one folder, named after its original file name. With rollback on,
        /// all writes and deletions share one transaction. Without it, each model goes through
        /// SaveDicomFile, later models are still tried after a failure, and the result is true only
        /// if every save succeeded.
        /// </summary>
        public static bool SaveDicomFiles(DicomFileModel[] dicomFileModels, string folderPath, bool shouldCleanUpOriginalFile = true, bool shouldRollbackOnFailure = true)
        {
            try
            {
                if (shouldRollbackOnFailure)
                {
                    var fileMgr = new TxFileManager();
                    // TxFileManager operations enlist in this ambient transaction. Leaving the
                    // using block without reaching Complete, as when any step throws, rolls back
                    // the folder creation, overwrites and deletions done so far.
                    using (var scope = new TransactionScope())
                    {
                        if (!fileMgr.DirectoryExists(folderPath))
                        {
                            fileMgr.CreateDirectory(folderPath);
                        }
                        foreach (var dicomFileModel in dicomFileModels)
                        {
                            // filename
                            var fileName = dicomFileModel.OriginalFileName;
                            // Models not read from a file get a name built from their tags:
                            // SeriesInstanceUID 1.2.3, SeriesNumber 5 and InstanceNumber 12 give
                            // 1.2.3_0005_000012.dcm, with the numbers zero-padded to four and six
                            // digits.
                            if (fileName == null)
                            {
                                var seriesUID = dicomFileModel.GetValue(DicomTag.SeriesInstanceUID);
                                var seriesIndex = dicomFileModel.GetValue<int>(DicomTag.SeriesNumber).ToString("D4");
                                var instanceIndex = dicomFileModel.GetValue<int>(DicomTag.InstanceNumber).ToString("D6");
                                fileName = String.Format("{0}_{1}_{2}.dcm", seriesUID, seriesIndex, instanceIndex);
                            }

                            // save
                            var filePath = Path.Combine(folderPath, fileName);
                            // Snapshot records the target's current state before it is
                            // overwritten, so a rollback can restore it.
                            fileMgr.Snapshot(filePath);
                            // Unlike SaveDicomFile, this branch writes straight to the target
                            // without the tmp folder; the snapshot is what protects the previous
                            // contents.
                            var dicomFile = new DicomFile(dicomFileModel.DicomDataset);
                            dicomFile.Save(filePath);
                            
                            // clean up
                            if (shouldCleanUpOriginalFile && IsOtherFolder(folderPath, dicomFileModel))
                            {
                                var originalFilePath = Path.Combine(dicomFileModel.OriginalDirectoryName, dicomFileModel.OriginalFileName);
                                fileMgr.Delete(originalFilePath);
                            }
                        }

                        // Reached only when every model was saved. An empty array commits with at
                        // most the folder created.
                        scope.Complete();
                    }
                }
                else
                {
                    bool isOK = true;
                    foreach (var dicomFileModel in dicomFileModels)
                    {
                        // filename
                        var fileName = dicomFileModel.OriginalFileName;
                        if (fileName == null)
                        {
                            var seriesUID = dicomFileModel.GetValue(DicomTag.SeriesInstanceUID);
                            var seriesIndex = dicomFileModel.GetValue<int>(DicomTag.SeriesNumber).ToString("D4");
                            var instanceIndex = dicomFileModel.GetValue<int>(DicomTag.InstanceNumber).ToString("D6");
                            fileName = String.Format("{0}_{1}_{2}.dcm", seriesUID, seriesIndex, instanceIndex);
                        }

                        // save
                        isOK &= SaveDicomFile(dicomFileModel, folderPath, fileName, shouldCleanUpOriginalFile);
                    }
                    // Returns here, so the closing return true only serves the transactional
                    // branch.
                    return isOK;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message, ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works like the overload above, except that model i goes to folderPaths[i]\fileNames[i],
        /// so the three arrays are read in step by one index. Each target gets its own tmp
        /// subfolder and is replaced through it, as in SaveDicomFile.
        /// </summary>
        public static bool SaveDicomFiles(DicomFileModel[] dicomFileModels, string[] folderPaths, string[] fileNames, bool shouldCleanUpOriginalFile = true, bool shouldRollbackOnFailure = true)
        {
            try
            {
                if (shouldRollbackOnFailure)
                {
                    var fileMgr = new TxFileManager();
                    using (var scope = new TransactionScope())
                    {
                        int index = 0;

                        foreach (var dicomFileModel in dicomFileModels)
                        {
                            var folderPath = folderPaths[index];
                            var fileName = fileNames[index];
                            var originalFilePath = Path.Combine(folderPath, fileName);
                            var newFolderPath = Path.Combine(folderPath, "tmp");
                            var newFilePath = Path.Combine(newFolderPath, fileName);

                            // folder
                            if (!fileMgr.DirectoryExists(folderPath))
                            {
                                fileMgr.CreateDirectory(folderPath);
                            }

                            if (!fileMgr.DirectoryExists(newFolderPath))
                            {
                                fileMgr.CreateDirectory(newFolderPath);
                            }

                            // save
                            fileMgr.Snapshot(originalFilePath);
                            new DicomFile(dicomFileModel.DicomDataset).Save(newFilePath);
                            File.Delete(originalFilePath);
                            File.Move(newFilePath, originalFilePath);

                            // clean up
                            if (shouldCleanUpOriginalFile && IsOtherFolder(folderPath, dicomFileModel))
                            {
                                var oldFilePath = Path.Combine(dicomFileModel.OriginalDirectoryName, dicomFileModel.OriginalFileName);
                                fileMgr.Delete(oldFilePath);
                            }

                            // index advances with the foreach, keeping each model paired with its
                            // folder and name.
                            index++;
                        }

                        scope.Complete();
                    }
                }
                else
                {
                    // Without rollback, each model is saved on its own through SaveDicomFile; one
                    // failure makes the result false without stopping the loop.
                    bool isOK = true;
                    int index = 0;
                    foreach (var dicomFileModel in dicomFileModels)
                    {
                        var folderPath = folderPaths[index];
                        var fileName = fileNames[index];
                        isOK &= SaveDicomFile(dicomFileModel, folderPath, fileName, shouldCleanUpOriginalFile);
                        index++;
                    }
                    return isOK;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message, ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the model was read from a folder other than folderPath. The folders are compared
        /// as full paths without a trailing separator, ignoring case as Windows does; a model that was
        /// not read from a file has no original to clean up.
        /// </summary>
        private static bool IsOtherFolder(string folderPath, DicomFileModel dicomFileModel)
        {
            if (dicomFileModel.OriginalDirectoryName == null || dicomFileModel.OriginalFileName == null)
                return false;
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // An empty OriginalDirectoryName, as left by a bare file name, stands for the current
            // directory. It is turned into . because Path.GetFullPath rejects an empty string.
            // Example: C:\Dicom\ and c:\dicom compare equal, so the result is false.
            return !string.Equals(Path.GetFullPath(folderPath).TrimEnd(separators),
                Path.GetFullPath(dicomFileModel.OriginalDirectoryName == "" ? "." : dicomFileModel.OriginalDirectoryName).TrimEnd(separators),
                StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #endregion

        #region For deletion

        /// <summary>
        /// File.Delete does not throw when the file is missing, so true means the file is gone, not
        /// that it existed.
        /// </summary>
        public static bool DeleteDicomFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same as the single-path overload, with the path joined from folder and name.
        /// </summary>
        public static bool DeleteDicomFile(string folderPath, string fileName)
        {
            try
            {
                File.Delete(Path.Combine(folderPath, fileName));
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// With rollback, all deletions share one transaction and are reverted if a later one
        /// throws. Without it, files are deleted in order until the first exception, and those
        /// already deleted stay deleted.
        /// </summary>
        public static bool DeleteDicomFiles(string[] filePaths, bool shouldRollbackOnFailure = true)
        {
            try
            {
                if (shouldRollbackOnFailure)
                {
                    var fileMgr = new TxFileManager();
                    using (var scope = new TransactionScope())
                    {
                        foreach (var filePath in filePaths)
                        {
                            fileMgr.Delete(filePath);
                        }

                        scope.Complete();
                    }
                }
                else
                {
                    foreach (var filePath in filePaths)
                    {
                        File.Delete(filePath);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message, ex);
                return false;
            }

            return true;
        }

        #endregion

        #region For folders

        /// <summary>
        /// Removes folderPath if it is empty. With isRecursive, it also removes every empty folder
        /// beneath it, including folders that become empty only after their own empty subfolders
        /// are gone. Without rollback, only Directory.Delete on folderPath runs and isRecursive is
        /// ignored; a non-empty folder throws, which yields false.
        /// </summary>
        public static bool DeleteEmptyFolder(string folderPath, bool isRecursive = true, bool shouldRollbackOnFailure = true)
        {
            try
            {
                if (shouldRollbackOnFailure)
                {
                    var fileMgr = new TxFileManager();
                    using (var scope = new TransactionScope())
                    {
                        if (isRecursive)
                        {
                            // Holds folders known to contain files, directly or in a descendant.
                            // They are never deleted, and they stop their parents from being
                            // queued again.
                            var foldersWithFiles = new List<string>();
                            // The immediate subfolders are queued ahead of folderPath itself, so
                            // the root is examined only after its children have had a turn.
                            var tasks = new Queue<string>(Directory.GetDirectories(folderPath));
                            tasks.Enqueue(folderPath);

                            while (tasks.Count > 0)
                            {
                                var subFolder = tasks.Dequeue();
                                // A queued folder may already have been deleted on an earlier
                                // turn, so its existence is checked before it is listed.
                                if (fileMgr.DirectoryExists(subFolder))
                                {
                                    var filesInFolder = Directory.GetFiles(subFolder);
                                    var subDirInFolder = Directory.GetDirectories(subFolder);

                                    if (filesInFolder.Length == 0 && subDirInFolder.Length == 0 && fileMgr.DirectoryExists(subFolder))
                                    {
                                        fileMgr.DeleteDirectory(subFolder);
                                    }
                                    if (filesInFolder.Length > 0 && !foldersWithFiles.Contains(subFolder))
                                    {
                                        foldersWithFiles.Add(subFolder);
                                    }

                                    // recursion
                                    if (subDirInFolder.Length > 0)
                                    {
                                        // A folder with subfolders is queued again behind its
                                        // children unless one of them is already known to hold
                                        // files. Example: R contains A, A contains B, and B holds
                                        // a file. A and R are requeued at first; once B is marked,
                                        // A is marked on its next turn and then R, and the loop
                                        // ends with nothing deleted. If B were empty, B is
                                        // deleted, and A and then R become empty and are deleted
                                        // on later turns.
                                        bool shouldCheckAgain = true;
                                        foreach (var childFolder in subDirInFolder)
                                        {
                                            tasks.Enqueue(childFolder);

                                            // check if the current folder does not contain file(s) in the subfolder
                                            // in other words, must be the first time of being tested
                                            if (shouldCheckAgain && foldersWithFiles.Contains(childFolder))
                                            {
                                                shouldCheckAgain = false;
                                            }
                                        }
                                        if (shouldCheckAgain)
                                        {
                                            tasks.Enqueue(subFolder);
                                        }
                                        else if (!foldersWithFiles.Contains(subFolder))
                                        {
                                            // a folder whose subfolder keeps files keeps them too
                                            foldersWithFiles.Add(subFolder);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Non-recursive mode deletes folderPath only when it has neither files
                            // nor subfolders. Otherwise the folder is left alone and the result is
                            // still true.
                            var filesInFolder = Directory.GetFiles(folderPath);
                            var subDirInFolder = Directory.GetDirectories(folderPath);

                            if (filesInFolder.Length == 0 && subDirInFolder.Length == 0 && fileMgr.DirectoryExists(folderPath))
                            {
                                fileMgr.DeleteDirectory(folderPath);
                            }
                        }

                        scope.Complete();
                    }
                }
                else
                {
                    Directory.Delete(folderPath);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the cleanup of DeleteEmptyFolder to each folder in turn. With rollback, the
        /// whole batch shares one transaction, so an exception on any folder restores the folders
        /// removed for earlier ones.
        /// </summary>
        public static bool DeleteEmptyFolders(string[] folderPaths, bool isRecursive = true, bool shouldRollbackOnFailure = true)
        {
            try
            {
                if (shouldRollbackOnFailure)
                {
                    var fileMgr = new TxFileManager();
                    using (var scope = new TransactionScope())
                    {
                        if (isRecursive)
                        {
                            foreach (var folderPath in folderPaths)
                            {
                                // A fresh set is used for each root, since marks made under one
                                // root do not carry over to the next.
                                var foldersWithFiles = new List<string>();
                                var tasks = new Queue<string>(Directory.GetDirectories(folderPath));
                                tasks.Enqueue(folderPath);

                                while (tasks.Count > 0)
                                {
                                    var subFolder = tasks.Dequeue();

                                    if (fileMgr.DirectoryExists(subFolder))
                                    {
                                        var filesInFolder = Directory.GetFiles(subFolder);
                                        var subDirInFolder = Directory.GetDirectories(subFolder);

                                        if (filesInFolder.Length == 0 && subDirInFolder.Length == 0 && fileMgr.DirectoryExists(subFolder))
                                        {
                                            fileMgr.DeleteDirectory(subFolder);
                                        }
                                        if (filesInFolder.Length > 0 && !foldersWithFiles.Contains(subFolder))
                                        {
                                            foldersWithFiles.Add(subFolder);
                                        }

                                        // recursion
                                        if (subDirInFolder.Length > 0)
                                        {
                                            bool shouldCheckAgain = true;
                                            foreach (var childFolder in subDirInFolder)
                                            {
                                                tasks.Enqueue(childFolder);

                                                // check if the current folder does not contain file(s) in the subfolder
                                                // in other words, must be the first time of being tested
                                                if (shouldCheckAgain && foldersWithFiles.Contains(childFolder))
                                                {
                                                    shouldCheckAgain = false;
                                                }
                                            }
                                            if (shouldCheckAgain)
                                            {
                                                tasks.Enqueue(subFolder);
                                            }
                                            else if (!foldersWithFiles.Contains(subFolder))
                                            {
                                                // a folder whose subfolder keeps files keeps them too
                                                foldersWithFiles.Add(subFolder);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            foreach (var folderPath in folderPaths)
                            {
                                var filesInFolder = Directory.GetFiles(folderPath);
                                var subDirInFolder = Directory.GetDirectories(folderPath);

                                if (filesInFolder.Length == 0 && subDirInFolder.Length == 0 && fileMgr.DirectoryExists(folderPath))
                                {
                                    fileMgr.DeleteDirectory(folderPath);
                                }
                            }
                        }

                        scope.Complete();
                    }
                }
                else
                {
                    // Without rollback, each folder is deleted directly, stopping at the first one
                    // that is missing or not empty; folders already deleted stay deleted.
                    foreach (var folderPath in folderPaths)
                    {
                        Directory.Delete(folderPath);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message, ex);
                return false;
            }
            return true;
        }


        #endregion
    }
}
