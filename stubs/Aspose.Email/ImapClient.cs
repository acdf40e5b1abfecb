// Replacement for the IMAP client of the paid Aspose.Email library: only what
// src/ImapExportForm.cs calls, handing on to MailKit.
using System;
using System.Collections.Generic;
using MailKit;
using MailKit.Security;

namespace Aspose.Email.Clients
{
    public enum MultiConnectionMode
    {
        OnDemand
    }
}

namespace Aspose.Email.Clients.Imap
{
    public class ImapClient
    {
        private readonly MailKit.Net.Imap.ImapClient client = new MailKit.Net.Imap.ImapClient();
        private IMailFolder selectedFolder;

        /// <summary>
        /// Connects, with TLS where the server offers it, and logs in.
        /// </summary>
        public ImapClient(string host, int port, string username, string password)
        {
            client.Connect(host, port, SecureSocketOptions.Auto);
            client.Authenticate(username, password);
            Username = username;
        }

        public string Username { get; private set; }

        /// <summary>
        /// This stub only stores the mode and does every call over its one connection, unlike
        /// Aspose.Email, whose client can open further connections for some operations in
        /// multi-connection mode.
        /// </summary>
        public MultiConnectionMode UseMultiConnection { get; set; }

        /// <summary>
        /// The top-level folders. The form always passes true, which changes nothing here.
        /// </summary>
        public ImapFolderInfoCollection ListFolders(bool all)
        {
            return ToCollection(client.GetFolder(client.PersonalNamespaces[0]).GetSubfolders());
        }

        /// <summary>
        /// The direct children of the folder named parentFolder.
        /// </summary>
        public ImapFolderInfoCollection ListFolders(string parentFolder, bool all)
        {
            return ToCollection(client.GetFolder(parentFolder).GetSubfolders());
        }

        public void SelectFolder(string folderName)
        {
            selectedFolder = client.GetFolder(folderName);
            selectedFolder.Open(FolderAccess.ReadOnly);
        }

        public ImapFolderInfo GetFolderInfo(string folderName)
        {
            IMailFolder folder = client.GetFolder(folderName);
            folder.Status(StatusItems.Count);
            return new ImapFolderInfo(folder);
        }

        /// <summary>
        /// Page pageOffset, counted from 0, of the selected folder, with itemsPerPage messages or
        /// fewer on the last page.
        /// </summary>
        public ImapPageInfo ListMessagesByPage(int itemsPerPage, int pageOffset, PageSettings settings)
        {
            ImapPageInfo page = new ImapPageInfo();
            int first = itemsPerPage * pageOffset;
            int last = Math.Min(first + itemsPerPage, selectedFolder.Count) - 1;
            if (last >= first)
            {
                foreach (IMessageSummary summary in selectedFolder.Fetch(first, last, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope))
                {
                    page.Items.Add(new ImapMessageInfo(summary.Envelope.Subject, summary.UniqueId));
                }
            }

            return page;
        }

        public MailMessage FetchMessage(UniqueId uniqueId)
        {
            return new MailMessage(selectedFolder.GetMessage(uniqueId));
        }

        private static ImapFolderInfoCollection ToCollection(IEnumerable<IMailFolder> folders)
        {
            ImapFolderInfoCollection collection = new ImapFolderInfoCollection();
            foreach (IMailFolder folder in folders)
            {
                collection.Add(new ImapFolderInfo(folder));
            }

            return collection;
        }
    }

    public class ImapFolderInfo
    {
        internal ImapFolderInfo(IMailFolder folder)
        {
            Name = folder.FullName;
            TotalMessageCount = folder.Count;
        }

        public string Name { get; private set; }

        public int TotalMessageCount { get; private set; }
    }

    public class ImapFolderInfoCollection : List<ImapFolderInfo>
    {
    }

    public class PageSettings
    {
    }

    public class ImapPageInfo
    {
        public readonly List<ImapMessageInfo> Items = new List<ImapMessageInfo>();
    }

    public class ImapMessageInfo
    {
        internal ImapMessageInfo(string subject, UniqueId uniqueId)
        {
            Subject = subject;
            UniqueId = uniqueId;
        }

        public string Subject { get; private set; }

        public UniqueId UniqueId { get; private set; }
    }
}
