/*
 * Checks that Tools.DirectoryCopy copies a folder tree two levels deep into a folder that already
 * exists, and that it replaces a file already there.
 */
using System;
using System.IO;
using Xunit;

namespace LanraRia.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void DirectoryCopy_CopiesNestedFoldersAndOverwrites()
        {
            // A new GUID folder under the temp path keeps runs apart, and deleting it at the end
            // removes both the source and the copy.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string source = Path.Combine(root, "Freelancer", "data");
            string destination = Path.Combine(root, "game", "data");
            Directory.CreateDirectory(Path.Combine(source, "SHIPS", "LIBERTY"));
            File.WriteAllText(Path.Combine(source, "freelancer.ini"), "new");
            File.WriteAllText(Path.Combine(source, "SHIPS", "shiparch.ini"), "ships");
            File.WriteAllText(Path.Combine(source, "SHIPS", "LIBERTY", "defender.cmp"), "defender");
            Directory.CreateDirectory(destination);
            // The destination already holds a file of the same name containing "old", so the first
            // assert shows that the copy overwrites it.
            File.WriteAllText(Path.Combine(destination, "freelancer.ini"), "old");

            Tools.DirectoryCopy(source, destination, true);

            Assert.Equal("new", File.ReadAllText(Path.Combine(destination, "freelancer.ini")));
            Assert.Equal("ships", File.ReadAllText(Path.Combine(destination, "SHIPS", "shiparch.ini")));
            // This file sits two levels below the source, so it only arrives if each sub folder
            // copy recurses again.
            Assert.Equal("defender", File.ReadAllText(Path.Combine(destination, "SHIPS", "LIBERTY", "defender.cmp")));
            Directory.Delete(root, true);
        }
    }
}
