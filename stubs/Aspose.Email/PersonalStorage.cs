// A plain stand-in for the PST classes of the paid Aspose.Email library: no served package writes
// PST files. Instead of a PST it writes a plain-text record of the store's name, of each folder
// path that is created and of each message that is added. Like a PST, the file stays open until
// the storage is disposed, and what is written is complete only then.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Aspose.Email.Mapi;

namespace Aspose.Email.Mapi
{
    public class MapiMessage
    {
        internal string Subject;
        internal DateTime Date;

        public static MapiMessage FromMailMessage(MailMessage message)
        {
            return new MapiMessage { Subject = message.Subject, Date = message.Date };
        }
    }
}

namespace Aspose.Email.Storage.Pst
{
    public enum FileFormatVersion
    {
        Unicode
    }

    public class PersonalStorage : IDisposable
    {
        private readonly StreamWriter writer;

        private PersonalStorage(string path)
        {
            writer = new StreamWriter(path);
            Store = new MessageStore(writer);
            RootFolder = new FolderInfo(writer, string.Empty);
        }

        public MessageStore Store { get; private set; }

        public FolderInfo RootFolder { get; private set; }

        public static PersonalStorage Create(string path, FileFormatVersion version)
        {
            return new PersonalStorage(path);
        }

        public void Dispose()
        {
            writer.Dispose();
        }
    }

    public class MessageStore
    {
        private readonly TextWriter writer;

        internal MessageStore(TextWriter writer)
        {
            this.writer = writer;
        }

        public void ChangeDisplayName(string name)
        {
            writer.Write(@"Store: " + name + "\n");
        }
    }

    public class FolderInfo
    {
        private readonly TextWriter writer;
        private readonly string folderPath;
        private readonly Dictionary<string, FolderInfo> subFolders = new Dictionary<string, FolderInfo>();

        internal FolderInfo(TextWriter writer, string folderPath)
        {
            this.writer = writer;
            this.folderPath = folderPath;
        }

        /// <summary>
        /// The direct subfolder called name, or null when there is none.
        /// </summary>
        public FolderInfo GetSubFolder(string name)
        {
            FolderInfo folder;
            subFolders.TryGetValue(name, out folder);
            return folder;
        }

        public FolderInfo AddSubFolder(string name)
        {
            FolderInfo folder = new FolderInfo(writer, folderPath.Length == 0 ? name : folderPath + "/" + name);
            subFolders.Add(name, folder);
            writer.Write(@"Folder: " + folder.folderPath + "\n");
            return folder;
        }

        public void AddMessage(MapiMessage message)
        {
            writer.Write(@"Message: " + folderPath + " | " +
                         message.Date.ToString(@"yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " | " + message.Subject + "\n");
        }
    }
}
