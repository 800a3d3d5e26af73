/*
 * Exercises OctopusFootDataManager on its own. Every step is owned by the fixed id "step-owner",
 * and no script is saved for it. Steps are loaded through an emptied cache, left out on load when
 * their Script is null, saved new and changed, and deleted.
 */
using System.Linq;
using BoreOctopus.App.Core.DataBase;
using BoreOctopus.App.Core.OctopusClassLibrary.Models;
using Xunit;

namespace CopySourceCodeForPackage.Tests
{
    public class StepTests
    {
        static OctopusFootModel Step(string id, int index, string script = "run")
        {
            // Script defaults to "run" so that loaded steps are kept; one test passes null
            // instead.
            return new OctopusFootModel { Id = id, OctopusId = "step-owner", Index = index, Script = script };
        }

        [Fact]
        public void LoadAndQuery_ReadsTheDatabaseIntoAnEmptyCacheOrderedByIndex()
        {
            OctopusFootDataManager.UpdateAll(new[] { Step("fload-1", 2), Step("fload-2", 1) });
            Assert.True(Support.Until(() => OctopusFootDataManager.Get("fload-1") != null && OctopusFootDataManager.Get("fload-2") != null));

            // Emptying the cache forces GetAll to read the rows, which come back ordered by Index:
            // fload-2 (1) before fload-1 (2).
            OctopusFootDataManager.ModelsDictionary.Clear();
            Assert.Equal(new[] { "fload-2", "fload-1" }, OctopusFootDataManager.GetAll().Where(x => x.Id.StartsWith("fload-")).Select(x => x.Id));
            Assert.Equal(new[] { "fload-2", "fload-1" }, OctopusFootDataManager.GetAll(x => x.Id.StartsWith("fload-")).Select(x => x.Id));
            Assert.Equal(1, OctopusFootDataManager.CountAll(x => x.Id == "fload-1"));
            Assert.Equal(2, OctopusFootDataManager.Get("fload-1").Index);
            OctopusFootDataManager.ModelsDictionary.Clear();
            OctopusFootDataManager.Reset();
            Assert.Equal(2, OctopusFootDataManager.CountAll(x => x.Id.StartsWith("fload-")));
        }

        [Fact]
        public void Load_LeavesOutStepsWithNoScript()
        {
            // A step with a null Script is still written, as Find confirms. After Reset, though,
            // neither CountAll nor Get sees it.
            OctopusFootDataManager.Update(Step("fnull-1", 0, null));
            Assert.True(Support.Until(() => SqLiteHelper.DataBase.Find<OctopusFootModelForDb>("fnull-1") != null));

            OctopusFootDataManager.Reset();
            Assert.Equal(0, OctopusFootDataManager.CountAll(x => x.Id == "fnull-1"));
            Assert.Null(OctopusFootDataManager.Get("fnull-1"));
        }

        [Fact]
        public void Save_WritesNewAndKnownSteps()
        {
            var known = Step("fsave-1", 0);
            OctopusFootDataManager.Update(known);
            Assert.True(Support.Until(() => OctopusFootDataManager.Get("fsave-1") != null));

            // Only Script changes on the same object; the row is expected to be updated to
            // "changed".
            known.Script = "changed";
            OctopusFootDataManager.UpdateAll(new[] { known, Step("fsave-2", 1) });
            Assert.True(Support.Until(() => OctopusFootDataManager.Get("fsave-1")?.Script == "changed" && OctopusFootDataManager.Get("fsave-2") != null));
        }

        [Fact]
        public void Delete_RemovesTheStep()
        {
            var step = Step("fdelete-1", 0);
            OctopusFootDataManager.UpdateAll(new[] { step });
            Assert.True(Support.Until(() => OctopusFootDataManager.Get("fdelete-1") != null));

            // Delete is expected to act at once: both Get and CountAll miss the step right after
            // the call.
            OctopusFootDataManager.Delete(step);
            Assert.Null(OctopusFootDataManager.Get("fdelete-1"));
            Assert.Equal(0, OctopusFootDataManager.CountAll(x => x.Id == "fdelete-1"));
        }
    }
}
