using System.Linq;
using BoreOctopus.App.Core.Controls;
using CopySourceCodeForPackage;

namespace BoreOctopus.App.Core.OctopusClassLibrary.Models
{
    /// <summary>
    /// A script of a group, with its steps.
    /// </summary>
    public class OctopusInfoModel
    {
        public string Id { get; set; }
        public string GroupId { get; set; }
        public int Index { get; set; }
        public SmartCollection<OctopusFootModel> FootCollection { get; set; } = new SmartCollection<OctopusFootModel>();

        public OctopusInfoModel()
        {
        }

        public OctopusInfoModel(OctopusInfoModelForDb item)
        {
            Id = item.Id;
            GroupId = item.GroupId;
            Index = item.Index;
            // A script made from its row holds the steps that name it, so Update and Delete reach them.
            FootCollection = new SmartCollection<OctopusFootModel>(OctopusFootDataManager.GetAll().Where(x => x.OctopusId == Id).ToList());
        }
    }
}
