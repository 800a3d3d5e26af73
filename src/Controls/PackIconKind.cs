namespace BoreOctopus.App.Core.Controls
{
    /// <summary>
    /// Stand-in for the icon kinds of the program's icon set: a few of them, of which
    /// OctopusGroupDataManager.IconKinds offers those for groups.
    /// </summary>
    public enum PackIconKind
    {
        None,
        Dir_Folder,
        Dir_Code,
        Character_Octopus,
        Character_Robot,
        Type_Diy,
        Search
    }
}
