/*
 * Keeps an in-memory cache of OctopusFootModel entries keyed by Id, filled from the SQLite table
 * of OctopusFootModelForDb rows, and writes changes back to that table. Most reads go to the
 * cache, but Get queries the table directly. A single Update changes the cache at once and writes
 * its row on a thread-pool task. Batches go onto a shared queue, and a dedicated thread drains
 * that queue, writing rows and refreshing the cache. The static isDatabaseUpdate flag and a lock
 * on the queue coordinate those threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BoreOctopus.App.Core.Controls;
using BoreOctopus.App.Core.DataBase;
using BoreOctopus.App.Core.OctopusClassLibrary.Helper;
using BoreOctopus.App.Core.OctopusClassLibrary.Models;

namespace CopySourceCodeForPackage {
public class OctopusFootDataManager {

        /// <summary>
        /// Holds pending batches from both UpdateDataBase and InsertDataBase and also serves as the
        /// lock object, so a batch is written one at a time whichever worker dequeued it.
        /// </summary>
        private static readonly ConcurrentQueue<IEnumerable<OctopusFootModel>> updateDataBaseQueue = new ConcurrentQueue<IEnumerable<OctopusFootModel>>();
        /// <summary>
        /// Reset swaps in a whole new instance rather than clearing this one, so code still holding
        /// the old reference keeps seeing the old entries.
        /// </summary>
        public static ConcurrentDictionary<string, OctopusFootModel> ModelsDictionary = new ConcurrentDictionary<string, OctopusFootModel>();
        /// <summary>
        /// Set while a worker holds the lock and writes a batch; a batch arriving meanwhile is only
        /// enqueued and left for that worker's loop to pick up.
        /// </summary>
        static bool isDatabaseUpdate = false;
        /// <summary>
        /// 全局计时
        /// </summary>
        /// <param name="action"></param>
        public static void TimeStart(Action action, string name) {
            Stopwatch stopwatch = Stopwatch.StartNew();
            try {
                // Any exception from the action is caught and dropped, so callers cannot tell
                // whether the action finished.
                action();
            }
            catch (Exception) {

            }
            stopwatch.Stop();
        }

        public static void Reset() {
            TimeStart(() => {
                // Rows whose Script is null are left out. If loading throws, for example when
                // ToDictionary meets two rows with the same Id, TimeStart swallows the error and
                // the previous dictionary stays in place.
                ModelsDictionary = new ConcurrentDictionary<string, OctopusFootModel>(SqLiteHelper.DataBase.Table<OctopusFootModelForDb>()
                                                    .Select(x => new OctopusFootModel(x))
                                                    .Where(x => x.Script != null)
                                                    .ToDictionary(x => x.Id, x => x));
            }, "加载章鱼脚本数据库");
        }


        /// <summary>
        /// 从数据库中获取
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static OctopusFootModel Get(string id) =>
            SqLiteHelper.DataBase.Table<OctopusFootModelForDb>().Where(x =>
                x.Id == id).Select(x => new OctopusFootModel(x)).Where(x => x.Script != null).FirstOrDefault();


        /// <summary>
        /// 获取满足条件的集合
        /// </summary>
        /// <param name="predicate"></param>
        // ReSharper disable once IdentifierTypo
        public static SmartCollection<OctopusFootModel> GetAll(Func<OctopusFootModel, bool> predicate) =>
            new SmartCollection<OctopusFootModel>(ModelsDictionary.Where(x => predicate(x.Value)).Select(x => x.Value)
                                                                  .OrderBy(x => x.Index)
                                                                  .ToList());



        // ReSharper disable once IdentifierTypo
        public static List<OctopusFootModel> GetAll() {
            // An empty cache triggers a reload first; with an empty table, this reload repeats on
            // every call.
            if (!ModelsDictionary.Any()) {
                Reset();
            }
            // Returns a new list sorted by Index, so callers can change the list without touching
            // the cache.
            return ModelsDictionary.Values.OrderBy(x => x.Index).ToList();
        }

        /// <summary>
        /// Counts only cached entries and never reloads, so it returns 0 until something has filled
        /// the cache.
        /// </summary>
        public static int CountAll(Func<OctopusFootModel, bool> predicate)
            => ModelsDictionary.Where(x => predicate(x.Value)).Count();


        /// <summary>
        /// The cache changes before the database does. The row is written by a thread-pool task
        /// that is not awaited, so a failed write is not reported to the caller.
        /// </summary>
        public static void Update(OctopusFootModel origin) {
            //构造数据库模型
            var item = new OctopusFootModelForDb(origin);
            //更新字典
            ModelsDictionary.Update(item.Id, origin);
            //异步更新数据库模型
            Task.Run(() => {
                SqLiteHelper.DataBase.InsertOrReplace(item);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// 更新一组数据
        /// </summary>
        /// <param name="items"></param>
        public static void UpdateAll(IEnumerable<OctopusFootModel> items) {
            // A null argument does nothing; an empty one leaves both lists empty, so no worker
            // thread starts.
            if (items == null) {
                return;
            }
            //添加的集合
            var addedItems = new List<OctopusFootModel>();
            //替换的集合
            var updatedItems = new List<OctopusFootModel>();
            foreach (var item in items) {
                // Classification uses the cache, not the table: with "a" cached, items a and b
                // send a to UpdateDataBase and b to InsertDataBase.
                if (ModelsDictionary.ContainsKey(item.Id)) {
                    updatedItems.Add(item);
                    continue;
                }
                addedItems.Add(item);
            }
            if (updatedItems.Any()) {
                UpdateDataBase(updatedItems);
            }
            if (addedItems.Any()) {
                InsertDataBase(addedItems);
            }
        }

        /// <summary>
        /// 更新数据库
        /// </summary>
        /// <param name="items"></param>
        private static void UpdateDataBase(IEnumerable<OctopusFootModel> items) {
            updateDataBaseQueue.Enqueue(items);
            if (isDatabaseUpdate) {
                return;
            }
            // When no worker is flagged, a new thread drains the shared queue until it is empty,
            // so it may also write batches queued by InsertDataBase.
            var thread = new Thread(() => {
                while (true) {
                    if (!updateDataBaseQueue.TryDequeue(out var item)) {
                        break;
                    }
                    // A batch dequeued while another worker writes waits for it.
                    lock (updateDataBaseQueue) {
                        isDatabaseUpdate = true;
                        foreach (var target in item) {
                            // Each row gets its own InsertOrReplace call, and its cache entry is
                            // refreshed only after that row is written.
                            SqLiteHelper.DataBase.InsertOrReplace(new OctopusFootModelForDb(target));
                            ModelsDictionary.Update(target.Id, target);
                        }

                        isDatabaseUpdate = false;
                    }
                }
            }) {
                Priority = ThreadPriority.Highest
            };
            thread.Start();
        }

        /// <summary>
        /// 将一组数据插入到数据库
        /// </summary>
        /// <param name="items"></param>
        private static void InsertDataBase(IEnumerable<OctopusFootModel> items) {
            updateDataBaseQueue.Enqueue(items);
            if (isDatabaseUpdate) {
                return;
            }
            // Runs the same draining loop over the same queue as UpdateDataBase, but collects each
            // batch's rows for a single write.
            var thread = new Thread(() => {
                while (true) {
                    if (!updateDataBaseQueue.TryDequeue(out var item)) {
                        break;
                    }
                    lock (updateDataBaseQueue) {
                        isDatabaseUpdate = true;
                        var updatedItems = new List<OctopusFootModelForDb>();
                        foreach (var target in item) {
                            updatedItems.Add(new OctopusFootModelForDb(target));
                            ModelsDictionary.Update(target.Id, target);
                        }
                        // The whole batch goes in one InsertAll call run in a transaction, after the
                        // cache has already been updated; an existing row with the same key is replaced.
                        SqLiteHelper.DataBase.InsertAll(updatedItems, "OR REPLACE", true);
                        isDatabaseUpdate = false;
                    }
                }
            }) {
                Priority = ThreadPriority.Highest
            };
            thread.Start();
        }

        /// <summary>
        /// Removes the entry from the cache first, then deletes the matching row synchronously on
        /// the calling thread.
        /// </summary>
        public static void Delete(OctopusFootModel item) {
            ModelsDictionary.TryRemove(item.Id, out _);
            SqLiteHelper.DataBase.Delete(new OctopusFootModelForDb(item));
        }

    }
}
