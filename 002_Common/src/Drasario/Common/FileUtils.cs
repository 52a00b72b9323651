using System.Collections;
using System.IO;
using UnityEngine;
using System;

namespace Drasario.Common
{
    public class FileUtils
    {
        public static void CreateDirectory(string directoryPath)
        {
            Directory.CreateDirectory(directoryPath);
        }

        /// <summary>
        /// Clearing read-only first lets FileMode.Create truncate an existing read-only file
        /// instead of failing. BinaryWriter.Write(byte[]) writes the raw bytes with no length
        /// prefix, so the file holds exactly bytesContent.
        /// </summary>
        public static void SaveBytesToDisk(string filePath, byte[] bytesContent)
        {
            CreateDirectory(Path.GetDirectoryName(filePath));
            RemoveReadOnly(filePath);
            using (BinaryWriter writer = new BinaryWriter(File.Open(filePath, FileMode.Create)))
            {
                writer.Write(bytesContent);
            }
        }

        public static byte[] ReadBytesFromDisk(string filePath)
        {
            return File.ReadAllBytes(filePath);
        }

        /// <summary>
        /// Existence is checked before reading, so a missing file returns false with bytes set to
        /// null instead of throwing.
        /// </summary>
        public static bool TryReadBytesFromDisk(string filePath, out byte[] bytes)
        {
            if (File.Exists(filePath))
            {
                bytes = ReadBytesFromDisk(filePath);
                return true;
            }
            else
            {
                bytes = null;
                return false;
            }
        }

        /// <summary>
        /// Runs as a coroutine that the caller must start; with a null callback it reads nothing.
        /// On success the callback gets the bytes and true; otherwise it gets null and false after
        /// a warning is logged.
        /// </summary>
        public static IEnumerator ReadBytesFromDiskAsync(string filePath, Action<byte[], bool> callback)
        {
            if (callback != null)
            {
                //WWW url must have pattern like file:///
                WWW data = new WWW(filePath);
                yield return data;
                if (string.IsNullOrEmpty(data.error))
                {
                    callback.Invoke(data.bytes,true);
                }
                else
                {
                    Logger.LogWarning("FileUtils", "ReadBytesFromDiskAsync : " + filePath + " : " + data.error);
                    callback.Invoke(null, false);
                }
            }
        }

        /// <summary>
        /// Read-only is cleared first so that File.Delete and the recursive Directory.Delete do not
        /// fail on read-only entries. A path that is neither a file nor a directory is ignored.
        /// </summary>
        public static void DeleteFromDisk(string path)
        {
            RemoveReadOnly(path);

            if (File.Exists(path))
            {
                File.Delete(path);
                return;
            }
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
                return;
            }
        }

        /// <summary>
        /// Works like DeleteFromDisk but reports success. It warns about a missing path unless the
        /// path ends in .meta.
        /// </summary>
        public static bool TryDeleteFromDisk(string path)
        {
            RemoveReadOnly(path);

            if (File.Exists(path))
            {
                File.Delete(path);
                return true;
            }
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
                return true;
            }
            if (Path.GetExtension(path) != ".meta")
            {
                Logger.LogWarning("FileUtils", "Cannot delete " + path + ". Not found.");
            }
            return false;
        }

        /// <summary>
        /// Empties the directory depth first: files go first, then each subdirectory once it has
        /// been emptied, deleted non-recursively. The directory itself is kept.
        /// </summary>
        public static void ClearAndDeleteDirectory(string directoryPath)
        {
            var directory = new DirectoryInfo(directoryPath);

            foreach (var file in directory.GetFiles())
            {
                file.Delete(); 
            }

            foreach (var subDirectory in directory.GetDirectories())
            {
                ClearAndDeleteDirectory(subDirectory.FullName);
                subDirectory.Delete();
            }
        }
        /// <summary>
        /// Works depth first, so a parent whose only content was empty subdirectories is removed in
        /// the same call; the top directory itself is never deleted. For R/a/b/c with no files, a
        /// call on R removes c, then b, then a.
        /// </summary>
        public static void ClearEmptyDirectories(string directoryPath)
        {
            foreach (var directory in Directory.GetDirectories(directoryPath))
            {
                ClearEmptyDirectories(directory);
                if (Directory.GetFiles(directory).Length == 0 && Directory.GetDirectories(directory).Length == 0)
                {
                    Directory.Delete(directory, false);
                }
            }
        }

        public static bool IsFilePresent(string path)
        {
            return File.Exists(path);
        }

        public static bool IsDirectoryPresent(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Searches every subdirectory and counts only files, so a tree of empty folders counts as
        /// empty. By default .meta files are not counted, so a folder holding only x.meta is empty.
        /// </summary>
        public static bool IsDirectoryEmpty(string path, bool ignoreMetaFile = true)
        {
            var files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);                   
            if (ignoreMetaFile)
            {
                var filesWithoutMeta = 0;
                for (var i = 0; i < files.Length; i++)
                {
                    if (Path.GetExtension(files[i]) != ".meta")
                    {
                        ++filesWithoutMeta;
                    }
                }
                return filesWithoutMeta == 0;
            }
            return files.Length == 0;
        }
        
        /// <summary>
        /// A file is changed and logged only when it is read-only, but a directory is logged on
        /// every call whether or not it was read-only. A path that does not exist is ignored.
        /// </summary>
        public static void RemoveReadOnly(string path)
        {
            if (File.Exists(path))
            {
                FileAttributes attribs = File.GetAttributes(path);

                if ((attribs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    attribs &= ~FileAttributes.ReadOnly;
                    File.SetAttributes(path, attribs);
                    Logger.LogWarning("FileUtils", "The file " + Path.GetFileName(path) + " readOnly status has been remove automatically.\n You need to checkout the file to ensure coherency.");
                }
            }
            else if (Directory.Exists(path))
            {
                var directory = new DirectoryInfo(path);
                // Clears read-only on the directory and, recursively, on its files and
                // subdirectories.
                directory.Attributes = directory.Attributes & ~FileAttributes.ReadOnly;
                Logger.LogWarning("FileUtils", "The directory " + Path.GetFileName(path) + " readOnly status has been remove automatically.\n You need to checkout the file to ensure coherency.");
                var filesInDirectory = Directory.GetFileSystemEntries(path);
                foreach (var fileInDirectory in filesInDirectory)
                {
                    RemoveReadOnly(fileInDirectory);
                }
            }
        }

    }
}
