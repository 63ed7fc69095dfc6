/*
 * Hides file-system access behind one interface: existence checks, streams, whole-file reads,
 * deletion, the configuration folder, listing contact files and reporting on one item.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace RalleRio
{
    public interface IFileUtils
    {
        bool FolderExists(String path);

        bool FileExists(String path);

        Stream OpenRead(string path);

        Stream OpenWrite(string path);

        byte[] ReadAllBytes(String path);
        String ReadAllText(Stream stream);

        void Delete(String path);

        String ConfigFolder { get; }

        IList<FileItem> GetContacts(String path);

        void Info(FileItem fileItem);
    }
}
