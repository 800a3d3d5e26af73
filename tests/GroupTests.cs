/*
 * Exercises OctopusGroupDataManager against the shared SQLite database. Groups are built in memory
 * with scripts and steps and saved. Because saves land in the background, each check waits through
 * Support.Until. Groups are then read back through emptied caches, rebuilt after a simulated
 * restart and deleted with their children. Other checks cover deletion together with the group
 * folders and the JSON delete lists under ShouldDeleteWhenStartUp, the removal of ScriptGroupModel
 * records and the icon kinds offered. Every id has a prefix of its own test, so each test can
 * filter out its own rows from the one database.
 */
using System.IO;
using System.Linq;
using BoreOctopus.App.Core.Controls;
using BoreOctopus.App.Core.DataBase;
using BoreOctopus.App.Core.Helper;
using BoreOctopus.App.Core.Models;
using BoreOctopus.App.Core.OctopusClassLibrary.Models;
using Xunit;

namespace CopySourceCodeForPackage.Tests
{
    public class GroupTests
    {
        // A group of the given scripts, each holding two steps.
        static OctopusGroupModel Group(string id, int index, params string[] scriptIds)
        {
            var group = new OctopusGroupModel { Id = id, Index = index };
            foreach (var scriptId in scriptIds)
            {
                var script = new OctopusInfoModel { Id = scriptId, GroupId = id };
                // Step ids are the script id plus "-f1" or "-f2", with Index 1 and 2. Assertions
                // such as "gdelete-1-s2-f2" depend on this pattern.
                script.FootCollection.Add(new OctopusFootModel { Id = scriptId + "-f1", OctopusId = scriptId, Index = 1, Script = "one" });
                script.FootCollection.Add(new OctopusFootModel { Id = scriptId + "-f2", OctopusId = scriptId, Index = 2, Script = "two" });
                group.OctopusCollection.Add(script);
            }
            return group;
        }

        /// <summary>
        /// Reads straight from the table, not from the manager's cache, so a non-null result shows
        /// the write really reached the database.
        /// </summary>
        static OctopusGroupModelForDb Row(string id)
        {
            return SqLiteHelper.DataBase.Find<OctopusGroupModelForDb>(id);
        }

        static bool Saved(OctopusGroupModel group)
        {
            // Scripts are looked up with Find, but steps through OctopusFootDataManager.Get.
            // Get_MissingId_Throws shows why: the step manager returns null for a missing id,
            // while the script and group managers throw.
            return Row(group.Id) != null && group.OctopusCollection.All(x => SqLiteHelper.DataBase.Find<OctopusInfoModelForDb>(x.Id) != null
                && x.FootCollection.All(y => OctopusFootDataManager.Get(y.Id) != null));
        }

        /// <summary>
        /// The folder of JSON lists of folders still to delete; the folder tests expect it to end
        /// up empty.
        /// </summary>
        static string DeleteListFolder => Path.Combine(ProductPaths.AppFolder, OctopusGroupDataManager.ShouldDeleteWhenStartUp);

        [Fact]
        public void LoadAndQuery_ReadsTheDatabaseIntoAnEmptyCacheOrderedByIndex()
        {
            // gload-1 has Index 2 and gload-2 has Index 1, so results ordered by Index must list
            // gload-2 first, against the order of the call.
            OctopusGroupDataManager.UpdateAll(new[] { Group("gload-1", 2), Group("gload-2", 1) });
            Assert.True(Support.Until(() => Row("gload-1") != null && Row("gload-2") != null));

            // With the cache emptied, GetAll has to read the rows again. The expected order shows
            // that results are sorted by Index and not by insertion.
            OctopusGroupDataManager.OctopusGroupModelsDictionary.Clear();
            Assert.Equal(new[] { "gload-2", "gload-1" }, OctopusGroupDataManager.GetAll().Where(x => x.Id.StartsWith("gload-")).Select(x => x.Id));
            Assert.Equal(new[] { "gload-2", "gload-1" }, OctopusGroupDataManager.GetAll(x => x.Id.StartsWith("gload-")).Select(x => x.Id));
            Assert.Equal(1, OctopusGroupDataManager.CountAll(x => x.Id == "gload-1"));
            Assert.Equal(2, OctopusGroupDataManager.Get("gload-1").Index);
            // Even after both Clear and Reset, CountAll still finds the two groups, so they are
            // read back from the database.
            OctopusGroupDataManager.OctopusGroupModelsDictionary.Clear();
            OctopusGroupDataManager.Reset();
            Assert.Equal(2, OctopusGroupDataManager.CountAll(x => x.Id.StartsWith("gload-")));
        }

        [Fact]
        public void Save_WritesTheGroupWithItsScriptsAndSteps()
        {
            var group = Group("gsave-1", 0, "gsave-1-s1", "gsave-1-s2");
            OctopusGroupDataManager.Update(group);
            Assert.True(Support.Until(() => Saved(group)));

            // A known group and a new one in one batch: both reach the database.
            group.Index = 5;
            var other = Group("gsave-2", 1, "gsave-2-s1");
            // The same object, now with Index 5, is saved again next to a new group. The known row
            // is expected to be updated rather than skipped.
            OctopusGroupDataManager.UpdateAll(new[] { group, other });
            Assert.True(Support.Until(() => Row("gsave-1")?.Index == 5 && Saved(other)));
        }

        [Fact]
        public void Save_LeavesTheCachesReadableWhileTheWritersFillThem()
        {
            // 300 groups of one script with two steps each, so 300 groups, 300 scripts and 600
            // steps once every write has landed.
            OctopusGroupDataManager.UpdateAll(Enumerable.Range(0, 300).Select(i => Group("grace-" + i, i, "grace-" + i + "-s")).ToList());
            // Reading the caches while the writer threads add to them throws nothing and loses no entry.
            for (int i = 0; i < 100000 && OctopusFootDataManager.CountAll(x => x.Id.StartsWith("grace-")) < 600; i++)
            {
                // These reads run while the writers are still adding entries. An exception from a
                // cache changing under enumeration would fail the test here.
                OctopusGroupDataManager.GetAll(x => true);
                OctopusDataManager.GetAll(x => true);
            }
            // The counts must match exactly, so no entry may be lost or duplicated by the
            // concurrent writes.
            Assert.True(Support.Until(() => OctopusGroupDataManager.CountAll(x => x.Id.StartsWith("grace-")) == 300
                && OctopusDataManager.CountAll(x => x.Id.StartsWith("grace-")) == 300 && OctopusFootDataManager.CountAll(x => x.Id.StartsWith("grace-")) == 600));
        }

        [Fact]
        public void Delete_RemovesTheGroupWithItsScriptsAndSteps()
        {
            var group = Group("gdelete-1", 0, "gdelete-1-s1", "gdelete-1-s2");
            OctopusGroupDataManager.Update(group);
            Assert.True(Support.Until(() => Saved(group)));

            // There is no waiting after Delete: the group, script and step rows are all expected
            // to be gone when it returns.
            OctopusGroupDataManager.Delete(group);
            Assert.Null(Row("gdelete-1"));
            Assert.Null(SqLiteHelper.DataBase.Find<OctopusInfoModelForDb>("gdelete-1-s2"));
            Assert.Null(OctopusFootDataManager.Get("gdelete-1-s2-f2"));
        }

        [Fact]
        public void Restart_LoadsGroupsWithTheirScriptsAndSteps_SoDeleteReachesThem()
        {
            var group = Group("grestart-1", 0, "grestart-1-s1", "grestart-1-s2");
            OctopusGroupDataManager.Update(group);
            Assert.True(Support.Until(() => Saved(group)));

            // Resetting steps, then scripts, then groups stands for a restart. The loaded group
            // rebuilds its scripts, and each script its steps, only through the constructors
            // reading the other managers.
            OctopusFootDataManager.Reset();
            OctopusDataManager.Reset();
            OctopusGroupDataManager.Reset();
            var loaded = OctopusGroupDataManager.GetAll(x => x.Id == "grestart-1").Single();
            // The script ids are sorted before comparing, while the steps are compared in the
            // order they come back, f1 (Index 1) before f2 (Index 2).
            Assert.Equal(new[] { "grestart-1-s1", "grestart-1-s2" }, loaded.OctopusCollection.Select(x => x.Id).OrderBy(x => x));
            Assert.Equal(new[] { "grestart-1-s1-f1", "grestart-1-s1-f2" }, loaded.OctopusCollection.First(x => x.Id == "grestart-1-s1").FootCollection.Select(x => x.Id));

            // Delete only reaches the scripts and steps because the rebuilt group's collections
            // were filled from the database.
            OctopusGroupDataManager.Delete(OctopusGroupDataManager.Get("grestart-1"));
            Assert.Null(SqLiteHelper.DataBase.Find<OctopusInfoModelForDb>("grestart-1-s1"));
            Assert.Null(OctopusFootDataManager.Get("grestart-1-s2-f1"));
        }

        [Fact]
        public void DeleteDataAndFile_RemovesTheRowsAndTheFolders()
        {
            var groups = new[] { Group("gfile-1", 0), Group("gfile-2", 1) };
            OctopusGroupDataManager.UpdateAll(groups);
            Assert.True(Support.Until(() => Row("gfile-1") != null && Row("gfile-2") != null));
            foreach (var group in groups)
            {
                // Each folder gets a nested "inner" folder, so the group folder can only disappear
                // if it is deleted recursively.
                Directory.CreateDirectory(Path.Combine(ProductPaths.AppFolder, group.Id, "inner"));
            }

            // The rows and cache entries are expected to be gone at once. The folders and the
            // delete list are cleared in the background, hence the wait.
            OctopusGroupDataManager.DeleteDataAndFile(groups);
            Assert.Null(Row("gfile-1"));
            Assert.Null(Row("gfile-2"));
            Assert.Equal(0, OctopusGroupDataManager.CountAll(x => x.Id.StartsWith("gfile-")));
            Assert.True(Support.Until(() => !Directory.Exists(Path.Combine(ProductPaths.AppFolder, "gfile-1"))
                && !Directory.Exists(Path.Combine(ProductPaths.AppFolder, "gfile-2")) && !Directory.EnumerateFiles(DeleteListFolder).Any()));
        }

        [Fact]
        public void DeleteDataAndFile_Empty_RemovesEveryRowMarkedIsDelete()
        {
            var marked = Group("gempty-1", 0);
            var markedElsewhere = Group("gempty-2", 1);
            var kept = Group("gempty-3", 2);
            // Both gempty-1 and gempty-2 are flagged IsDelete; gempty-3 is not.
            marked.IsDelete = markedElsewhere.IsDelete = true;
            OctopusGroupDataManager.UpdateAll(new[] { marked, markedElsewhere, kept });
            Assert.True(Support.Until(() => Row("gempty-1") != null && Row("gempty-2") != null && Row("gempty-3") != null));

            // Only gempty-1 is passed, yet gempty-2 is expected to go too because of its flag,
            // while the unflagged gempty-3 stays.
            OctopusGroupDataManager.DeleteDataAndFile(new[] { marked }, true);
            Assert.Null(Row("gempty-1"));
            Assert.Null(Row("gempty-2"));
            Assert.NotNull(Row("gempty-3"));
            Assert.True(Support.Until(() => !Directory.EnumerateFiles(DeleteListFolder).Any()));
        }

        [Fact]
        public void DeleteDirectoryBackground_DoesTheListsLeftOver()
        {
            var folder = Path.Combine(ProductPaths.AppFolder, "gleft-1");
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(DeleteListFolder);
            var leftOver = Path.Combine(DeleteListFolder, "left-over.json");
            var alreadyGone = Path.Combine(DeleteListFolder, "already-gone.json");
            // One list names an existing folder, the other a path that was never created. Both
            // list files are expected to be removed.
            JsonHelper.SaveToFile(new[] { folder }, leftOver);
            JsonHelper.SaveToFile(new[] { Path.Combine(ProductPaths.AppFolder, "gleft-gone") }, alreadyGone);
            // A list that can't be parsed is passed over and stays; the others are still done.
            var unreadable = Path.Combine(DeleteListFolder, "unreadable.json");
            File.WriteAllText(unreadable, "[");

            OctopusGroupDataManager.DeleteDirectoryBackground();
            Assert.True(Support.Until(() => !Directory.Exists(folder) && !File.Exists(leftOver) && !File.Exists(alreadyGone)));
            Assert.True(File.Exists(unreadable));
            // The unreadable list is removed here so later tests, which expect an empty
            // delete-list folder, are not disturbed.
            File.Delete(unreadable);
        }

        [Fact]
        public void DeleteGroup_RemovesTheScriptGroupRecord()
        {
            SqLiteHelper.DataBase.Insert(new ScriptGroupModel { Id = "script-group-1" });
            SqLiteHelper.DataBase.Insert(new ScriptGroupModel { Id = "script-group-2" });

            // A new object carrying only the Id is passed. Only script-group-1 is expected to go,
            // so the record is matched by its primary key.
            OctopusGroupDataManager.DeleteGroup(new ScriptGroupModel { Id = "script-group-1" });
            Assert.Null(SqLiteHelper.DataBase.Find<ScriptGroupModel>("script-group-1"));
            Assert.NotNull(SqLiteHelper.DataBase.Find<ScriptGroupModel>("script-group-2"));
        }

        [Fact]
        public void IconKinds_OfferTheDirectoryCharacterAndDiyKinds()
        {
            // The exact order is checked; None and Search are not among the kinds offered.
            Assert.Equal(new[] { PackIconKind.Dir_Folder, PackIconKind.Dir_Code, PackIconKind.Character_Octopus, PackIconKind.Character_Robot, PackIconKind.Type_Diy },
                OctopusGroupDataManager.IconKinds);
        }
    }
}
