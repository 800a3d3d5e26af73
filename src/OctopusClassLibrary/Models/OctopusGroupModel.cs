using System.Linq;
using BoreOctopus.App.Core.Controls;
using CopySourceCodeForPackage;

namespace BoreOctopus.App.Core.OctopusClassLibrary.Models
{
    /// <summary>
    /// A group of scripts.
    /// </summary>
    public class OctopusGroupModel
    {
        public string Id { get; set; }
        public int Index { get; set; }
        public bool IsDelete { get; set; }
        public SmartCollection<OctopusInfoModel> OctopusCollection { get; set; } = new SmartCollection<OctopusInfoModel>();

        public OctopusGroupModel()
        {
        }

        public OctopusGroupModel(OctopusGroupModelForDb item)
        {
            Id = item.Id;
            Index = item.Index;
            IsDelete = item.IsDelete;
            // A group made from its row holds the scripts that name it, so Update and Delete reach them.
            OctopusCollection = new SmartCollection<OctopusInfoModel>(OctopusDataManager.GetAll().Where(x => x.GroupId == Id).ToList());
        }
    }
}
