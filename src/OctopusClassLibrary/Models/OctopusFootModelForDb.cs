/*
 * The SQLite row for a step, keyed by Id, with the same four fields as OctopusFootModel. The
 * model-taking constructor copies them over for writing. The parameterless one lets sqlite-net
 * create rows when it reads the table.
 */
using SQLite;

namespace BoreOctopus.App.Core.OctopusClassLibrary.Models
{
    public class OctopusFootModelForDb
    {
        [PrimaryKey]
        public string Id { get; set; }
        public string OctopusId { get; set; }
        public int Index { get; set; }
        public string Script { get; set; }

        public OctopusFootModelForDb()
        {
        }

        public OctopusFootModelForDb(OctopusFootModel item)
        {
            Id = item.Id;
            OctopusId = item.OctopusId;
            Index = item.Index;
            Script = item.Script;
        }
    }
}
