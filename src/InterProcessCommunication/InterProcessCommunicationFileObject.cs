/*
 * Serializable record of one file sent between processes: identifier, description, path.
 */
using System;

namespace EasyPDF.InterProcessCommunication
{
    [Serializable]
    public class InterProcessCommunicationFileObject
    {
        public int Identifier;
        public string FileDescription;
        public string FullFilePath;
    }
}
