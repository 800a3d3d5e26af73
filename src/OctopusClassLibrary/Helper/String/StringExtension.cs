/*
 * Extensions that treat a string as a folder path: one checks that the folder exists, the other
 * deletes it, recursively if asked.
 */
using System.IO;

namespace BoreOctopus.App.Core.OctopusClassLibrary.Helper.String
{
    public static class StringExtension
    {
        public static bool IsDirectory(this string path)
        {
            return Directory.Exists(path);
        }

        public static void DeleteDirectory(this string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }
    }
}
