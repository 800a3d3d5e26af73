/*
 * The SQLite row for a script, keyed by Id, with its GroupId and Index. Its steps are not stored
 * here but as step rows whose OctopusId names it.
 */
using SQLite;

namespace BoreOctopus.App.Core.OctopusClassLibrary.Models
{
    public class OctopusInfoModelForDb
    {
        [PrimaryKey]
        public string Id { get; set; }
        public string GroupId { get; set; }
        public int Index { get; set; }

        public OctopusInfoModelForDb()
        {
        }

        public OctopusInfoModelForDb(OctopusInfoModel item)
        {
            Id = item.Id;
            GroupId = item.GroupId;
            Index = item.Index;
        }
    }
}
