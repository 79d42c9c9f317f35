/*
 * Checks FileUtils in a fresh folder tree under the temp directory. Copying creates the target
 * folder and overwrites existing files, and pruning removes empty subfolders but keeps a folder
 * while any file remains below it. Missing input throws, and an unversioned or missing file
 * reports "Unknown".
 */
using System;
using System.IO;
using Xunit;

namespace DriverManagementLib.Tests
{
    public class FileUtilsTests : IDisposable
    {
        /// <summary>
        /// A new Guid in "N" form gives every test instance its own root, since xUnit builds a
        /// fresh class instance for each test and calls Dispose after each one, so tests never see
        /// each other's files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "FileUtilsTests-" + Guid.NewGuid().ToString("N"));
        private readonly string talnotroFolder;
        private readonly string cameraFolder;

        /// <summary>
        /// Only paths are built here and nothing is created on disk, which the missing-folder test
        /// depends on.
        /// </summary>
        public FileUtilsTests()
        {
            talnotroFolder = Path.Combine(root, "talnotro");
            cameraFolder = Path.Combine(talnotroFolder, "Camera");
        }

        public void Dispose()
        {
            // A test may finish without ever creating the root, and Directory.Delete throws on a
            // folder that does not exist.
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }

        private string WriteFile(string folder, string name, string content)
        {
            // Creating the folder first lets callers write at any depth of the tree; WriteAllText
            // replaces an existing file, which the overwrite test uses to change the source
            // content.
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void CopyFilesToDirectory_CreatesTheInstallFolderAndOverwritesFiles()
        {
            var source = Path.Combine(root, "source");
            WriteFile(source, "talnotroCameraDriver.inf", "old inf");
            WriteFile(source, "talnotroCameraDriver.dll", "dll");

            // The camera folder does not exist yet, so this also checks that the copy creates it.
            FileUtils.CopyFilesToDirectory(Directory.GetFiles(source), cameraFolder);
            Assert.Equal(2, Directory.GetFiles(cameraFolder).Length);

            WriteFile(source, "talnotroCameraDriver.inf", "new inf");
            FileUtils.CopyFilesToDirectory(Directory.GetFiles(source), cameraFolder);
            Assert.Equal("new inf", File.ReadAllText(Path.Combine(cameraFolder, "talnotroCameraDriver.inf")));
        }

        [Fact]
        public void Cleanup_RemovesTheTalnotroFolderOnlyWhenNoFileIsLeft()
        {
            var serviceFolder = Path.Combine(talnotroFolder, "Service");
            WriteFile(cameraFolder, "talnotroCameraDriver.inf", "inf");
            WriteFile(cameraFolder, "mmhmmcameradriver.cat", "cat");
            WriteFile(serviceFolder, "talnotroCameraService.exe", "exe");

            FileUtils.RemoveAllFilesFromDirectory(cameraFolder);
            Assert.Empty(Directory.GetFiles(cameraFolder));

            // The camera folder is now empty and is removed, but the parent stays because the
            // service folder still holds a file.
            FileUtils.RemoveFolderIfEmpty(talnotroFolder);
            Assert.False(Directory.Exists(cameraFolder));
            Assert.True(File.Exists(Path.Combine(serviceFolder, "talnotroCameraService.exe")));

            FileUtils.RemoveAllFilesFromDirectory(serviceFolder);
            FileUtils.RemoveFolderIfEmpty(talnotroFolder);
            Assert.False(Directory.Exists(talnotroFolder));
        }

        [Fact]
        public void MissingFoldersAndFiles_AreReportedAsErrors()
        {
            Assert.Throws<DirectoryNotFoundException>(() => FileUtils.RemoveAllFilesFromDirectory(cameraFolder));
            Assert.Throws<DirectoryNotFoundException>(() => FileUtils.RemoveFolderIfEmpty(talnotroFolder));
            Assert.Throws<ArgumentException>(() => FileUtils.CopyFilesToDirectory(new string[0], cameraFolder));
            Assert.Throws<FileNotFoundException>(() => FileUtils.CopyFilesToDirectory(new[] { Path.Combine(root, "missing.inf") }, cameraFolder));
        }

        [Fact]
        public void GetFileVersion_IsUnknownForAFileWithoutVersion()
        {
            Assert.Equal("Unknown", FileUtils.GetFileVersion(WriteFile(root, "talnotroCameraDriver.dll", "no version")));
            Assert.Equal("Unknown", FileUtils.GetFileVersion(Path.Combine(root, "missing.dll")));
        }
    }
}
