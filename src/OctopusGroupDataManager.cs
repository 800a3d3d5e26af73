/*
 * Keeps an in-memory cache of group models keyed by Id in step with a SQLite table of their
 * database form, and passes each group's item changes on to OctopusDataManager. Reads go through
 * the cache (GetAll, CountAll), and GetAll() loads the cache from the table when it is empty,
 * while Get reads the table directly. Writes change the cache and the table, either on an
 * unawaited Task (Update) or through a shared queue drained by a high-priority thread (UpdateAll).
 * Folder removal is deferred: DeleteDataAndFile writes a JSON list of folder paths, and
 * DeleteDirectoryBackground deletes a list only once every folder in it is gone, so failures are
 * retried on a later call.
 */
using BoreOctopus.App.Core.Controls;
using BoreOctopus.App.Core.DataBase;
using BoreOctopus.App.Core.Models;
using BoreOctopus.App.Core.OctopusClassLibrary.Helper;
using BoreOctopus.App.Core.OctopusClassLibrary.Helper.String;
using BoreOctopus.App.Core.OctopusClassLibrary.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BoreOctopus.App.Core.Helper;

namespace CopySourceCodeForPackage
{
    public class OctopusGroupDataManager
    {
        /// <summary>
        /// Name of the subfolder under ProductPaths.AppFolder that holds the pending-deletion list
        /// files; both DeleteDataAndFile and DeleteDirectoryBackground build the path from it.
        /// </summary>
        public static string ShouldDeleteWhenStartUp = "DeleteOctopusWhenRestart";
        /// <summary>
        /// Runs the action and swallows any exception it throws, so the caller gets no timing back
        /// and no error.
        /// </summary>
        public static void TimeStart(Action action, string name)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                action.Invoke();
            }
            catch (Exception)
            {
                // ignored
            }

            stopwatch.Stop();
        }

        /// <summary>
        /// Cache of groups keyed by Id. It is read and written from the caller's thread and from
        /// the background update and insert threads, so it is a ConcurrentDictionary.
        /// </summary>
        public static ConcurrentDictionary<string, OctopusGroupModel> OctopusGroupModelsDictionary = new ConcurrentDictionary<string, OctopusGroupModel>();
        /// <summary>
        /// Set and cleared only inside a worker's lock, but read without the lock by UpdateDataBase
        /// and InsertDataBase to decide whether to start another worker.
        /// </summary>
        private static bool isDatabaseUpdate = false;
        /// <summary>
        /// One queue serves both update and insert batches, so a worker started by either method
        /// may write batches queued by the other; both write with replace semantics.
        /// </summary>
        private static readonly ConcurrentQueue<IEnumerable<OctopusGroupModel>> updateDataBaseQueue = new ConcurrentQueue<IEnumerable<OctopusGroupModel>>();
        public static void Reset()
        {
            // Replaces the whole cache with one built from every table row; ToDictionary throws if
            // two rows share an Id.
            OctopusGroupModelsDictionary = new ConcurrentDictionary<string, OctopusGroupModel>(SqLiteHelper.DataBase.Table<OctopusGroupModelForDb>().Select(x => new OctopusGroupModel(x)).ToDictionary(x => x.Id, x => x));
        }
        public static OctopusGroupModel Get(string id)
        {
            // Reads the table, not the cache; Single throws when no row, or more than one row, has
            // this id.
            return SqLiteHelper.DataBase.Table<OctopusGroupModelForDb>().Where(x => x.Id == id).Select(x => new OctopusGroupModel(x)).Single();
        }
        public static SmartCollection<OctopusGroupModel> GetAll(Func<OctopusGroupModel, bool> predicate)
        {
            // Filters the cache as it stands without loading it, so on an empty cache this returns
            // an empty collection, unlike GetAll(); results are ordered by Index.
            return new SmartCollection<OctopusGroupModel>(OctopusGroupModelsDictionary.Where(x => predicate(x.Value)).
                Select(x => x.Value).OrderBy(x => x.Index).ToList());
        }
        public static List<OctopusGroupModel> GetAll()
        {
            // An empty cache triggers a full load from the table; if the table is empty too, every
            // call reloads.
            if (!OctopusGroupModelsDictionary.Any())
            {
                Reset();
            }
            return OctopusGroupModelsDictionary.Values.OrderBy(x => x.Index).ToList();
        }
        public static int CountAll(Func<OctopusGroupModel, bool> predicate)
        {
            // Counts cached entries only and never loads the table.
            return OctopusGroupModelsDictionary.Count(x => predicate(x.Value));
        }
        public static void Update(OctopusGroupModel origin)
        {
            var data = new OctopusGroupModelForDb(origin);
            OctopusGroupModelsDictionary.Update(origin.Id, origin);
            // The row was built from origin before this point and is written on a Task that is not
            // awaited, so Update returns before the row is stored and the caller never sees a
            // write failure.
            Task.Run(() => { SqLiteHelper.DataBase.InsertOrReplace(data); }).ConfigureAwait(false);
            // The group's items are updated synchronously on the caller's thread.
            OctopusDataManager.UpdateAll(origin.OctopusCollection);
        }

        private static readonly List<OctopusGroupModel> searchScriptModels = new List<OctopusGroupModel>();

        /// <summary>
        /// Icon kinds whose lowercased names contain "dir_", "character_" or "type_diy", kept in
        /// the order Enum.GetValues returns and built once when the class is first used.
        /// </summary>
        public static SmartCollection<PackIconKind> IconKinds = new SmartCollection<PackIconKind>(Enum.GetValues(typeof(PackIconKind)).Cast<PackIconKind>().Where(x =>
        {
            return x.ToString().ToLower().Contains("dir_") || x.ToString().ToLower().Contains("character_") ||
                     x.ToString().ToLower().Contains("type_diy");
        }).ToList());

        public static void Delete(OctopusGroupModel item)
        {
            // Cache entry first, then the row, then each contained item; a null or empty
            // collection skips that last step. No folders are scheduled for removal here, unlike
            // DeleteDataAndFile.
            OctopusGroupModelsDictionary.TryRemove(item.Id, out _);

            SqLiteHelper.DataBase.Delete(new OctopusGroupModelForDb(item));
            if (item.OctopusCollection?.Any()==true)
            {
                foreach (var octopusInfo in item.OctopusCollection)
                {
                    OctopusDataManager.Delete(octopusInfo);
                }
            }

        }

        public static void DeleteGroup(ScriptGroupModel item)
        {
            // Removes only this ScriptGroupModel row; the group cache is not touched.
            SqLiteHelper.DataBase.Delete(item);
        }
        public static void UpdateAll(IEnumerable<OctopusGroupModel> items)
        {
            var updateData = new List<OctopusGroupModel>();
            var insertData = new List<OctopusGroupModel>();
            // Items are split by whether the cache holds their Id at the time of the call. An Id
            // that is in the table but not yet cached goes to the insert list, which still
            // replaces the existing row.
            foreach (var item in items)
            {
                if (OctopusGroupModelsDictionary.ContainsKey(item.Id))
                {
                    updateData.Add(item);
                }
                else
                {
                    insertData.Add(item);
                }
            }
            if (updateData.Any())
            {
                UpdateDataBase(updateData);
            }
            if (insertData.Any())
            {
                InsertDataBase(insertData);
            }
        }
        public static void DeleteDataAndFile(IEnumerable<OctopusGroupModel> items, bool empty = false)
        {
            var octopusPath = Path.Combine(ProductPaths.AppFolder, ShouldDeleteWhenStartUp);
            searchScriptModels.Clear();
            var octopusGroupModelForDbs = items.Select(x => new OctopusGroupModelForDb(x)).ToList();

            // With empty set, every row flagged IsDelete is removed whatever items holds; the
            // given items are still dropped from the cache, and their folders are still scheduled
            // below.
            if (empty)
            {
                SqLiteHelper.DataBase.Table<OctopusGroupModelForDb>().Delete(x => x.IsDelete);
            }
            else
            {
                foreach (var octopusGroupModelForDb in octopusGroupModelForDbs)
                {
                    // Each row is removed by Id, one statement per item.
                    SqLiteHelper.DataBase.Table<OctopusGroupModelForDb>().Delete(x => x.Id == octopusGroupModelForDb.Id);
                }
            }
            foreach (var octopusGroupModelForDb in octopusGroupModelForDbs)
            {
                OctopusGroupModelsDictionary.TryRemove(octopusGroupModelForDb.Id, out _);
            }
            if (!Directory.Exists(octopusPath))
            {
                Directory.CreateDirectory(octopusPath);
            }

            // The tick count gives each call its own list file, so earlier lists that are still
            // pending are not overwritten.
            var dataPath = Path.Combine(octopusPath, DateTime.Now.Ticks.ToString() + ".json");
            // The list holds AppFolder joined with each Id. The folders are not checked here; the
            // background pass starts straight away.
            JsonHelper.SaveToFile(octopusGroupModelForDbs.Select(x => Path.Combine(ProductPaths.AppFolder, x.Id)), dataPath);
            DeleteDirectoryBackground();
        }
        public static void DeleteDirectoryBackground()
        {
            // A plain Thread is a foreground thread, so the process does not exit until this pass
            // finishes.
            new Thread(() =>
            {
                string deleteDataPath = Path.Combine(ProductPaths.AppFolder, ShouldDeleteWhenStartUp);
                if (!Directory.Exists(deleteDataPath))
                {
                    return;
                }
                var dataDirectory = new DirectoryInfo(deleteDataPath);
                // Files are listed once at the start; a list written after this is handled by a
                // later call.
                var fileInfos = dataDirectory.GetFiles();
                for (int g = 0; g < fileInfos.Length; g++)
                {
                    var jsonData = fileInfos[g].FullName;

                    // A list file that cannot be read or parsed is passed over and stays for a
                    // later run; an exception here would end the whole process.
                    List<string> dataList;
                    try
                    {
                        dataList = JsonHelper.DeserializeObject<List<string>>(File.ReadAllText(jsonData));
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    // A list that parses to null or to no entries is simply deleted.
                    if (dataList == null || dataList.Count == 0)
                    {
                        try
                        {
                            fileInfos[g].Delete();
                        }
                        catch (Exception)
                        {
                        }
                        continue;
                    }
                    int counter = dataList.Count;
                    List<string> deleteableDataList = new List<string>();
                    for (int i = 0; i < counter; i++)
                    {
                        var deleteFolder = dataList[i];
                        // An entry for which IsDirectory is false counts as done. A directory
                        // counts only if DeleteDirectory(true) returns without throwing.
                        if (deleteFolder.IsDirectory())
                        {
                            bool currentIsDelete = false;
                            try
                            {
                                deleteFolder.DeleteDirectory(true);
                                currentIsDelete = true;
                            }
                            catch (Exception)
                            { }
                            if (currentIsDelete)
                            {
                                deleteableDataList.Add(dataList[i]);
                            }

                        }
                        else
                        {
                            deleteableDataList.Add(dataList[i]);
                        }
                    }
                    // Example: a list of 3 paths where one folder is locked gives 2 deletable
                    // entries, so the file stays and the next call walks all 3 entries again.
                    if (dataList.Count == deleteableDataList.Count)
                    {
                        try
                        {
                            fileInfos[g].Delete();
                        }
                        catch (Exception)
                        { }
                    }
                }
            }).Start();
        }
        static void UpdateDataBase(IEnumerable<OctopusGroupModel> items)
        {
            updateDataBaseQueue.Enqueue(items);
            // The flag stops a second worker from starting while one is writing; that worker
            // picks this batch up on a later pass.
            if (isDatabaseUpdate)
            {
                return;
            }
            // A worker runs until the queue is empty and then exits; a later enqueue with the flag
            // clear starts a new one.
            new Thread(() =>
            {
                while (true)
                {
                    // The batch is taken off the queue before the lock is entered.
                    if (!updateDataBaseQueue.TryDequeue(out var dataList))
                    {
                        break;
                    }
                    // A worker that dequeues a batch while another worker writes waits for it.
                    lock (updateDataBaseQueue)
                    {
                        isDatabaseUpdate = true;
                        foreach (OctopusGroupModel item in dataList)
                        {
                            // Each item is written on its own, then its items are updated, then
                            // the cache entry is refreshed.
                            SqLiteHelper.DataBase.InsertOrReplace(new OctopusGroupModelForDb(item));
                            OctopusDataManager.UpdateAll(item.OctopusCollection);
                            OctopusGroupModelsDictionary.Update(item.Id, item);
                        }
                        isDatabaseUpdate = false;
                    }
                }
            })
            {
                // Highest priority only raises this thread's scheduling priority; it does not
                // order it against other workers.
                Priority = ThreadPriority.Highest
            }.Start();
        }
        static void InsertDataBase(IEnumerable<OctopusGroupModel> items)
        {
            // Follows UpdateDataBase step for step, except that each batch is written with one
            // bulk call instead of row by row.
            updateDataBaseQueue.Enqueue(items);
            if (isDatabaseUpdate)
            {
                return;
            }
            new Thread(() =>
            {
                while (true)
                {
                    if (!updateDataBaseQueue.TryDequeue(out var dataList))
                    {
                        break;
                    }
                    lock (updateDataBaseQueue)
                    {
                        isDatabaseUpdate = true;
                        List<OctopusGroupModelForDb> octopusGroupModelForDbs = new List<OctopusGroupModelForDb>();
                        foreach (OctopusGroupModel item in dataList)
                        {
                            octopusGroupModelForDbs.Add(new OctopusGroupModelForDb(item));
                            OctopusDataManager.UpdateAll(item.OctopusCollection);
                            // The cache and the items are updated for the whole batch before any
                            // of its rows are written, so readers can see entries that are not yet
                            // stored.
                            OctopusGroupModelsDictionary.Update(item.Id, item);
                        }
                        // All rows of the batch go in one call, an existing Id replaced; the last
                        // argument asks SQLite-net to run it as a single transaction.
                        SqLiteHelper.DataBase.InsertAll(octopusGroupModelForDbs, "OR REPLACE", true);
                        isDatabaseUpdate = false;
                    }
                }
            })
            {
                Priority = ThreadPriority.Highest
            }.Start();
        }
    }
}
