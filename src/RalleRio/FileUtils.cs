/*
 * Wraps System.IO file and directory calls behind IFileUtils, so callers work with paths and
 * streams rather than the file system directly. Info and GetContacts both fill FileItem objects
 * with the file's size and UTC last-write time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RalleRio.Contact;

namespace RalleRio
{
    public class FileUtils : IFileUtils
    {
        public bool FolderExists(string path)
        {
            return Directory.Exists(path);
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public Stream OpenRead(string path)
        {
            return File.OpenRead(path);
        }

        public Stream OpenWrite(string path)
        {
            // File.Create empties an existing file first, so no old bytes remain past the newly
            // written data.
            return File.Create(path);
        }

        public byte[] ReadAllBytes(string path)
        {
            return File.ReadAllBytes(path);
        }

        public string ReadAllText(Stream stream)
        {
            // The reader is never disposed, so the caller's stream is left open; reading starts at
            // the stream's current position.
            var sr = new StreamReader(stream);
            return sr.ReadToEnd();
        }

        public void Delete(string path)
        {
            File.Delete(path);
        }

        public void Info(FileItem fileItem)
        {
            var info = new FileInfo(fileItem.FullName);
            fileItem.FileSize = info.Length;
            fileItem.Modified = info.LastWriteTimeUtc;
        }

        public string ConfigFolder
        {
            get
            {
                var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var path = Path.Combine(appDataPath, "BranoRa");
                // Runs on every read of the property; CreateDirectory does nothing when the folder
                // already exists.
                Directory.CreateDirectory(path);

                return path;
            }
        }

        public IList<FileItem> GetContacts(string path)
        {
            // Lists only files directly in this folder, not in subfolders.
            var files = new DirectoryInfo(path).GetFiles();
            var contacts = new List<FileItem>(files.Length);

            // Files whose extension ContactItem rejects are skipped.
            foreach (var info in files)
                if (ContactItem.IsSupportedExt(info.Extension))
                    contacts.Add(new FileItem
                    {
                        FileName = info.Name,
                        FilePath = info.DirectoryName,
                        FileSize = info.Length,
                        Modified = info.LastWriteTimeUtc
                    });

            return contacts;
        }
    }
}
