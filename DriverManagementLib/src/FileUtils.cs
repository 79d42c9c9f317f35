/*
 * File-system helpers for the driver installer: copying a flat set of files into a folder,
 * deleting a folder's files, pruning empty folders bottom-up, locating Program Files and reading a
 * file's version. The removal helpers throw on an empty path or a missing folder, so callers that
 * clean up on a best-effort basis wrap them in try/catch.
 */
using System;
using System.IO;

namespace DriverManagementLib
{
    static class FileUtils
    {

        /// <summary>
        /// Deletes all files in the specified directory.
        /// </summary>
        /// <param name="directory">Path to the directory.</param>
        internal static void RemoveAllFilesFromDirectory(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentException("Directory path cannot be null or empty.", nameof(directory));
            }

            if (!Directory.Exists(directory))
            {
                throw new DirectoryNotFoundException("The specified directory does not exist: " + directory);
            }

            // Only top-level files are deleted; subfolders keep their contents, and a file that
            // cannot be deleted throws and leaves the remaining files in place.
            string[] files = Directory.GetFiles(directory);
            foreach (string file in files)
            {

                File.Delete(file);

            }
        }

        /// <summary>
        /// Empty means no files and no subfolders; a missing folder throws from Directory.GetFiles.
        /// </summary>
        internal static bool IsFolderEmpty(string folderPath)
        {
            return Directory.GetFiles(folderPath).Length == 0 && Directory.GetDirectories(folderPath).Length == 0;
        }

        /// <summary>
        /// Deletes the folder and its subfolders bottom-up wherever they are empty. For A\Camera
        /// with Camera already emptied, Camera is deleted first, which leaves A empty, so A goes
        /// too; a file anywhere keeps its folder and every folder above it.
        /// </summary>
        internal static void RemoveFolderIfEmpty(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                throw new ArgumentException("Folder path cannot be null or empty.", nameof(folderPath));
            }

            if (!Directory.Exists(folderPath))
            {
                throw new DirectoryNotFoundException("The specified folder does not exist: " + folderPath);
            }

            try
            {
                // Recursively check and delete subfolders
                string[] subFolders = Directory.GetDirectories(folderPath);
                foreach (string subFolder in subFolders)
                {
                    RemoveFolderIfEmpty(subFolder);
                }

                // Check and delete the current folder
                if (IsFolderEmpty(folderPath))
                {
                    // Directory.Delete without recursion removes only an empty folder, which the
                    // check above ensures.
                    Directory.Delete(folderPath);
                }
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Copies the specified files to the designated directory.
        /// </summary>
        /// <param name="files">Array of full file paths to copy.</param>
        /// <param name="destinationDirectory">The directory path to copy the files into.</param>
        internal static void CopyFilesToDirectory(string[] files, string destinationDirectory)
        {
            // An empty array throws, so Install with an empty source folder fails through its
            // catch.
            if (files == null || files.Length == 0)
            {
                throw new ArgumentException("The file array cannot be null or empty.", nameof(files));
            }

            if (string.IsNullOrEmpty(destinationDirectory))
            {
                throw new ArgumentException("The destination directory path cannot be null or empty.", nameof(destinationDirectory));
            }

            // Ensure the destination directory exists, if not, create it.
            if (!Directory.Exists(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            // Copy each file to the destination directory.
            foreach (var filePath in files)
            {
                // Each entry is checked during the copy, so a bad entry throws after the earlier
                // files have already been copied.
                if (string.IsNullOrEmpty(filePath))
                {
                    throw new ArgumentException("File path cannot be null or empty.", nameof(files));
                }

                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException("The source file does not exist: " + filePath);
                }

                // Copies flat by file name: two sources with the same name overwrite each other
                // and the last one wins.
                string destinationPath = Path.Combine(destinationDirectory, Path.GetFileName(filePath));
                File.Copy(filePath, destinationPath, true); // 'true' to allow overwriting existing files
            }
        }



        internal static string GetProgramFilesDirectory()
        {
            // For a 32-bit process on 64-bit Windows this resolves to the x86 Program Files
            // folder.
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }

        internal static string GetFileVersion(string path)
        {
            try
            {
                System.Diagnostics.FileVersionInfo versionInfo =
                    System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                // Unknown covers a file without a version resource as well as any exception, such
                // as a missing file.
                return versionInfo.FileVersion ?? "Unknown";
            }
            catch (Exception)
            {
                return "Unknown";
            }
        }

    }


}
