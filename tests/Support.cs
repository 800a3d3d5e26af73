using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using BoreOctopus.App.Core.Helper;
using Xunit;

// The managers are static and share one database, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CopySourceCodeForPackage.Tests
{
    internal static class Support
    {
        // Runs before the first test, so the database goes into a new folder of its own.
        [ModuleInitializer]
        internal static void SetAppFolder()
        {
            ProductPaths.AppFolder = Directory.CreateTempSubdirectory().FullName;
        }

        // The writers run in the background: waits a few seconds at most for the condition.
        internal static bool Until(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }
    }
}
