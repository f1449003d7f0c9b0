/*
 * Wraps System.IO file calls behind IFileOperation. Creates, appends, copies, moves and writes all
 * pass through one static lock shared by every instance, so they run one at a time within the
 * process. Reads, existence checks and plain deletes take no lock and can overlap with a locked
 * write.
 */
using System.Collections.Generic;
using System.IO;


using Fennotra.WebserverSetup.Shared.Services.Interfaces;


namespace Fennotra.WebserverSetup.Shared.Services
{
    public class FileOperation : IFileOperation
    {
        /// <summary>
        /// Being static, the lock covers all instances, but only inside this process; other
        /// processes are not blocked.
        /// </summary>
        private static readonly object _file_operation_lock = new object();

        #region IFileOperation Members

        public void CreateFile(string filePath)
        {
            lock(_file_operation_lock)
            {
                // File.Create truncates an existing file to zero length; Dispose releases the
                // handle at once so later calls can open the file.
                File.Create(filePath).Dispose();
            }
        }

        public void AppendToFile(string path, string content)
        {
            lock (_file_operation_lock)
            {
                File.AppendAllText(path, content);
            }
        }

        public string ReadFile(string filename)
        {
            StreamReader sr = File.OpenText(filename);
            string s = sr.ReadToEnd();
            sr.Close();

            return s;
        }

        public void FileCopy(string sourceFileName, string destFileName, bool overwrite)
        {
            lock(_file_operation_lock)
            {
                File.Copy(sourceFileName, destFileName, overwrite);

            }
            
        }

        public bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        public void FileDelete(string filePath)
        {
            File.Delete(filePath);
        }

        public void FileMove(string sourceFileName, string destFileName)
        {
            lock(_file_operation_lock)
            {
                // Deleting first lets the move replace an existing destination; File.Delete does
                // nothing when the destination is absent. If Move then throws, the old destination
                // is already gone.
                File.Delete(destFileName);
                File.Move(sourceFileName, destFileName);
            }
           
                
        }

        public void WriteAllBytes(string filePath, byte[] dataBytes)
        {
            lock(_file_operation_lock)
            {
                File.WriteAllBytes(filePath, dataBytes);
            }
        }

        public void WriteToFile(string fileName, List<string> content)
        {
            lock(_file_operation_lock)
            {
                // WriteAllLines replaces the whole file and ends every line, including the last,
                // with a newline.
                File.WriteAllLines(fileName, content);
            }
        }

        public string[] ReadAllLines(string fileName)
        {
            return File.ReadAllLines(fileName);
        }


        #endregion
    }
}
