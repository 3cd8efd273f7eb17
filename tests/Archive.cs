/*
 * Gives each test a freshly built archive and helpers to seed it and read it back. The constructor
 * wipes and rebuilds the folders and both databases. AddStudy writes rows through Sql and files
 * through WriteDicom. Tag, Files, LogEntries and DGateLog let tests check what was left behind.
 * Tests run one at a time, because they share the working folder, environment variables and one
 * static log appender.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Dicom;
using log4net.Appender;
using log4net.Config;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FastPACSAdmin.Tests
{
    /// <summary>
    /// A fresh stand-in archive for each test, where App.config points: both databases made from
    /// the schema files in stubs/, both image folders, and the test dgate's log.
    /// </summary>
    public abstract class Archive
    {
        protected const string Conquest = "archive/conquest.db";
        protected const string Dio = "archive/diostorage.db";
        protected const string ConquestFolder = "archive/conquest";
        protected const string DioFolder = "archive/dio";

        /// <summary>
        /// One in-memory appender serves every test; the constructor clears it, so LogEntries shows
        /// only the current test's events.
        /// </summary>
        private static readonly MemoryAppender log = new MemoryAppender();

        static Archive()
        {
            BasicConfigurator.Configure(log);
        }

        protected Archive()
        {
            log.Clear();
            // Relative paths such as "archive" and "conquest.sql" resolve against the test output
            // folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The recursive delete keeps files left by an earlier test out of this one.
            if (Directory.Exists("archive"))
                Directory.Delete("archive", true);
            Directory.CreateDirectory(ConquestFolder);
            Directory.CreateDirectory(DioFolder);
            File.Delete("dgate.log");
            // Both variables are cleared, so a value set by one test does not carry into the next.
            Environment.SetEnvironmentVariable("DGATE_ERRORS", null);
            Environment.SetEnvironmentVariable("DGATE_FAILS", null);
            Sql(Conquest, File.ReadAllText("conquest.sql"));
            Sql(Dio, File.ReadAllText("diostorage.sql"));
        }

        /// <summary>
        /// Binds the values to the "?" placeholders in order and returns any result rows as a
        /// table; the database file is created if it does not exist.
        /// </summary>
        protected static DataTable Sql(string database, string sql, params object[] values)
        {
            using (var connection = new SqliteConnection("Data Source=" + database))
            using (var command = new SqliteCommand(sql, connection))
            {
                connection.Open();
                foreach (var value in values)
                    command.Parameters.Add(new SqliteParameter() { Value = value });
                var table = new DataTable();
                new SqliteDataAdapter(command).Fill(table);
                return table;
            }
        }

        /// <summary>
        /// A study as both archives hold it: rows in the four Conquest tables and in DICOMSTUDY, one
        /// file per series in the patient's Conquest folder and in the study's DIO Storage folder.
        /// </summary>
        protected static void AddStudy(string patientId, string name, string dob, string studyUid, string studyDate, params string[] seriesUids)
        {
            // The patient row is added only once, so several studies of one patient can be seeded.
            if (Sql(Conquest, "SELECT * FROM DICOMPatients WHERE PATIENTID=?", patientId).Rows.Count == 0)
                Sql(Conquest, "INSERT INTO DICOMPatients VALUES (?,?,?,'F','1','','','')", patientId, name, dob);
            Sql(Conquest, "INSERT INTO DICOMStudies VALUES (?,'Old description','Doctor^Old',?,?,?,?)", studyUid, patientId, name, dob, studyDate);
            Sql(Dio, "INSERT INTO DICOMSTUDY VALUES (?,?,?)", studyUid, patientId, name);
            // Series are numbered from 1 in the order given; the number goes into both the file
            // name and the SeriesNumber tag.
            int number = 1;
            foreach (var seriesUid in seriesUids)
            {
                Sql(Conquest, "INSERT INTO DICOMSeries VALUES (?,?,'Old description',?,?,?)", seriesUid, studyUid, patientId, name, dob);
                Sql(Conquest, "INSERT INTO DICOMImages VALUES (?,'Old description',?,?,?)", studyUid, patientId, name, dob);
                var fileName = string.Format("{0}_{1:D4}_{2:D6}.dcm", seriesUid, number, 1);
                // Conquest files sit under the patient ID, and DIO Storage files sit under the
                // study UID and then the series UID.
                WriteDicom(Path.Combine(ConquestFolder, patientId, fileName), patientId, seriesUid, number);
                WriteDicom(Path.Combine(DioFolder, studyUid, seriesUid, fileName), patientId, seriesUid, number);
                number++;
            }
        }

        protected static void WriteDicom(string path, string patientId, string seriesUid, int seriesNumber)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Each file starts from data/template.dcm, so any tag not set here keeps the
            // template's value.
            var file = DicomFile.Open("data/template.dcm");
            file.Dataset.Add(DicomTag.PatientID, patientId);
            file.Dataset.Add(DicomTag.SeriesInstanceUID, seriesUid);
            file.Dataset.Add(DicomTag.SeriesNumber, seriesNumber.ToString());
            file.Save(path);
        }

        protected static string Tag(string path, DicomTag tag)
        {
            // Reopens the file from disk, so a test sees what was saved; a missing tag gives null.
            return DicomFile.Open(path).Dataset.Get<string>(tag, null);
        }

        protected static string[] Files(string folder)
        {
            // A missing folder gives an empty array, so a test can assert that a folder is gone or
            // empty.
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new string[0];
        }

        protected static string[] LogEntries()
        {
            // Each entry is the level and then the message, such as "INFO text".
            return log.GetEvents().Select(e => e.Level + " " + e.RenderedMessage).ToArray();
        }

        protected static string[] DGateLog()
        {
            // A missing dgate.log gives an empty array.
            return File.Exists("dgate.log") ? File.ReadAllLines("dgate.log") : new string[0];
        }
    }
}
