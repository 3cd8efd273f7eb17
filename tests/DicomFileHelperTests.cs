/*
 * Checks DicomFileHelper's file work and DicomRepository's save against a freshly seeded archive.
 * The tests cover rewriting Conquest series files and moving them to a new patient, and undoing
 * every file when one save fails. They also cover deleting a study's DIO Storage files and emptied
 * folders. Each test asserts on the files and tags left on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Dicom;
using FastPACSAdmin.DAL;
using FastPACSAdmin.Helpers;
using Xunit;

namespace FastPACSAdmin.Tests
{
    public class DicomFileHelperTests : Archive
    {
        [Fact]
        public void ModifyConquestDicomFileRewritesTheSeriesAndMovesItToTheNewPatient()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1", "1.2.3.2");

            Assert.True(DicomFileHelper.ModifyConquestDicomFile("P1", new[] { "1.2.3.1" }, "P2", "Patient^New", "Doctor^New", "New description", "19900215"));

            var moved = Path.Combine(ConquestFolder, "P2", "1.2.3.1_0001_000001.dcm");
            Assert.Equal("P2", Tag(moved, DicomTag.PatientID));
            Assert.Equal("Patient^New", Tag(moved, DicomTag.PatientName));
            Assert.Equal("Doctor^New", Tag(moved, DicomTag.ReferringPhysicianName));
            Assert.Equal("New description", Tag(moved, DicomTag.StudyDescription));
            Assert.Equal("19900215", Tag(moved, DicomTag.PatientBirthDate));
            // The untouched second series stays under P1, and the first has left that folder.
            Assert.Equal(new[] { Path.Combine(ConquestFolder, "P1", "1.2.3.2_0002_000001.dcm") }, Files(Path.Combine(ConquestFolder, "P1")));
        }

        [Fact]
        public void ModifyConquestDicomFileKeepsTheFolderAndTheBirthDateWhenNoneIsGiven()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1");

            // With the same patient ID and a null birth date, the file stays in place and the old
            // date 19800131 is kept.
            Assert.True(DicomFileHelper.ModifyConquestDicomFile("P1", new[] { "1.2.3.1" }, "P1", "Patient^New", "Doctor^New", "New description", null));

            var file = Path.Combine(ConquestFolder, "P1", "1.2.3.1_0001_000001.dcm");
            Assert.Equal("Patient^New", Tag(file, DicomTag.PatientName));
            Assert.Equal("19800131", Tag(file, DicomTag.PatientBirthDate));
            // A single file in the whole Conquest tree shows that no copy was left anywhere else.
            Assert.Single(Files(ConquestFolder));
        }

        [Fact]
        public void ModifyConquestDicomFileRollsBackEveryFileWhenOneCannotBeSaved()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1", "1.2.3.2");
            // A folder where the second series' file should go makes its save fail.
            Directory.CreateDirectory(Path.Combine(ConquestFolder, "P2", "1.2.3.2_0002_000001.dcm"));

            // The call returns false, and the checks below show that the first series was put back
            // as it was.
            Assert.False(DicomFileHelper.ModifyConquestDicomFile("P1", new[] { "1.2.3.1", "1.2.3.2" }, "P2", "Patient^New", "Doctor^New", "New description", null));

            // Files lists only files, so the blocking folder left in P2 still counts as empty.
            Assert.Empty(Files(Path.Combine(ConquestFolder, "P2")));
            var first = Path.Combine(ConquestFolder, "P1", "1.2.3.1_0001_000001.dcm");
            Assert.Equal("P1", Tag(first, DicomTag.PatientID));
            Assert.Equal("Patient^Old", Tag(first, DicomTag.PatientName));
            Assert.Equal(2, Files(Path.Combine(ConquestFolder, "P1")).Length);
        }

        [Fact]
        public void DeleteDioStorageDicomFileRemovesTheStudyFilesAndItsEmptiedFolders()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1", "1.2.3.2");
            AddStudy("P1", "Patient^Old", "19800131", "1.2.4", "20200101", "1.2.4.1");
            // No series owns this file, so its removal shows that the whole study folder goes.
            File.WriteAllText(Path.Combine(DioFolder, "1.2.3", "loose.dcm"), "");

            Assert.True(DicomFileHelper.DeleteDioStorageDicomFile("1.2.3"));

            Assert.False(Directory.Exists(Path.Combine(DioFolder, "1.2.3")));
            Assert.Single(Files(Path.Combine(DioFolder, "1.2.4")));
            // Conquest keeps all three files: two from study 1.2.3 and one from 1.2.4.
            Assert.Equal(3, Files(ConquestFolder).Length);
        }

        [Fact]
        public void DeleteDioStorageDicomFileLeavesNoFolderThatKeepsFilesDeeperDown()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1");
            var kept = Path.Combine(DioFolder, "1.2.3", "1.2.3.1", "thumbnails", "1.png");
            Directory.CreateDirectory(Path.GetDirectoryName(kept));
            File.WriteAllText(kept, "");

            // Running the delete on a task with a time limit makes a delete that never ends fail
            // the test instead of hanging the run.
            var delete = Task.Run(() => DicomFileHelper.DeleteDioStorageDicomFile("1.2.3"));

            Assert.True(delete.Wait(TimeSpan.FromSeconds(60)) && delete.Result);
            // The series file is deleted, but the thumbnail deeper down survives along with the
            // folders that hold it.
            Assert.Equal(new[] { kept }, Files(DioFolder));
        }

        [Fact]
        public void DeleteDioStorageDicomFileAcceptsAStudyThatIsNotStored()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1");

            // An unknown UID in the list does not make the call fail, and the stored study is
            // still removed.
            Assert.True(DicomFileHelper.DeleteDioStorageDicomFile(new List<string> { "9.9.9", "1.2.3" }));
            Assert.Empty(Files(DioFolder));
        }

        [Fact]
        public void SaveDicomFileKeepsTheFileSavedOverItsOriginalInTheSameFolder()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1");
            var path = Path.Combine(ConquestFolder, "P1", "1.2.3.1_0001_000001.dcm");
            // The model keeps the folder and name the file was read from.
            var model = DicomRepository.GetDicomFile(path);
            model.SetValue(DicomTag.PatientName, "Patient^New");

            // The target is the original folder with a trailing slash and the unchanged name, so
            // the save overwrites the file it read.
            Assert.True(DicomRepository.SaveDicomFile(model, Path.Combine(ConquestFolder, "P1") + "/", model.OriginalFileName));
            Assert.Equal("Patient^New", Tag(path, DicomTag.PatientName));
        }
    }
}
