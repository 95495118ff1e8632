/*
 * Records temporary files in the local TempFile table by id and removes them from disk and from
 * the table. The table operations in this class take one static lock, so adding, looking up and
 * deleting records do not interleave. A background cleanup keeps the newest files while their
 * combined size stays within 20 MiB and each is under six hours old.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Database;
using static Central.Mobile.Main.Database.DbClasses;

namespace Central.Mobile.Main
{
    public static class TempFileManager
    {
        private static object _tempFileLock = new object();

        /// <summary>
        /// Only files that exist on disk are recorded; a record with the same id is overwritten,
        /// and the file its old record pointed to stays on disk.
        /// </summary>
        public static void AddTempFile(IDbConnection conn, string filename, string id)
        {
            lock (_tempFileLock)
            {
                if (Services.FileHelper.FileExists(filename))
                {
                    var tempFile = new TempFile {Id = id, Filename = filename, TimeAdded = DateTime.UtcNow.Ticks};
                    conn.InsertOrReplace(tempFile);
                }
            }
        }

        public static string GetTempFile(IDbConnection conn, string id)
        {
            lock (_tempFileLock)
            {
                TempFile tempFile = null;
                // Any error from the lookup is swallowed and reported as null, the same result as
                // an unknown id.
                try
                {
                    tempFile = conn.Get<TempFile>(id);
                }
                catch (Exception)
                {
                }

                return tempFile?.Filename;
            }
        }

        public static void DeleteOldTempFile(string id, IDbConnection conn)
        {
            lock (_tempFileLock)
            {
                var tempFile = conn.Get<TempFile>(id);
                if (tempFile != null)
                {
                    if (Services.FileHelper.FileExists(tempFile.Filename))
                        Services.FileHelper.DeleteFile(tempFile.Filename);
                    conn.Delete<TempFile>(tempFile.Id);
                }
            }
        }

        public static void DeleteOldTempFiles()
        {
            // Runs on a thread-pool task and returns at once; callers cannot wait for the cleanup
            // or see its outcome.
            Task.Run(() =>
            {
                using (var conn = Services.Database.GetConnection())
                {
                    conn.BeginTransaction();
                    long totalSize = 0;
                    var removeFilesOlderThan = DateTime.UtcNow - TimeSpan.FromMinutes(360);
                    lock (_tempFileLock)
                    {
                        try
                        {
                            var tempFiles = conn.Table<TempFile>().OrderByDescending(o => o.TimeAdded);
                            foreach (var file in tempFiles)
                            {
                                var removeFile = false;

                                // Files are visited newest first, and the running total counts
                                // only kept files and is checked before the current file is added.
                                // With sizes of 15, 10 and 5 MiB, the first two are kept (total
                                // 25) and the third is removed.
                                if (totalSize > 20971520)
                                {
                                    removeFile = true;
                                }
                                else if (new DateTime(file.TimeAdded) < removeFilesOlderThan)
                                {
                                    removeFile = true;
                                }
                                else
                                {
                                    var filesize = Services.FileHelper.GetFilesize(file.Filename);
                                    totalSize += filesize;
                                }

                                if (removeFile)
                                {
                                    if (Services.FileHelper.FileExists(file.Filename))
                                        Services.FileHelper.DeleteFile(file.Filename);

                                    conn.Delete<TempFile>(file.Id);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Commit runs even after an exception ends the loop early, so deletions made
                    // before the failure are kept.
                    conn.Commit();
                }
            });
        }
    }
}
