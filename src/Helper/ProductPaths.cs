using System;

namespace BoreOctopus.App.Core.Helper
{
    public static class ProductPaths
    {
        /// <summary>
        /// Holds the database and the groups' folders. Set it before the first use of the database.
        /// </summary>
        public static string AppFolder = AppDomain.CurrentDomain.BaseDirectory;
    }
}
