/*
 * Creates the directory only when Directory.Exists reports it missing, leaving an existing one
 * untouched.
 */
using System.IO;

namespace Alsano.CommonUtils.Misc
{
    public static class DirectoryUtils
    {
        public static void CreateFolderIfNotExists(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);

        }

    }
}
