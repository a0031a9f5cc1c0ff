/*
 * Runs the program with no arguments and then with a folder that does not exist. Each time it
 * expects exactly the two usage lines, and nothing may be created in the working folder.
 */
using System;
using System.IO;
using Xunit;

namespace PelleTo.Tests
{
    public class UsageTests
    {
        [Fact]
        public void MissingOrNonexistentFolderPrintsUsageAndCreatesNothing()
        {
            string work = Directory.CreateTempSubdirectory().FullName;
            string missing = Path.Combine(work, "missing");
            foreach (string[] args in new[] { new string[0], new[] { missing } })
            {
                // A null server leaves POCKET_SERVER unset. Trimming and dropping empty entries
                // makes line endings and blank lines irrelevant.
                string[] lines = Runner.Run(work, null, args).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                Assert.Equal(new[]
                {
                    "This tools needs a valid local path in order to save webpages to disk.",
                    "You must specify a valid path in the form: C:\\>PelleTo.exe c:\\temp"
                }, lines);
            }
            // An empty working folder shows the missing folder was not created.
            Assert.Empty(Directory.GetFileSystemEntries(work));
        }
    }
}
