/*
 * The SQLite row for a group, keyed by Id, holding Index and IsDelete. It holds no scripts: those
 * are stored as their own rows, whose GroupId names the group.
 */
using SQLite;

namespace BoreOctopus.App.Core.OctopusClassLibrary.Models
{
    public class OctopusGroupModelForDb
    {
        [PrimaryKey]
        public string Id { get; set; }
        public int Index { get; set; }
        public bool IsDelete { get; set; }

        public OctopusGroupModelForDb()
        {
        }

        public OctopusGroupModelForDb(OctopusGroupModel item)
        {
            Id = item.Id;
            Index = item.Index;
            IsDelete = item.IsDelete;
        }
    }
}
