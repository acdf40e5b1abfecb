using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Aspose.Email.Clients.Imap;
using MailKit;
using MailKit.Security;
using MimeKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the dialog against the sample account that tests/imap-server seeds on 127.0.0.1:10143.
/// </summary>
internal static class Sample
{
    /// <summary>
    /// Every selectable folder of the sample account with its messages, read with MailKit.
    /// </summary>
    public static readonly Dictionary<string, List<MimeMessage>> Folders = ReadFolders();

    public static DialogResult Export(string format, string directory, bool filtering = false, DateTime fromDate = default(DateTime),
        DateTime toDate = default(DateTime), string logs = null, bool selectedOnly = false, Action<ImapExportForm> started = null)
    {
        using (ImapExportForm form = new ImapExportForm(new TreeView(), format, Client(), directory, filtering, fromDate, toDate,
                   logs != null, logs + "/", selectedOnly))
        {
            // started runs once the export shows its first folder, when the start is logged.
            bool begun = false;
            form.Controls["Label1"].TextChanged += (s, e) =>
            {
                if (!begun && started != null)
                {
                    begun = true;
                    form.BeginInvoke(new MethodInvoker(() => started(form)));
                }
            };
            return form.ShowDialog();
        }
    }

    public static ImapClient Client()
    {
        return new ImapClient("127.0.0.1", 10143, "test", "secret");
    }

    public static string NewDirectory()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }

    /// <summary>
    /// The directory of an IMAP folder in the export: on mono a backslash is an ordinary
    /// file-name character, so "INBOX/Work" gives one directory, "INBOX\Work".
    /// </summary>
    public static string FolderDirectory(string directory, string folder)
    {
        return Path.Combine(directory, folder.Replace('/', '\\'));
    }

    /// <summary>
    /// The text of the one log file that an export with its logs in directory wrote.
    /// </summary>
    public static string ReadLog(string directory)
    {
        return File.ReadAllText(Directory.GetFiles(Path.Combine(directory, "Logs"), "Log*.txt").Single());
    }

    public static void Click(Form form, string button)
    {
        ((Button)form.Controls[button]).PerformClick();
    }

    /// <summary>
    /// Clicks the button after the delay, unless the form has closed by then.
    /// </summary>
    public static void ClickLater(Form form, string button, int milliseconds)
    {
        Timer timer = new Timer { Interval = milliseconds };
        timer.Tick += (s, e) =>
        {
            timer.Dispose();
            Click(form, button);
        };
        form.FormClosed += (s, e) => timer.Dispose();
        timer.Start();
    }

    /// <summary>
    /// The files that the export wrote into the directory of each folder, one for each message
    /// up to cap.
    /// </summary>
    public static void AssertOneFileEach(string directory, string extension, int cap = int.MaxValue)
    {
        foreach (KeyValuePair<string, List<MimeMessage>> folder in Folders)
        {
            string[] files = Directory.GetFiles(FolderDirectory(directory, folder.Key), "*" + extension);
            Assert.Equal(Math.Min(cap, folder.Value.Count), files.Length);
        }
    }

    private static Dictionary<string, List<MimeMessage>> ReadFolders()
    {
        using (MailKit.Net.Imap.ImapClient client = new MailKit.Net.Imap.ImapClient())
        {
            client.Connect("127.0.0.1", 10143, SecureSocketOptions.None);
            client.Authenticate("test", "secret");
            Dictionary<string, List<MimeMessage>> folders = new Dictionary<string, List<MimeMessage>>();
            foreach (IMailFolder folder in client.GetFolders(client.PersonalNamespaces[0]))
            {
                if ((folder.Attributes & (FolderAttributes.NoSelect | FolderAttributes.NonExistent)) == 0)
                {
                    folder.Open(FolderAccess.ReadOnly);
                    folders[folder.FullName] = Enumerable.Range(0, folder.Count).Select(i => folder.GetMessage(i)).ToList();
                }
            }

            return folders;
        }
    }
}
