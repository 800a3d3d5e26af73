/*
 * A step of a script, holding its own Id, its script's Id in OctopusId, its position in Index and
 * its Script text. The second constructor copies each of these fields from an
 * OctopusFootModelForDb row.
 */
namespace BoreOctopus.App.Core.OctopusClassLibrary.Models
{
    /// <summary>
    /// A step of a script.
    /// </summary>
    public class OctopusFootModel
    {
        public string Id { get; set; }
        public string OctopusId { get; set; }
        public int Index { get; set; }
        public string Script { get; set; }

        public OctopusFootModel()
        {
        }

        public OctopusFootModel(OctopusFootModelForDb item)
        {
            Id = item.Id;
            OctopusId = item.OctopusId;
            Index = item.Index;
            Script = item.Script;
        }
    }
}
