/*
 * Exercises OctopusDataManager, the script cache, and one case saving a script, a step and a group
 * twice in quick succession. Saves are awaited with Support.Until. Deletes and Get are checked
 * right after the call.
 */
using System;
using System.Linq;
using BoreOctopus.App.Core.DataBase;
using BoreOctopus.App.Core.OctopusClassLibrary.Models;
using Xunit;

namespace CopySourceCodeForPackage.Tests
{
    public class ScriptTests
    {
        static OctopusInfoModel Script(string id, int index, params string[] stepIds)
        {
            // GroupId is derived from the id, e.g. "load-s1-group". No group row is saved, so
            // these scripts exist without their group.
            var script = new OctopusInfoModel { Id = id, GroupId = id + "-group", Index = index };
            foreach (var stepId in stepIds)
            {
                // Steps keep the default Index 0 and get the script text "run " plus their id.
                script.FootCollection.Add(new OctopusFootModel { Id = stepId, OctopusId = id, Script = "run " + stepId });
            }
            return script;
        }

        static OctopusInfoModelForDb Row(string id)
        {
            return SqLiteHelper.DataBase.Find<OctopusInfoModelForDb>(id);
        }

        [Fact]
        public void LoadAndQuery_ReadsTheDatabaseIntoAnEmptyCacheOrderedByIndex()
        {
            OctopusDataManager.UpdateAll(new[] { Script("load-s1", 2), Script("load-s2", 1) });
            Assert.True(Support.Until(() => Row("load-s1") != null && Row("load-s2") != null));

            // With the cache emptied, reads must come from the database, ordered by Index (load-s2
            // has 1, load-s1 has 2).
            OctopusDataManager.ModelsDictionary.Clear();
            Assert.Equal(new[] { "load-s2", "load-s1" }, OctopusDataManager.GetAll().Where(x => x.Id.StartsWith("load-")).Select(x => x.Id));
            Assert.Equal(new[] { "load-s2", "load-s1" }, OctopusDataManager.GetAll(x => x.Id.StartsWith("load-")).Select(x => x.Id));
            Assert.Equal(1, OctopusDataManager.CountAll(x => x.Id == "load-s1"));
            Assert.Equal(2, OctopusDataManager.Get("load-s1").Index);
            OctopusDataManager.ModelsDictionary.Clear();
            OctopusDataManager.Reset();
            Assert.Equal(2, OctopusDataManager.CountAll(x => x.Id.StartsWith("load-")));
            var ran = false;
            // TimeStart is expected to run the action and keep its exception from escaping; ran
            // confirms the action ran before the call returned.
            OctopusDataManager.TimeStart(() => { ran = true; throw new InvalidOperationException(); }, "swallowed");
            Assert.True(ran);
        }

        [Fact]
        public void Save_WritesNewAndKnownScriptsWithTheirSteps()
        {
            var known = Script("save-s1", 0, "save-s1-f1", "save-s1-f2");
            OctopusDataManager.Update(known);
            Assert.True(Support.Until(() => Row("save-s1") != null && OctopusFootDataManager.Get("save-s1-f2") != null));

            // A known script and a new one in one batch: both reach the database.
            known.Index = 7;
            // The known script now has Index 7. The batch must update it and also insert save-s2
            // with its step.
            OctopusDataManager.UpdateAll(new[] { known, Script("save-s2", 1, "save-s2-f1") });
            Assert.True(Support.Until(() => Row("save-s1")?.Index == 7 && Row("save-s2") != null && OctopusFootDataManager.Get("save-s2-f1") != null));
        }

        [Fact]
        public void SaveTwice_NewItemThenChangedAtOnce_KeepsTheLatestValues()
        {
            var script = Script("twice-s1", 0);
            var step = new OctopusFootModel { Id = "twice-f1", OctopusId = "twice-owner", Script = "run" };
            var group = new OctopusGroupModel { Id = "twice-g1" };
            OctopusDataManager.UpdateAll(new[] { script });
            OctopusFootDataManager.UpdateAll(new[] { step });
            OctopusGroupDataManager.UpdateAll(new[] { group });
            // All three objects are changed to Index 3 and saved again right away, possibly before
            // the first writes land. The database is expected to end with 3, so the later save
            // wins.
            script.Index = step.Index = group.Index = 3;
            OctopusDataManager.UpdateAll(new[] { script });
            OctopusFootDataManager.UpdateAll(new[] { step });
            OctopusGroupDataManager.UpdateAll(new[] { group });
            Assert.True(Support.Until(() => Row("twice-s1")?.Index == 3 && OctopusFootDataManager.Get("twice-f1")?.Index == 3
                && SqLiteHelper.DataBase.Find<OctopusGroupModelForDb>("twice-g1")?.Index == 3));
        }

        [Fact]
        public void Delete_RemovesTheScriptAndItsSteps()
        {
            var script = Script("delete-s1", 0, "delete-s1-f1", "delete-s1-f2");
            // A script with no steps, to show Delete needs no steps to work on.
            var bare = Script("delete-s2", 1);
            OctopusDataManager.UpdateAll(new[] { script, bare });
            Assert.True(Support.Until(() => Row("delete-s2") != null && OctopusFootDataManager.Get("delete-s1-f2") != null));

            OctopusDataManager.Delete(script);
            Assert.Null(Row("delete-s1"));
            Assert.Null(OctopusFootDataManager.Get("delete-s1-f1"));
            Assert.Null(OctopusFootDataManager.Get("delete-s1-f2"));
            // A CountAll of 0 shows the cache entry is removed along with the row.
            Assert.Equal(0, OctopusDataManager.CountAll(x => x.Id == "delete-s1"));
            // A script with no steps is deleted too.
            OctopusDataManager.Delete(bare);
            Assert.Null(Row("delete-s2"));
        }

        [Fact]
        public void Get_MissingId_Throws()
        {
            // For a missing id, scripts and groups throw InvalidOperationException, while steps
            // give null.
            Assert.Throws<InvalidOperationException>(() => OctopusDataManager.Get("missing-script"));
            Assert.Throws<InvalidOperationException>(() => OctopusGroupDataManager.Get("missing-group"));
            Assert.Null(OctopusFootDataManager.Get("missing-step"));
        }
    }
}
