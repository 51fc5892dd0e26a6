/*
 * Streams a text file's lines lazily as UTF-8, and deletes every file whose name is the given base
 * name plus any extension anywhere under a folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Peltafen.Compliance.IO;

public static class AppFileHelper
{
    public static IEnumerable<string> ReadLines(string path)
    {
        // The file opens only once enumeration starts and closes when it ends or is disposed;
        // ReadWrite sharing lets it read files another process is still writing.
        using var fs = new FileStream(path: path,
            mode: FileMode.Open,
            access: FileAccess.Read,
            share: FileShare.ReadWrite,
            bufferSize: 4096,
            options: FileOptions.SequentialScan);

        using var sr = new StreamReader(fs, System.Text.Encoding.UTF8);
        string line;
        while ((line = sr.ReadLine()) != null)
        {
            yield return line;
        }
    }

    public static void DeleteFilesInFolderIfExists(string folderPath, string fileNameWithoutExtension)
    {
        var directory = new DirectoryInfo(folderPath);

        // The pattern "name.*" matches files with any extension in all subdirectories, and the
        // whole match list is built before the first deletion.
        foreach (var file in directory.GetFiles(fileNameWithoutExtension + ".*", SearchOption.AllDirectories).ToList())
        {
            Abp.IO.FileHelper.DeleteIfExists(file.FullName);
        }
    }
}
