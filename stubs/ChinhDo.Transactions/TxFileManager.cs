// Stand-in for TxFileManager (not served by any registry here): file operations that take
// effect at once and, inside a TransactionScope, are undone when the transaction rolls back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Transactions;

namespace ChinhDo.Transactions
{
    public class TxFileManager
    {
        private Journal journal;

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public void CreateDirectory(string path)
        {
            if (Directory.Exists(path))
                return;
            Directory.CreateDirectory(path);
            Record(() => Directory.Delete(path), null);
        }

        /// <summary>
        /// Keeps a copy of the file as it is now (or notes that it is missing) so that a rollback
        /// puts it back.
        /// </summary>
        public void Snapshot(string path)
        {
            if (!File.Exists(path))
            {
                Record(() => { if (File.Exists(path)) File.Delete(path); }, null);
                return;
            }
            var backup = Backup(path);
            Record(() => File.Copy(backup, path, true), backup);
        }

        public void Delete(string path)
        {
            if (!File.Exists(path))
                return;
            var backup = Backup(path);
            File.Delete(path);
            Record(() => File.Copy(backup, path, true), backup);
        }

        public void DeleteDirectory(string path)
        {
            Directory.Delete(path);
            Record(() => Directory.CreateDirectory(path), null);
        }

        private static string Backup(string path)
        {
            var backup = Path.Combine(Path.GetTempPath(), "txfile-" + Guid.NewGuid().ToString("N"));
            File.Copy(path, backup);
            return backup;
        }

        private void Record(Action undo, string backup)
        {
            var transaction = Transaction.Current;
            if (transaction == null)
            {
                if (backup != null)
                    File.Delete(backup);
                return;
            }
            if (journal == null || journal.Transaction != transaction)
            {
                journal = new Journal(transaction);
                transaction.EnlistVolatile(journal, EnlistmentOptions.None);
            }
            journal.Undo.Push(undo);
            if (backup != null)
                journal.Backups.Add(backup);
        }

        private class Journal : IEnlistmentNotification
        {
            public readonly Transaction Transaction;
            public readonly Stack<Action> Undo = new Stack<Action>();
            public readonly List<string> Backups = new List<string>();

            public Journal(Transaction transaction)
            {
                Transaction = transaction;
            }

            public void Prepare(PreparingEnlistment preparingEnlistment)
            {
                preparingEnlistment.Prepared();
            }

            public void Commit(Enlistment enlistment)
            {
                DeleteBackups();
                enlistment.Done();
            }

            public void Rollback(Enlistment enlistment)
            {
                // Newest first, so a folder is removed only after the files made in it.
                while (Undo.Count > 0)
                    Undo.Pop()();
                DeleteBackups();
                enlistment.Done();
            }

            public void InDoubt(Enlistment enlistment)
            {
                enlistment.Done();
            }

            private void DeleteBackups()
            {
                foreach (var backup in Backups)
                    File.Delete(backup);
            }
        }
    }
}
