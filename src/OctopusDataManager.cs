/*
 * Keeps an in-memory cache of OctopusInfoModel objects keyed by Id, loaded from the SQLite table
 * of OctopusInfoModelForDb rows, and writes changes back to that table. Reads go through
 * ModelsDictionary, except Get, which queries the table directly. Update writes one row on a
 * background task. UpdateAll splits a batch into cached and uncached Ids and queues each part for
 * a dedicated thread, which refreshes the cache, the foot records and the table together. Both
 * writer methods share one queue and flag, so a worker started by either one can drain batches
 * queued by the other.
 */
using BoreOctopus.App.Core.Controls;
using BoreOctopus.App.Core.DataBase;
using BoreOctopus.App.Core.OctopusClassLibrary.Helper;
using BoreOctopus.App.Core.OctopusClassLibrary.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CopySourceCodeForPackage
{
    public class OctopusDataManager
    {
        /// <summary>
        /// A worker sets this while it holds the queue lock. While it is true, the writer methods
        /// start no new thread and leave their batch to the running worker.
        /// </summary>
        private static bool isDatabaseUpdate;
        /// <summary>
        /// Each entry is one batch handed over by UpdateAll. A worker thread dequeues batches until
        /// the queue is empty.
        /// </summary>
        readonly static ConcurrentQueue<IEnumerable<OctopusInfoModel>> updateDataBaseQueue = new ConcurrentQueue<IEnumerable<OctopusInfoModel>>();
        /// <summary>
        /// Reset replaces this reference outright, so code holding the old reference keeps reading
        /// the previous dictionary.
        /// </summary>
        public static ConcurrentDictionary<string, OctopusInfoModel> ModelsDictionary = new ConcurrentDictionary<string, OctopusInfoModel>();

        /// <summary>
        /// Runs the action on the calling thread. Any exception it throws is caught here and does
        /// not reach the caller.
        /// </summary>
        public static void TimeStart(Action action, string name)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                action();
            }
            catch { }
            stopwatch.Stop();
        }

        public static void Reset()
        {
            TimeStart(() =>
            {
                // The whole table is read and the new dictionary is built before it is assigned.
                // If duplicate Ids make ToDictionary throw, TimeStart catches the exception and
                // the old dictionary stays.
                ModelsDictionary = new ConcurrentDictionary<string, OctopusInfoModel>(SqLiteHelper.DataBase.Table<OctopusInfoModelForDb>().Select(x => new OctopusInfoModel(x)).ToDictionary(x => x.Id, x => x));
            }, "加载章鱼脚本数据库");
        }

        public static OctopusInfoModel Get(string id)
        {
            // Single throws when no row, or more than one row, has this Id.
            return SqLiteHelper.DataBase.Table<OctopusInfoModelForDb>().Where(x => x.Id == id).Select(x => new OctopusInfoModel(x)).Single();
        }

        public static SmartCollection<OctopusInfoModel> GetAll(Func<OctopusInfoModel, bool> predicate)
        {
            // Results are sorted by Index in ascending order. Unlike the parameterless overload,
            // this one does not reload an empty cache.
            return new SmartCollection<OctopusInfoModel>(ModelsDictionary.Where(x => predicate(x.Value)).Select(x => x.Value).OrderBy(x => x.Index).ToList());
        }

        public static List<OctopusInfoModel> GetAll()
        {
            // An empty cache counts as not yet loaded. If the table is empty as well, every call
            // reads it again.
            if (!ModelsDictionary.Any())
            {
                Reset();
            }
            return ModelsDictionary.Values.OrderBy(x => x.Index).ToList();
        }

        public static int CountAll(Func<OctopusInfoModel, bool> predicate)
        {
            // Counts cached entries only; an empty cache gives 0.
            return ModelsDictionary.Where(x => predicate(x.Value)).Count();
        }

        public static void Update(OctopusInfoModel origin)
        {
            var item = new OctopusInfoModelForDb(origin);
            // The cache changes at once, but the table write runs on a task that is never awaited,
            // so any failure there does not reach the caller.
            ModelsDictionary.Update(item.Id, origin);
            Task.Run(() =>
            {
                SqLiteHelper.DataBase.InsertOrReplace(item);
            }).ConfigureAwait(false);
            // Feet are handed on right after the task starts, without waiting for the row write.
            OctopusFootDataManager.UpdateAll(origin.FootCollection);
        }

        public static void Delete(OctopusInfoModel item)
        {
            // TryRemove ignores an Id that is not cached. The table delete still runs.
            ModelsDictionary.TryRemove(item.Id, out _);
            SqLiteHelper.DataBase.Delete(new OctopusInfoModelForDb(item));
            // A null or empty collection skips the feet. Otherwise each foot is deleted in turn.
            if (item.FootCollection?.Any() == true)
            {
                foreach (var value in item.FootCollection)
                {
                    OctopusFootDataManager.Delete(value);
                }
            }
        }

        public static void UpdateAll(IEnumerable<OctopusInfoModel> items)
        {
            if (items == null)
            {
                return;
            }
            var updatedItems = new List<OctopusInfoModel>();
            var addedItems = new List<OctopusInfoModel>();
            // Ids are checked against the cache as it is now. For Ids A and B with only A cached,
            // updatedItems holds A and addedItems holds B.
            foreach (var value in items)
            {
                if (ModelsDictionary.ContainsKey(value.Id))
                {
                    updatedItems.Add(value);
                }
                else
                {
                    addedItems.Add(value);
                }
            }
            if (updatedItems.Any())
            {
                UpdateDataBase(updatedItems);
            }
            if (addedItems.Any())
            {
                InsertDataBase(addedItems);
            }
        }

        private static void UpdateDataBase(IEnumerable<OctopusInfoModel> items)
        {
            updateDataBaseQueue.Enqueue(items);
            // While a worker is writing, this batch stays queued and that worker picks it up after
            // its current batch.
            if (isDatabaseUpdate)
            {
                return;
            }
            var thread = new Thread(() =>
            {
                while (true)
                {
                    if (!updateDataBaseQueue.TryDequeue(out var queuedItems))
                    {
                        break;
                    }
                    // A batch dequeued while another worker writes waits for it.
                    lock (updateDataBaseQueue)
                    {
                        isDatabaseUpdate = true;
                        var octopusInfoModelForDbs = new List<OctopusInfoModelForDb>();
                        foreach (var value in queuedItems)
                        {
                            octopusInfoModelForDbs.Add(new OctopusInfoModelForDb(value));
                            OctopusFootDataManager.UpdateAll(value.FootCollection);
                            ModelsDictionary.Update(value.Id, value);
                        }
                        // New and known rows alike are written, the whole batch inside one transaction.
                        SqLiteHelper.DataBase.InsertAll(octopusInfoModelForDbs, "OR REPLACE", true);
                        isDatabaseUpdate = false;
                    }
                }
            })
            {
                // Highest priority applies to this writer thread only.
                Priority = ThreadPriority.Highest
            };
            thread.Start();
        }

        /// <summary>
        /// Uses the same queue, flag and lock as UpdateDataBase; only the items UpdateAll routes
        /// here differ.
        /// </summary>
        private static void InsertDataBase(IEnumerable<OctopusInfoModel> items)
        {
            updateDataBaseQueue.Enqueue(items);
            if (isDatabaseUpdate)
            {
                return;
            }
            var thread = new Thread(() =>
            {
                while (true)
                {
                    if (!updateDataBaseQueue.TryDequeue(out var queuedItems))
                    {
                        break;
                    }
                    // The lock makes threads started by either writer method take turns.
                    lock (updateDataBaseQueue)
                    {
                        isDatabaseUpdate = true;
                        var octopusInfoModelForDbs = new List<OctopusInfoModelForDb>();
                        foreach (var value in queuedItems)
                        {
                            octopusInfoModelForDbs.Add(new OctopusInfoModelForDb(value));
                            OctopusFootDataManager.UpdateAll(value.FootCollection);
                            ModelsDictionary.Update(value.Id, value);
                        }
                        // Rows go in as one transaction. An Id that already exists in the table
                        // has its row replaced.
                        SqLiteHelper.DataBase.InsertAll(octopusInfoModelForDbs, "OR REPLACE", true);
                        isDatabaseUpdate = false;
                    }
                }
            })
            {
                Priority = ThreadPriority.Highest
            };
            thread.Start();
        }
    }
}
