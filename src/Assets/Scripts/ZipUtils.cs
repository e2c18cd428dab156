/*
 * Extracts a zip archive into a folder. It throws FileNotFoundException when the archive is
 * missing and creates the target folder if it does not exist yet.
 */
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static class ZipUtils
{
    public static void Unzip(string zipPath, string outputPath)
    {
        if (!File.Exists(zipPath))
        {
            throw new FileNotFoundException("Zip file not found at path: " + zipPath);
        }

        if (!Directory.Exists(outputPath))
        {
            Directory.CreateDirectory(outputPath);
        }
        
        ZipFile.ExtractToDirectory(zipPath, outputPath);
    }
}
