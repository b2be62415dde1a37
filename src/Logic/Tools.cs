using System.IO;

namespace LanraRia
{
    static class Tools
    {
        /// <summary>
        /// Copies the files of a folder, overwriting existing ones,
        /// and with copySubDirs also all of its sub folders
        /// </summary>
        public static void DirectoryCopy(string source, string destination, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(source);
            FileInfo[] files = dir.GetFiles();

            Directory.CreateDirectory(destination);
            foreach (FileInfo file in files)
                file.CopyTo(Path.Combine(destination, file.Name), true);

            if (copySubDirs)
            {
                foreach (DirectoryInfo subDir in dir.GetDirectories())
                    DirectoryCopy(subDir.FullName, Path.Combine(destination, subDir.Name), true);
            }
        }
    }
}
