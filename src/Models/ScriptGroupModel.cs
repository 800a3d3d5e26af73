/*
 * A database row that holds only its string primary key, Id.
 */
using SQLite;

namespace BoreOctopus.App.Core.Models
{
    public class ScriptGroupModel
    {
        [PrimaryKey]
        public string Id { get; set; }
    }
}
