/*
 * Exercises Repository against the Conquest and Dio databases, the archive folders and the
 * recorded dgate calls that the Archive base class sets up and exposes. Each test seeds studies
 * with AddStudy, calls one Repository method, then checks the returned status string, the table
 * rows through Sql, the files on disk, the dgate command lines and the log entries. Study UIDs
 * stored as "1.2.3" come back from Repository as "1-2-3", and Repository takes that dashed form as
 * input. The failure tests check that tables and files are left as they were before the call.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dicom;
using FastPACSAdmin.DAL;
using FastPACSAdmin.Helpers;
using FastPACSAdmin.Models;
using Xunit;

namespace FastPACSAdmin.Tests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so the Archive constructor runs before each one
    /// and the helpers (AddStudy, Sql, DGateLog, Files, Tag, LogEntries) work on that instance's
    /// data.
    /// </summary>
    public class RepositoryTests : Archive
    {
        /// <summary>
        /// Builds the edit that most tests submit: only the patient ID varies, and every other
        /// field differs from what AddStudy seeded. The birth date 1990-02-15 appears as "19900215"
        /// in the dgate script and the Conquest tables.
        /// </summary>
        private static StudyEditModel Edit(string patientId)
        {
            return new StudyEditModel() { StudyInstanceUID = "1-2-3", PatientID = patientId, PatientName = "Patient^New", ReferPhysi = "Doctor^New", StudyDescription = "New description", PatientDOB = new DateTime(1990, 2, 15) };
        }

        [Fact]
        public void GetUserDetailsFindsTheAdministratorOnlyWithTheRightPassword()
        {
            // Only the exact username and password give a user; a differently cased pair returns
            // null, and so does an unknown name.
            Assert.Equal("Admin", Repository.GetUserDetails(new User() { Username = "Administrator", Password = "test-password" }).Role);
            Assert.Null(Repository.GetUserDetails(new User() { Username = "administrator", Password = "TEST-PASSWORD" }));
            Assert.Null(Repository.GetUserDetails(new User() { Username = "someone", Password = "test-password" }));
        }

        [Fact]
        public void GetAllStudiesFiltersByEachSearchField()
        {
            AddStudy("P1", "Smith^Ann", "19800131", "1.2.3", "20200101", "1.2.3.1");
            AddStudy("Q7", "Jones^Bob", "19700505", "1.2.4", "20210202", "1.2.4.1");

            // "p" matches "P1" but not "Q7", so the ID filter ignores case. The row returned shows
            // dates changed from yyyyMMdd to yyyy-MM-dd and the UID from dots to dashes.
            var study = Repository.GetAllStudies(new SearchModel() { PatientID = "p" }).Single();
            Assert.Equal("1-2-3", study.StudyInstanceUID);
            Assert.Equal("1980-01-31", study.PatientDOB);
            Assert.Equal("2020-01-01", study.StudyDate);
            Assert.Equal("Old description", study.StudyDescription);
            Assert.Equal("1-2-4", Repository.GetAllStudies(new SearchModel() { PatientName = "JONES" }).Single().StudyInstanceUID);
            Assert.Equal("1-2-4", Repository.GetAllStudies(new SearchModel() { PatientDOB = new DateTime(1970, 5, 5) }).Single().StudyInstanceUID);
            Assert.Equal("1-2-3", Repository.GetAllStudies(new SearchModel() { StudyDate = new DateTime(2020, 1, 1) }).Single().StudyInstanceUID);
            // Filters combine: "p" alone finds P1 and "Jones" alone finds Q7, so together they
            // must find nothing.
            Assert.Empty(Repository.GetAllStudies(new SearchModel() { PatientID = "p", PatientName = "Jones" }));
            // "^" sits inside both names, so the name filter matches anywhere in the value, not
            // only at its start.
            Assert.Equal(2, Repository.GetAllStudies(new SearchModel() { PatientName = "^" }).Count);
        }

        [Fact]
        public void GetAllStudiesLeavesOutARowWithAMalformedDate()
        {
            AddStudy("P1", "Smith^Ann", "19800131", "1.2.3", "20200101", "1.2.3.1");
            // This DOB is stored with dashes instead of as yyyyMMdd, and the listing leaves the
            // whole row out instead of failing.
            AddStudy("P2", "Smith^Eve", "1980-01-31", "1.2.4", "20200101", "1.2.4.1");

            Assert.Equal("1-2-3", Repository.GetAllStudies().Single().StudyInstanceUID);
        }

        [Fact]
        public void EditStudyDGateModifiesTheStudyAndSendsItToDioStorage()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1");

            Assert.Equal("success", Repository.EditStudyDGate(Edit("P1")));

            // In the --modifystudy script each value is wrapped in double quotes. Because the
            // patient ID does not change, the study is then moved from CONQUEST to DIOSTORAGE and
            // no delete or add calls appear.
            Assert.Equal(new[]
            {
                "--modifystudy:P1,1.2.3,set 0010,0010 to \"Patient^New\";set 0008,0090 to \"Doctor^New\";set 0008,1030 to \"New description\";set 0010,0030 to \"19900215\";",
                "--movestudy:CONQUEST,DIOSTORAGE,P1:1.2.3",
            }, DGateLog());
            Assert.Empty(Files(DioFolder));
            var row = Sql(Dio, "SELECT * FROM DICOMSTUDY").Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "1.2.3", "P1", "Patient^New" }, row.ItemArray);
            // The log entry names the study by its old values and lists the field changes one per
            // line. Contains only proves that these lines appear, not that no others follow.
            Assert.Contains("INFO Modified study with StudyInstanceUID = '1-2-3', PatientID = 'P1', PatientName = 'Patient^Old': " + Environment.NewLine + "- changed PatientName from 'Patient^Old' to 'Patient^New'" + Environment.NewLine + "- changed PatientBirthDate from '1980-01-31' to '1990-02-15'", LogEntries()[0]);
        }

        [Fact]
        public void EditStudyDGateWithANewPatientIdMovesEveryFileToIt()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1", "1.2.3.2");

            Assert.Equal("success", Repository.EditStudyDGate(Edit("P2")));

            var log = DGateLog();
            // With a new patient ID the order is: modify under the old ID, delete the old study,
            // add one local file per image (two here), then move the study under the new ID.
            Assert.StartsWith("--modifystudy:P1,1.2.3,", log[0]);
            Assert.Equal("--deletestudy:P1:1.2.3", log[1]);
            Assert.Equal(2, log.Count(l => l.StartsWith("--addlocalfile:")));
            Assert.Equal("--movestudy:CONQUEST,DIOSTORAGE,P2:1.2.3", log.Last());
            var sent = Files("archive/sent");
            Assert.Equal(2, sent.Length);
            // Every file handed to dgate already carries the new patient ID in its DICOM header.
            Assert.All(sent, f => Assert.Equal("P2", Tag(f, DicomTag.PatientID)));
            Assert.Equal("P2", Sql(Dio, "SELECT PATIENTID FROM DICOMSTUDY").Rows[0][0]);
        }

        [Fact]
        public void EditStudyDGateKeepsTheCopiesWhenTheyCannotBeAddedAgain()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1");
            // DGATE_FAILS is set to the option whose call should fail; here it is the
            // --addlocalfile step.
            Environment.SetEnvironmentVariable("DGATE_FAILS", "--addlocalfile");

            Assert.Equal("Error occured. Please, see log to find the cause of problem.", Repository.EditStudyDGate(Edit("P2")));

            // The path of the copy is taken from the recorded command. The copy still exists with
            // the new ID, so a failed add leaves it in place, and the test removes it itself.
            var copy = DGateLog().Single(l => l.StartsWith("--addlocalfile:")).Substring("--addlocalfile:".Length);
            Assert.Equal("P2", Tag(copy, DicomTag.PatientID));
            Assert.DoesNotContain(DGateLog(), l => l.StartsWith("--movestudy"));
            File.Delete(copy);
        }

        [Fact]
        public void EditStudyDGateReadsAllThatDGateWritesToStandardError()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1");
            Environment.SetEnvironmentVariable("DGATE_ERRORS", "200000");

            // The edit runs on a worker task with DGATE_ERRORS set, so a hang shows as a failed
            // 60-second Wait instead of stopping the whole test run.
            var edit = Task.Run(() => Repository.EditStudyDGate(Edit("P1")));

            Assert.True(edit.Wait(TimeSpan.FromSeconds(60)));
            Assert.Equal("success", edit.Result);
        }

        [Fact]
        public void EditStudyDGateRefusesAValueWithADoubleQuote()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1");
            var edit = Edit("P1");
            // A double quote would end the quoted value in the --modifystudy script. The edit is
            // refused before any dgate call, and the Dio row keeps the old name.
            edit.StudyDescription = "a \"quoted\" word";

            Assert.Equal("Error occured. Please, see log to find the cause of problem.", Repository.EditStudyDGate(edit));
            Assert.Empty(DGateLog());
            Assert.Equal("Patient^Old", Sql(Dio, "SELECT PATIENTNAME FROM DICOMSTUDY").Rows[0][0]);
        }

        [Fact]
        public void DeleteStudyDGateRemovesTheStudyFromDioStorageAndHasDGateDeleteIt()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1");
            AddStudy("P1", "Patient^Old", "19800131", "1.2.4", "20200101", "1.2.4.1");

            Assert.Equal("success", Repository.DeleteStudyDGate("1-2-3"));

            Assert.Equal(new[] { "--deletestudy:P1:1.2.3" }, DGateLog());
            // This log entry, unlike the one from DeleteStudy, includes the birth date. Only
            // entries containing "study" are compared, so other log lines are ignored.
            Assert.Equal(new[] { "INFO Deleted study with StudyInstanceUID = '1.2.3', PatientID = 'P1', PatientName = 'Patient^Old', PatientBirthDate = '1980-01-31'" }, LogEntries().Where(e => e.Contains("study")));
            // The study's folder under DioFolder is removed, while the second study's row stays in
            // DICOMSTUDY.
            Assert.False(Directory.Exists(Path.Combine(DioFolder, "1.2.3")));
            Assert.Equal("1.2.4", Sql(Dio, "SELECT PATH FROM DICOMSTUDY").Rows.Cast<DataRow>().Single()[0]);
        }

        [Fact]
        public void DeleteStudyDGateReportsAFailureOfDGate()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1");
            Environment.SetEnvironmentVariable("DGATE_FAILS", "--deletestudy");

            // This error text is worded differently from the EditStudyDGate failure message, so
            // each one is checked exactly.
            Assert.Equal("Error occured. Please see log to detect cause of problem.", Repository.DeleteStudyDGate("1-2-3"));
            Assert.Contains(LogEntries(), e => e.StartsWith("ERROR Failed to delete study with StudyInstanceUID = '1.2.3'"));
        }

        [Fact]
        public void EditStudyChangesTheConquestTablesAndFiles()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1");
            AddStudy("P1", "Patient^Old", "19800131", "1.2.4", "20200101", "1.2.4.1");

            // EditStudy changes the Conquest tables and files directly; the only dgate call it
            // makes is the final move.
            Assert.Equal("success", Repository.EditStudy(Edit("P2")));

            Assert.Equal(new object[] { "P2", "Patient^New", "19900215" }, Sql(Conquest, "SELECT PATIENTID, PATIENTNAM, PATIENTBIR FROM DICOMPatients WHERE PATIENTID='P2'").Rows[0].ItemArray);
            // The P1 patient row stays because study 1.2.4 still belongs to it, while a P2 row
            // with the new name and birth date is added.
            Assert.Equal(1, Sql(Conquest, "SELECT * FROM DICOMPatients WHERE PATIENTID='P1'").Rows.Count);
            Assert.Equal(new object[] { "New description", "Doctor^New", "P2", "Patient^New", "19900215" }, Sql(Conquest, "SELECT STUDYDESCR, REFERPHYSI, PATIENTID, PATIENTNAM, PATIENTBIR FROM DICOMStudies WHERE STUDYINSTA='1.2.3'").Rows[0].ItemArray);
            Assert.Equal(new object[] { "New description", "P2", "Patient^New" }, Sql(Conquest, "SELECT STUDYDESCR, SERIESPAT, PATIENTNAM FROM DICOMSeries WHERE STUDYINSTA='1.2.3'").Rows[0].ItemArray);
            Assert.Equal(new object[] { "New description", "P2", "Patient^New" }, Sql(Conquest, "SELECT STUDYDESCR, IMAGEPAT, PATIENTNAM FROM DICOMImages WHERE STUDYINSTA='1.2.3'").Rows[0].ItemArray);
            Assert.Equal("P1", Sql(Conquest, "SELECT PATIENTID FROM DICOMStudies WHERE STUDYINSTA='1.2.4'").Rows[0][0]);
            // The image file moves into the new patient's folder and its header gets the new name;
            // P1's folder keeps only study 1.2.4's file.
            Assert.Equal("Patient^New", Tag(Path.Combine(ConquestFolder, "P2", "1.2.3.1_0001_000001.dcm"), DicomTag.PatientName));
            Assert.Single(Files(Path.Combine(ConquestFolder, "P1")));
            Assert.Equal(new[] { "--movestudy:CONQUEST,DIOSTORAGE,P2:1.2.3" }, DGateLog());
            Assert.Equal("P2", Sql(Dio, "SELECT PATIENTID FROM DICOMSTUDY WHERE PATH='1.2.3'").Rows[0][0]);
        }

        [Fact]
        public void EditStudyIsNotStoppedByAnotherPatientsMalformedBirthDate()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1");
            // "1970" is not an eight-digit date. Editing P1 must still succeed, so other patients'
            // rows do not block the edit.
            Sql(Conquest, "INSERT INTO DICOMPatients VALUES ('P7','Other^Pat','1970','M','','','','')");

            Assert.Equal("success", Repository.EditStudy(Edit("P1")));
            Assert.Equal("Patient^New", Sql(Conquest, "SELECT PATIENTNAM FROM DICOMPatients WHERE PATIENTID='P1'").Rows[0][0]);
        }

        [Fact]
        public void GeneratePatientUpdateQueryRenamesThePatientOfTheOldId()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1");
            AddStudy("P2", "Other^Pat", "19700505", "1.2.5", "20200101", "1.2.5.1");

            // The update comes back as a query (Key) with its parameters (Value). Only the old
            // ID's row gets the new name; the existing P2 row keeps "Other^Pat", and the
            // apostrophe is stored as given.
            var update = QueryHelper.GeneratePatientUpdateQuery("P1", "P2", "O'Brien^Pat", false);
            DBAccessHelper.ExecuteQueryWithParametersDBase(update.Key, update.Value);

            Assert.Equal(new object[] { "O'Brien^Pat", "Other^Pat" }, Sql(Conquest, "SELECT PATIENTNAM FROM DICOMPatients ORDER BY PATIENTID").Rows.Cast<DataRow>().Select(r => r[0]));
        }

        [Fact]
        public void DeleteStudyRemovesTheRowsAndFilesOfTheStudy()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1");
            AddStudy("P1", "Patient^Old", "19800131", "1.2.4", "20200101", "1.2.4.1");

            Assert.Equal("success", Repository.DeleteStudy("1-2-3"));

            foreach (var table in new[] { "DICOMStudies", "DICOMSeries", "DICOMImages" })
                Assert.Equal("1.2.4", Sql(Conquest, "SELECT STUDYINSTA FROM " + table).Rows.Cast<DataRow>().Single()[0]);
            // The patient row stays because study 1.2.4 still refers to P1.
            Assert.Equal(1, Sql(Conquest, "SELECT * FROM DICOMPatients").Rows.Count);
            Assert.Equal("1.2.4", Sql(Dio, "SELECT PATH FROM DICOMSTUDY").Rows.Cast<DataRow>().Single()[0]);
            Assert.Equal(new[] { Path.Combine(ConquestFolder, "P1", "1.2.4.1_0001_000001.dcm") }, Files(ConquestFolder));
            // The delete log entry here has no birth date, unlike DeleteStudyDGate's.
            Assert.Equal(new[] { "INFO Deleted study with StudyInstanceUID = '1.2.3', PatientID = 'P1', PatientName = 'Patient^Old'" }, LogEntries());
            Assert.False(Directory.Exists(Path.Combine(DioFolder, "1.2.3")));
        }

        [Theory]
        [InlineData("P2", true)]  // the study moves onto an existing patient
        [InlineData("P9", false)] // the patient's only study: its row is renamed in place
        public void EditStudyRestoresTheTablesWhenTheFilesCannotBeChanged(string newPatientId, bool otherStudy)
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1");
            if (otherStudy)
                AddStudy("P1", "Patient^Old", "19800131", "1.2.4", "20200101", "1.2.4.1");
            AddStudy("P2", "Other^Pat", "19700505", "1.2.5", "20200101", "1.2.5.1");
            // A directory is placed where the moved image file would be written, so the file step
            // fails after the tables have already been changed.
            Directory.CreateDirectory(Path.Combine(ConquestFolder, newPatientId, "1.2.3.1_0001_000001.dcm"));
            var tables = new[] { "DICOMPatients", "DICOMStudies", "DICOMSeries", "DICOMImages" };
            // Snapshots each table sorted by its first two columns, so the restored rows can be
            // compared in a fixed order.
            var before = tables.Select(t => Sql(Conquest, "SELECT * FROM " + t + " ORDER BY 1, 2")).ToArray();

            Assert.Equal("Error during file modifications. Please, see in log the cause of problem.", Repository.EditStudy(Edit(newPatientId)));

            for (int i = 0; i < tables.Length; i++)
                Assert.Equal(before[i].Rows.Cast<DataRow>().Select(r => r.ItemArray), Sql(Conquest, "SELECT * FROM " + tables[i] + " ORDER BY 1, 2").Rows.Cast<DataRow>().Select(r => r.ItemArray));
            // The failure happens before the move, so dgate is never called.
            Assert.Empty(DGateLog());
        }

        [Fact]
        public void DeleteStudyRestoresTheRowsWhenTheFilesCannotBeDeleted()
        {
            AddStudy("P1", "Patient^Old", "19800131", "1.2.3", "20200101", "1.2.3.1");
            // REFERPHYSI is set to NULL so the restore can be checked to bring back NULL itself,
            // not an empty or default value.
            Sql(Conquest, "UPDATE DICOMStudies SET REFERPHYSI=NULL");
            // With the study's Dio folder gone, deleting the files fails after the rows were
            // removed, which forces the restore.
            Directory.Delete(Path.Combine(DioFolder, "1.2.3"), true);

            Assert.StartsWith("Error occured: ", Repository.DeleteStudy("1-2-3"));

            foreach (var table in new[] { "DICOMStudies", "DICOMSeries", "DICOMImages" })
                Assert.Equal(1, Sql(Conquest, "SELECT * FROM " + table).Rows.Count);
            Assert.Equal(new object[] { "1.2.3", "P1", "Patient^Old" }, Sql(Dio, "SELECT * FROM DICOMSTUDY").Rows[0].ItemArray);
            Assert.Equal(DBNull.Value, Sql(Conquest, "SELECT REFERPHYSI FROM DICOMStudies").Rows[0][0]);
            // The Conquest image file is kept along with the restored Dio row and Conquest rows.
            Assert.Single(Files(ConquestFolder));
        }
    }
}
