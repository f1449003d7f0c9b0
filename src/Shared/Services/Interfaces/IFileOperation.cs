/*
 * Groups file creation, reading, appending, writing, copying, moving, deletion and existence
 * checks behind one interface, taking paths as strings and content as strings, string lists or
 * bytes.
 */
using System.Collections.Generic;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IFileOperation
    {
        void CreateFile(string filePath);

        void AppendToFile(string path, string content);
        string ReadFile(string filename);

        void FileCopy(string sourceFileName, string destFileName, bool overwrite);

        bool FileExists(string filePath);

        void FileDelete(string filePath);

        void FileMove(string sourceFileName, string destFileName);

        void WriteAllBytes(string filePath, byte[] dataBytes);

        void WriteToFile(string fileName, List<string> content);

        string[] ReadAllLines(string fileName);   
    }
}
