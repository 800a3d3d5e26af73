using System;
using System.IO;
using System.Threading;
using BoreOctopus.App.Core.Helper;
using BoreOctopus.App.Core.Models;
using BoreOctopus.App.Core.OctopusClassLibrary.Models;
using SQLite;

namespace BoreOctopus.App.Core.DataBase
{
    public static class SqLiteHelper
    {
        // The file is fixed when SqLiteHelper is first used.
        static readonly string dataBasePath = Path.Combine(ProductPaths.AppFolder, "Octopus.db");

        // The managers write from several threads at once, each batch in a transaction, so each
        // thread gets its own connection to the file; the busy timeout lets it wait for another's.
        static readonly ThreadLocal<SQLiteConnection> connection = new ThreadLocal<SQLiteConnection>(() =>
        {
            var dataBase = new SQLiteConnection(dataBasePath) { BusyTimeout = TimeSpan.FromSeconds(30) };
            dataBase.CreateTables<OctopusInfoModelForDb, OctopusFootModelForDb, OctopusGroupModelForDb, ScriptGroupModel>();
            return dataBase;
        });

        public static SQLiteConnection DataBase => connection.Value;
    }
}
