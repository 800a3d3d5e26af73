/*
 * Builds a group of two scripts with two steps each and saves it through
 * OctopusGroupDataManager.Update. It then waits until the database holds 1 group, 2 scripts and 4
 * steps, resets the three managers' caches and reads everything back. After printing what it read,
 * it deletes one script and prints the row counts left. Finally it deletes every group with its
 * folder and waits for that folder to go. AppFolder is set first because SqLiteHelper reads the
 * database path from it once, on first use.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BoreOctopus.App.Core.DataBase;
using BoreOctopus.App.Core.Helper;
using BoreOctopus.App.Core.OctopusClassLibrary.Models;
using CopySourceCodeForPackage;

namespace Example
{
    /// <summary>
    /// Saves a group of two scripts of two steps each, reads it back and removes it.
    /// </summary>
    public class Program
    {
        // The rows are written in the background: waits a few seconds at most.
        static void WaitUntil(Func<bool> condition)
        {
            // The loop tries 100 times with 50 ms between tries, about five seconds in all. It
            // returns quietly if the condition never holds, so the printed output shows whatever
            // state had been reached.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
        }

        public static void Main(string[] args)
        {
            // With no argument, a new temporary folder is used, so each run starts with an empty
            // database.
            ProductPaths.AppFolder = args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(ProductPaths.AppFolder);
            Console.WriteLine($"AppFolder: {ProductPaths.AppFolder}");

            var group = new OctopusGroupModel { Id = "group-1", Index = 0 };
            for (int i = 0; i < 2; i++)
            {
                var script = new OctopusInfoModel { Id = $"script-{i}", GroupId = group.Id, Index = i };
                for (int j = 0; j < 2; j++)
                {
                    // Step ids and scripts follow the loop counters, e.g. i = 1, j = 0 gives
                    // "step-1-0" with script "echo 1.0".
                    script.FootCollection.Add(new OctopusFootModel { Id = $"step-{i}-{j}", OctopusId = script.Id, Index = j, Script = $"echo {i}.{j}" });
                }
                group.OctopusCollection.Add(script);
            }
            // The group's folder, as a program using the library makes it.
            var groupFolder = Path.Combine(ProductPaths.AppFolder, group.Id);
            Directory.CreateDirectory(groupFolder);
            OctopusGroupDataManager.Update(group);
            WaitUntil(() => SqLiteHelper.DataBase.Table<OctopusGroupModelForDb>().Count() == 1
                && SqLiteHelper.DataBase.Table<OctopusInfoModelForDb>().Count() == 2 && SqLiteHelper.DataBase.Table<OctopusFootModelForDb>().Count() == 4);

            // The caches are reset steps first, then scripts, then groups, as the restart test
            // does. A group rebuilt from its row gathers its scripts through
            // OctopusDataManager.GetAll, and each script gathers its steps through
            // OctopusFootDataManager.GetAll.
            OctopusFootDataManager.Reset();
            OctopusDataManager.Reset();
            OctopusGroupDataManager.Reset();
            foreach (var loaded in OctopusGroupDataManager.GetAll())
            {
                // The script count comes from the OctopusGroupModel constructor, which keeps the
                // scripts whose GroupId matches the group.
                Console.WriteLine($"group {loaded.Id}: {loaded.OctopusCollection.Count} scripts");
                foreach (var script in OctopusDataManager.GetAll(x => x.GroupId == loaded.Id))
                {
                    Console.WriteLine($"  script {script.Id}: steps {string.Join(", ", OctopusFootDataManager.GetAll(x => x.OctopusId == script.Id).Select(x => $"{x.Id} '{x.Script}'"))}");
                }
            }
            Console.WriteLine($"groups {OctopusGroupDataManager.CountAll(x => true)}, scripts {OctopusDataManager.CountAll(x => true)}, steps {OctopusFootDataManager.CountAll(x => true)}");

            // The script tests expect Delete to remove a script's row and its steps' rows before
            // it returns, so the counts printed next should already be 1 script and 2 steps.
            OctopusDataManager.Delete(OctopusDataManager.GetAll().First());
            Console.WriteLine($"after deleting a script: {SqLiteHelper.DataBase.Table<OctopusInfoModelForDb>().Count()} scripts, {SqLiteHelper.DataBase.Table<OctopusFootModelForDb>().Count()} steps in the database");

            // The rows go at once, but the folder is removed in the background, which is why the
            // next line waits for it.
            OctopusGroupDataManager.DeleteDataAndFile(OctopusGroupDataManager.GetAll());
            WaitUntil(() => !Directory.Exists(groupFolder));
            Console.WriteLine($"after DeleteDataAndFile: {SqLiteHelper.DataBase.Table<OctopusGroupModelForDb>().Count()} groups in the database, group folder {(Directory.Exists(groupFolder) ? "still there" : "gone")}");
        }
    }
}
