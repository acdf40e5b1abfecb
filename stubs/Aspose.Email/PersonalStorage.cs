// A plain stand-in for the PST classes of the paid Aspose.Email library: no served package writes
// PST files. Instead of a PST it writes, as it goes, a plain-text record of the store's name, of
// each folder path that is created and of each message that is added.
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

    public class PersonalStorage
    {
        private PersonalStorage(string path)
        {
            Store = new MessageStore(path);
            RootFolder = new FolderInfo(path, string.Empty);
        }

        public MessageStore Store { get; private set; }

        public FolderInfo RootFolder { get; private set; }

        public static PersonalStorage Create(string path, FileFormatVersion version)
        {
            File.WriteAllText(path, string.Empty);
            return new PersonalStorage(path);
        }
    }

    public class MessageStore
    {
        private readonly string path;

        internal MessageStore(string path)
        {
            this.path = path;
        }

        public void ChangeDisplayName(string name)
        {
            File.AppendAllText(path, @"Store: " + name + "\n");
        }
    }

    public class FolderInfo
    {
        private readonly string path;
        private readonly string folderPath;
        private readonly Dictionary<string, FolderInfo> subFolders = new Dictionary<string, FolderInfo>();

        internal FolderInfo(string path, string folderPath)
        {
            this.path = path;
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
            FolderInfo folder = new FolderInfo(path, folderPath.Length == 0 ? name : folderPath + "/" + name);
            subFolders.Add(name, folder);
            File.AppendAllText(path, @"Folder: " + folder.folderPath + "\n");
            return folder;
        }

        public void AddMessage(MapiMessage message)
        {
            File.AppendAllText(path, @"Message: " + folderPath + " | " +
                                     message.Date.ToString(@"yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " | " + message.Subject + "\n");
        }
    }
}
