/*
 * Runs one mailbox backup over IMAP on a worker thread and shows its progress in a small
 * fixed-size window. The constructor stores the options and builds the log path, and the Load
 * event then starts DoExport on a new thread. DoExport picks one writer from the format string: a
 * single PST, a single mbox file, one mbox per folder, or one file per message in a directory
 * tree. Folder names are gathered recursively into AllFolders, and selectedFolders then points at
 * that same list. Each writer selects a folder, lists up to its message count, fetches each
 * message, applies the optional date range, saves it and logs any failure before moving on. Every
 * writer ends by setting DialogResult on the UI thread, while Pause suspends the worker and Cancel
 * aborts it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Aspose.Email;
using Aspose.Email.Clients;
using Aspose.Email.Clients.Imap;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Mbox;
using Aspose.Email.Storage.Pst;
using Helpers;

public sealed class ImapExportForm : Form
{
    /// <summary>
    /// Export root. Every output path is built as this value plus "//" plus a name, and
    /// IsInsideFolder checks the folder-tree paths against it.
    /// </summary>
    private string directoryPath;

    /// <summary>
    /// Chooses the writer in DoExport by exact match on ".pst", ".mbox" or ".mboxfolders". Any
    /// other value goes to the message-file writer, which only saves for ".eml", ".msg", ".emlx",
    /// ".html" or ".mhtml"; for any other value it still fetches each message but writes no file.
    /// </summary>
    private string backupFormat;
    /// <summary>
    /// The worker that runs DoExport. Pause and Cancel act on it through Suspend, Resume and Abort.
    /// </summary>
    private Thread exportThread;
    /// <summary>
    /// When true, a message is kept only if its calendar day lies between fromDate's day and
    /// toDate's day, with both ends included. Times of day are ignored, so a message sent at 09:00
    /// on the fromDate day is kept even if fromDate is 14:00.
    /// </summary>
    private bool filtering;
    private DateTime fromDate;
    private DateTime toDate;
    /// <summary>
    /// Set only by ExportToPst and disposed in that method's finally block.
    /// </summary>
    private PersonalStorage ps;

    private bool saveLogs;
    private bool folderChecked = false;
    /// <summary>
    /// After the constructor, when saveLogs is true, this holds the full log file path. Otherwise
    /// it keeps the value passed in, and any append to it that fails is swallowed.
    /// </summary>
    private string saveLogsPath;
    /// <summary>
    /// FolderManager replaces this with the AllFolders list itself, so both fields then refer to
    /// one list. It stays a separate empty list only if no folder is ever listed.
    /// </summary>
    private ArrayList selectedFolders = new ArrayList();
    /// <summary>
    /// When true, each folder is capped at its first 20 messages: a folder of 35 gives 20, and a
    /// folder of 12 gives 12.
    /// </summary>
    private bool selectedOnly;
    /// <summary>
    /// Flat list of full folder names in discovery order. FolderManager skips a child name already
    /// present, but DoExport and the mbox writers add top-level names without that check.
    /// </summary>
    public ArrayList AllFolders = new ArrayList();
    public bool ShowProgress = false;

    private readonly char[] invalidChars = {'\\', '/', ':', '*', '?', '"', '<', '>', '|', '[', ']', '^', '`', '~'};
    private TreeView treeView = new TreeView();
    private IContainer components;
    private Button Cancel;
    private Label Label1;
    private Button pauseBtn;
    private ProgressBar progressBar1;
    private Label Label2;

    /// <summary>
    /// Shared by every export routine. Each folder is made current with SelectFolder before its
    /// messages are listed and fetched.
    /// </summary>
    private readonly ImapClient imapClient;


    /// <summary>
    /// Only stores the options and prepares the log file path. No server call happens here; the
    /// work starts when the Load event runs.
    /// </summary>
    public ImapExportForm(TreeView source, string backupFormat, ImapClient imapClient, string directoryPath, bool filtering, DateTime fromDate, DateTime toDate,
        bool saveLogs, string saveLogsPath, bool selectedOnly)
    {
        InitializeComponent();

        this.selectedOnly = selectedOnly;

        this.directoryPath = directoryPath;
        this.backupFormat = backupFormat;
        this.filtering = filtering;
        this.fromDate = fromDate;
        this.toDate = toDate;
        this.imapClient = imapClient;
        // Set before the worker starts, so every export call runs under this connection mode.
        imapClient.UseMultiConnection = MultiConnectionMode.OnDemand;

        this.saveLogs = saveLogs;
        this.saveLogsPath = saveLogsPath;
        if (saveLogs)
        {
            // CreateDirectory does nothing when the folder already exists, so a log folder from an
            // earlier run is reused.
            Directory.CreateDirectory(this.saveLogsPath + "Logs//");
            // The log name is the current time with colons and spaces removed. For example, a time
            // shown as 2:05:09 PM gives Log20509PM.txt inside the Logs folder.
            this.saveLogsPath = this.saveLogsPath + "Logs//Log" + DateTime.Now.ToLongTimeString().Replace(":", string.Empty)
                .Replace(" ", string.Empty) + ".txt";
        }
    }

    /// <summary>
    /// The worker starts here rather than in the constructor because its Invoke calls need the
    /// form's window handle, and that handle exists once Load fires.
    /// </summary>
    private void ImapExportForm_Load(object sender, EventArgs e)
    {
        exportThread = new Thread(DoExport);
        exportThread.Start();
    }

    /// <summary>
    /// Runs on the worker thread. It writes the start line before any folder is listed, and the
    /// DialogResult it sets at the end is what finishes the form.
    /// </summary>
    private void DoExport()
    {
        if (saveLogs)
        {
            // The writer appends and is closed at once, so the log file is free for the
            // File.AppendAllText calls made later.
            var w = new StreamWriter(saveLogsPath, true);
            w.WriteLine(DateTime.Now + @" Job has been started...");
            w.Close();
        }

        if (backupFormat == ".pst")
        {
            try
            {
                // For PST and message files the folders are listed here; the two mbox writers list
                // them inside their own methods. If listing fails part way, the names gathered so
                // far are still exported.
                ImapFolderInfoCollection lst = imapClient.ListFolders(true);
                foreach (ImapFolderInfo f in lst)
                {
                    AllFolders.Add(f.Name);
                    FolderManager(f.Name);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // A failed log write is swallowed so that an unwritable log never stops the
                    // backup.
                    File.AppendAllText(saveLogsPath, ex.ToString());
                }
                catch
                {
                    // ignored
                }
            }

            // Runs even after a listing failure, using whatever folders were found before it.
            ExportToPst();
        }
        else if (backupFormat == ".mbox")
        {
            ExportToMbox();
        }
        else if (backupFormat == ".mboxfolders")
        {
            ExportToMboxPerFolder();
        }
        else
        {
            try
            {
                ImapFolderInfoCollection lst = imapClient.ListFolders(true);
                foreach (ImapFolderInfo f in lst)
                {
                    AllFolders.Add(f.Name);
                    FolderManager(f.Name);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    File.AppendAllText(saveLogsPath, ex.ToString());
                }
                catch
                {
                    // ignored
                }
            }

            // Walks AllFolders, which after FolderManager is the same list that selectedFolders
            // refers to.
            ExportToMessageFiles();
        }
    }

    /// <summary>
    /// Walks the children of a folder depth first with one server call per level. For example,
    /// INBOX with child INBOX/Work, which has child INBOX/Work/Old, adds INBOX/Work and then
    /// INBOX/Work/Old. Recursion continues even into a child whose name was already present.
    /// </summary>
    public void FolderManager(string name)
    {
        ImapFolderInfoCollection children = imapClient.ListFolders(name, true);
        foreach (ImapFolderInfo c in children)
        {
            if (!AllFolders.Contains(c.Name))
            {
                AllFolders.Add(c.Name);
            }

            FolderManager(c.Name);
        }

        // Runs at every recursion level, but it only ever assigns the same list reference.
        selectedFolders = AllFolders;
    }

    /// <summary>
    /// Creates one Unicode PST file, mirrors each IMAP folder path as nested PST folders, and adds
    /// each kept message after converting it to MAPI form.
    /// </summary>
    private void ExportToPst()
    {
        try
        {
            try
            {
                // The file name is the user name, an underscore and the time stamp; for example,
                // user "user" at 2:05:09 PM gives user_20509PM.pst.
                ps = PersonalStorage.Create(
                    directoryPath + "//" + imapClient.Username + "_" + DateTime.Now.ToLongTimeString().Replace(":", string.Empty)
                        .Replace(" ", string.Empty) + ".pst",
                    FileFormatVersion.Unicode);
                // Sets the store's display name to the IMAP user name.
                ps.Store.ChangeDisplayName(imapClient.Username);
            }
            catch (Exception ee)
            {
                // Without a PST file nothing can be exported, so the form closes as not finished.
                MessageBox.Show(ee.Message);
                // Invoke runs this on the UI thread, and the return also skips the OK result at
                // the end of the method.
                Invoke(new MethodInvoker(delegate { DialogResult = DialogResult.Abort; }));
                return;
            }

            foreach (string mFolderName in selectedFolders)
            {
                try
                {
                    // A name such as "INBOX/Work" splits into "INBOX" and "Work", and each part
                    // becomes one level under the PST root.
                    string[] levels = mFolderName.Split('/');


                    FolderInfo rootFolder = null;
                    FolderInfo currentFolder = ps.RootFolder;
                    // Each level reuses an existing subfolder or adds a new one, so a parent
                    // created for an earlier folder is not created twice for its child.
                    for (int i = 0; i < levels.Length; i++)
                    {
                        if (currentFolder == null)
                        {
                            currentFolder = rootFolder;
                        }

                        FolderInfo subFolder = currentFolder.GetSubFolder(levels[i]);
                        if (subFolder == null)
                        {
                            currentFolder = currentFolder.AddSubFolder(levels[i]);
                        }
                        else
                        {
                            currentFolder = subFolder;
                        }

                        Invoke(new MethodInvoker(delegate
                        {
                            Label1.Text = @"Backing up Emails in Local Pst File for " + mFolderName + @" Folder.";
                        }));
                    }

                    // The folder is selected before listing and fetching because those calls act
                    // on the currently selected folder.
                    imapClient.SelectFolder(mFolderName);
                    ImapFolderInfo mailboxInfo = imapClient.GetFolderInfo(mFolderName);
                    int totalCount;
                    if (selectedOnly)
                    {
                        if (mailboxInfo.TotalMessageCount <= 20)
                        {
                            totalCount = mailboxInfo.TotalMessageCount;
                        }
                        else
                        {
                            totalCount = 20;
                        }
                    }
                    else
                    {
                        totalCount = mailboxInfo.TotalMessageCount;
                    }

                    // This requests the first page, sized to totalCount, so a single call lists
                    // every message to process.
                    ImapPageInfo collectionInfo =
                        imapClient.ListMessagesByPage(totalCount, 0, new PageSettings());
                    // Maximum is set before Value is reset, and the bar then advances once for
                    // each listed message.
                    Invoke(new MethodInvoker(delegate
                    {
                        progressBar1.Maximum = totalCount;
                        progressBar1.Value = 0;
                        Label1.Text = @"Processing: " + mFolderName + @" Folder.";
                    }));
                    if (collectionInfo.Items.Count != 0)
                    {
                        int i = 0;
                        foreach (ImapMessageInfo msgInfo in collectionInfo.Items)
                        {
                            // The counter covers every listed message, including those the date
                            // filter later drops, so "Email 3 of 10" counts the skipped ones too.
                            i += 1;

                            Invoke(new MethodInvoker(delegate
                            {
                                Label1.Text = @"Folder [" + mFolderName + @"]" + @" Fetching Email: " +
                                              msgInfo.Subject + @".";
                                progressBar1.Value += 1;
                                Label2.Text = @"Folder [" + mFolderName + @"]" + @" Email " + i + @" of " +
                                              collectionInfo.Items.Count;
                            }));
                            try
                            {
                                // The whole message is fetched before the date test because the
                                // date is read from the fetched message.
                                MailMessage msg = imapClient.FetchMessage(msgInfo.UniqueId);
                                if (filtering)
                                {
                                    if (msg.Date.Date >= fromDate.Date && msg.Date.Date <= toDate.Date)
                                    {
                                        // FromMailMessage converts the message to MAPI form, and
                                        // AddMessage stores it in the PST folder resolved above.
                                        currentFolder.AddMessage(MapiMessage.FromMailMessage(msg));
                                    }
                                }
                                else
                                {
                                    currentFolder.AddMessage(MapiMessage.FromMailMessage(msg));
                                }
                            }
                            catch (Exception ex1)
                            {
                                try
                                {
                                    // A failure on one message is logged here and the loop moves
                                    // on to the next message.
                                    File.AppendAllText(saveLogsPath, ex1.ToString());
                                }
                                catch
                                {
                                    // ignored
                                }
                            }
                        }
                    }
                }
                catch (Exception ex2)
                {
                    try
                    {
                        // A failure for a whole folder, such as one that cannot be selected, is
                        // logged here and the next folder is tried.
                        File.AppendAllText(saveLogsPath, ex2.ToString());
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }
        catch (Exception ex)
        {
            try
            {
                File.AppendAllText(saveLogsPath, ex.ToString());
            }
            catch
            {
                // ignored
            }
        }
        finally
        {
            // Disposing writes out and closes the PST file, also after Cancel.
            if (ps != null)
            {
                ps.Dispose();
            }
        }

        // Reached after success or after logged failures. A Cancel abort does not get here,
        // because the abort is raised again after each catch block and only the finally block
        // runs.
        Invoke(new MethodInvoker(delegate { DialogResult = DialogResult.OK; }));
    }

    /// <summary>
    /// Writes each message as a separate file in a directory tree under directoryPath that mirrors
    /// the IMAP folder names. The format string chooses both the extension and the save options.
    /// </summary>
    private void ExportToMessageFiles()
    {
        try
        {
            foreach (string mFolderName in AllFolders)
            {
                try
                {
                    // "INBOX/Work" becomes directoryPath + "//INBOX\Work", so each IMAP level
                    // becomes a subdirectory.
                    string folderPath = directoryPath + "//" + mFolderName.Replace('/', '\\');

                    // A name whose segments resolve outside directoryPath is rejected, and the
                    // IOException is logged by this folder's catch block.
                    if (!IsInsideFolder(directoryPath, folderPath))
                    {
                        throw new IOException("Folder name leads outside the export folder: " + mFolderName);
                    }

                    // CreateDirectory also creates any missing parent directories.
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }

                    imapClient.SelectFolder(mFolderName);
                    // msgCount is 0 here, so the page request below asks for page 0; the loop then
                    // numbers this folder's files from 1.
                    int msgCount = 0;
                    ImapFolderInfo mailboxInfo = imapClient.GetFolderInfo(mFolderName);
                    int totalCount;
                    if (selectedOnly)
                    {
                        if (mailboxInfo.TotalMessageCount <= 20)
                        {
                            totalCount = mailboxInfo.TotalMessageCount;
                        }
                        else
                        {
                            totalCount = 20;
                        }
                    }
                    else
                    {
                        totalCount = mailboxInfo.TotalMessageCount;
                    }

                    Invoke(new MethodInvoker(delegate
                    {
                        progressBar1.Maximum = totalCount;
                        progressBar1.Value = 0;
                        Label1.Text = @"Processing: " + mFolderName + @" Folder.";
                    }));

                    ImapPageInfo collectionInfo = imapClient.ListMessagesByPage(totalCount, msgCount, new PageSettings());

                    // This tests totalCount rather than the item count, so a folder with no
                    // messages skips the loop.
                    if (totalCount != 0)
                    {
                        foreach (ImapMessageInfo msgInfo in collectionInfo.Items)
                        {
                            try
                            {
                                msgCount += 1;

                                Invoke(new MethodInvoker(delegate
                                {
                                    progressBar1.Value += 1;
                                    Label1.Text = @"Folder [" + mFolderName + @"]" + @" Fetching Email: " +
                                                  msgInfo.Subject + @".";
                                    Label2.Text = @"Folder [" + mFolderName + @"]" + @" Email " + msgCount +
                                                  @" of " + collectionInfo.Items.Count;
                                }));

                                MailMessage msg = imapClient.FetchMessage(msgInfo.UniqueId);

                                // For example, subject "Re: Q3 report.pdf" as message 7 becomes
                                // "Re_ Q3 report.pdf" after sanitizing and "Re_ Q3 report.pdf__7"
                                // after numbering.
                                string numStr = msgCount.ToString();
                                string subject = SanitizeFileName(msg.Subject);
                                string fileName;
                                if (IsValidFileName(subject))
                                {
                                    fileName = subject + "__" + numStr;
                                }
                                else
                                {
                                    fileName = numStr;
                                }

                                // Dots become underscores, so the example above ends as "Re_ Q3
                                // report_pdf__7" and the only dot left is the one added for the
                                // extension.
                                if (fileName.Contains("."))
                                {
                                    fileName = fileName.Replace('.', '_');
                                }

                                string path = string.Empty;


                                // msgCount has already advanced for messages the filter drops, so
                                // the saved file numbers can have gaps.
                                if (filtering)
                                {
                                    if (msg.Date.Date >= fromDate.Date && msg.Date.Date <= toDate.Date)
                                    {
                                        // The format decides both the extension and the save
                                        // options. An unmatched format saves nothing, and the
                                        // message still counts.
                                        if (backupFormat == ".eml")
                                        {
                                            // A failed save is logged by the message's catch,
                                            // and the next message continues.
                                            try
                                            {
                                                path = folderPath + @"//" + fileName + ".eml";
                                                msg.Save(path, SaveOptions.DefaultEml);
                                            }
                                            catch
                                            {
                                                throw;
                                            }
                                        }
                                        else if (backupFormat == ".msg")
                                        {
                                            try
                                            {
                                                path = folderPath + @"//" + fileName + ".msg";
                                                msg.Save(path, SaveOptions.DefaultMsg);
                                            }
                                            catch
                                            {
                                                throw;
                                            }
                                        }
                                        else if (backupFormat == ".emlx")
                                        {
                                            try
                                            {
                                                // ".emlx" files are written with the EML save
                                                // options; only the extension differs.
                                                path = folderPath + @"//" + fileName + ".emlx";
                                                msg.Save(path, SaveOptions.DefaultEml);
                                            }
                                            catch
                                            {
                                                throw;
                                            }
                                        }
                                        else if (backupFormat == ".html")
                                        {
                                            try
                                            {
                                                path = folderPath + @"//" + fileName + ".html";
                                                msg.Save(path, SaveOptions.DefaultHtml);
                                            }
                                            catch
                                            {
                                                throw;
                                            }
                                        }
                                        else if (backupFormat == ".mhtml")
                                        {
                                            try
                                            {
                                                path = folderPath + @"//" + fileName + ".mhtml";
                                                msg.Save(path, SaveOptions.DefaultMhtml);
                                            }
                                            catch
                                            {
                                                throw;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Same format choice as above, applied to every message when
                                    // no date range is set.
                                    if (backupFormat == ".eml")
                                    {
                                        try
                                        {
                                            path = folderPath + @"//" + fileName + ".eml";
                                            msg.Save(path, SaveOptions.DefaultEml);
                                        }
                                        catch
                                        {
                                            throw;
                                        }
                                    }
                                    else if (backupFormat == ".msg")
                                    {
                                        try
                                        {
                                            path = folderPath + @"//" + fileName + ".msg";
                                            msg.Save(path, SaveOptions.DefaultMsg);
                                        }
                                        catch
                                        {
                                            throw;
                                        }
                                    }
                                    else if (backupFormat == ".emlx")
                                    {
                                        try
                                        {
                                            path = folderPath + @"//" + fileName + ".emlx";
                                            msg.Save(path, SaveOptions.DefaultEml);
                                        }
                                        catch
                                        {
                                            throw;
                                        }
                                    }
                                    else if (backupFormat == ".html")
                                    {
                                        try
                                        {
                                            path = folderPath + @"//" + fileName + ".html";
                                            msg.Save(path, SaveOptions.DefaultHtml);
                                        }
                                        catch
                                        {
                                            throw;
                                        }
                                    }
                                    else if (backupFormat == ".mhtml")
                                    {
                                        try
                                        {
                                            path = folderPath + @"//" + fileName + ".mhtml";
                                            msg.Save(path, SaveOptions.DefaultMhtml);
                                        }
                                        catch
                                        {
                                            throw;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex1)
                            {
                                try
                                {
                                    // A failed fetch or save of one message is logged, and the
                                    // loop continues with the next message.
                                    File.AppendAllText(saveLogsPath, ex1.ToString());
                                }
                                catch
                                {
                                    // ignored
                                }
                            }
                        }
                    }
                }
                catch (Exception ex2)
                {
                    try
                    {
                        // A folder-level failure, including a rejected folder path, is logged, and
                        // the next folder is tried.
                        File.AppendAllText(saveLogsPath, ex2.ToString());
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }
        catch (Exception ex)
        {
            try
            {
                File.AppendAllText(saveLogsPath, ex.ToString());
            }
            catch
            {
                // ignored
            }
        }

        // Reports OK whether or not any message failed; failures can only be seen in the log.
        Invoke(new MethodInvoker(delegate { DialogResult = DialogResult.OK; }));
    }

    /// <summary>
    /// Writes every folder's messages into one mboxrd file, appended in folder order. The file
    /// itself keeps no record of which folder a message came from.
    /// </summary>
    private void ExportToMbox()
    {
        int msgCount;

        try
        {
            // Listing happens inside the outer try, so a failure here skips creating the mbox file
            // entirely.
            ImapFolderInfoCollection lst = imapClient.ListFolders(true);
            foreach (ImapFolderInfo f in lst)
            {
                AllFolders.Add(f.Name);
                FolderManager(f.Name);
            }


            // GetFileNameWithoutExtension drops anything after the last dot of the user name, and
            // no separator comes before the stamp. For example, "user.name" at 2:05:09 PM gives
            // user20509PM.mbox.
            string mboxFileName = directoryPath + "//" + Path.GetFileNameWithoutExtension(imapClient.Username) +
                                  DateTime.Now.ToLongTimeString().Replace(":", string.Empty).Replace(" ", string.Empty) +
                                  ".mbox";
            // The using blocks dispose the writer first and then the stream. A file of the same
            // name, from a run at the same time of day, is replaced rather than partly overwritten.
            using (FileStream fs = new FileStream(mboxFileName, FileMode.Create, FileAccess.ReadWrite))
            using (MboxrdStorageWriter mbs = new MboxrdStorageWriter(fs, false))
            {
                // Each folder has its own try block, so one failing folder does not close the
                // shared writer.
                foreach (string mFolderName in selectedFolders)
                {
                    try
                    {
                        imapClient.SelectFolder(mFolderName);

                        ImapFolderInfo mailboxInfo = imapClient.GetFolderInfo(mFolderName);
                        int totalCount;
                        if (selectedOnly)
                        {
                            if (mailboxInfo.TotalMessageCount <= 20)
                            {
                                totalCount = mailboxInfo.TotalMessageCount;
                            }
                            else
                            {
                                totalCount = 20;
                            }
                        }
                        else
                        {
                            totalCount = mailboxInfo.TotalMessageCount;
                        }

                        ImapPageInfo collectionInfo =
                            imapClient.ListMessagesByPage(totalCount, 0, new PageSettings());

                        Invoke(new MethodInvoker(delegate
                        {
                            progressBar1.Maximum = totalCount;
                            progressBar1.Value = 0;
                            Label1.Text = @"Scanning: " + mFolderName + @" Folder.";
                        }));

                        // Reset for each folder, so Label2 counts within the current folder.
                        msgCount = 0;
                        if (collectionInfo.Items.Count != 0)
                        {
                            foreach (ImapMessageInfo msgInfo in collectionInfo.Items)
                            {
                                try
                                {
                                    msgCount += 1;

                                    Invoke(new MethodInvoker(delegate
                                    {
                                        progressBar1.Value += 1;
                                        Label1.Text = @"Folder [" + mFolderName + @"]" + @" Fetching Email: " +
                                                      msgInfo.Subject + @".";
                                        Label2.Text = @"Folder [" + mFolderName + @"]" + @" Email " + msgCount +
                                                      @" of " + collectionInfo.Items.Count;
                                    }));

                                    MailMessage msg = imapClient.FetchMessage(msgInfo.UniqueId);
                                    if (filtering)
                                    {
                                        if (msg.Date.Date >= fromDate.Date && msg.Date.Date <= toDate.Date)
                                        {
                                            // Appends the message to the one shared mbox file.
                                            mbs.WriteMessage(msg);
                                        }
                                    }
                                    else
                                    {
                                        mbs.WriteMessage(msg);
                                    }
                                }
                                catch (Exception ex1)
                                {
                                    try
                                    {
                                        File.AppendAllText(saveLogsPath, ex1.ToString());
                                    }
                                    catch
                                    {
                                        // ignored
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            File.AppendAllText(saveLogsPath, ex.ToString());
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
            }
        }
        catch (Exception ex2)
        {
            try
            {
                // Logs failures in listing or in creating the file, which end the whole mbox
                // export.
                File.AppendAllText(saveLogsPath, ex2.ToString());
            }
            catch
            {
                // ignored
            }
        }

        // The using blocks have already closed the file by the time OK is reported.
        Invoke(new MethodInvoker(delegate { DialogResult = DialogResult.OK; }));
    }

    /// <summary>
    /// Writes one mbox file per folder, named after the folder path with '/' replaced by '-' and
    /// placed in that folder's mirrored directory.
    /// </summary>
    private void ExportToMboxPerFolder()
    {
        int msgCount;

        try
        {
            ImapFolderInfoCollection lst = imapClient.ListFolders(true);
            foreach (ImapFolderInfo f in lst)
            {
                AllFolders.Add(f.Name);
                FolderManager(f.Name);
            }

            foreach (string mFolderName in selectedFolders)
            {
                try
                {
                    string folderPath = directoryPath + "//" + mFolderName.Replace('/', '\\');
                    // For example, "INBOX/Work" gives directoryPath +
                    // "//INBOX\Work//INBOX-Work.mbox".
                    string mboxPath = folderPath + "//" + mFolderName.Replace('/', '-') + ".mbox";

                    // Both the directory and the file path must resolve inside the export root
                    // before anything is created.
                    if (!IsInsideFolder(directoryPath, folderPath) || !IsInsideFolder(directoryPath, mboxPath))
                    {
                        throw new IOException("Folder name leads outside the export folder: " + mFolderName);
                    }

                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }

                    // The using block disposes the writer at the end of each folder, even after a
                    // failure, so each file is closed before the next folder starts.
                    using (MboxrdStorageWriter mbs =
                           new MboxrdStorageWriter(mboxPath, false))
                    {
                        imapClient.SelectFolder(mFolderName);

                        ImapFolderInfo mailboxInfo = imapClient.GetFolderInfo(mFolderName);
                        int totalCount;
                        if (selectedOnly)
                        {
                            if (mailboxInfo.TotalMessageCount <= 20)
                            {
                                totalCount = mailboxInfo.TotalMessageCount;
                            }
                            else
                            {
                                totalCount = 20;
                            }
                        }
                        else
                        {
                            totalCount = mailboxInfo.TotalMessageCount;
                        }

                        ImapPageInfo collectionInfo =
                            imapClient.ListMessagesByPage(totalCount, 0, new PageSettings());

                        Invoke(new MethodInvoker(delegate
                        {
                            progressBar1.Maximum = totalCount;
                            progressBar1.Value = 0;
                            Label1.Text = @"Scanning: " + mFolderName + @" Folder.";
                        }));

                        // Reset for each folder, so progress text counts within the current
                        // folder.
                        msgCount = 0;
                        if (collectionInfo.Items.Count != 0)
                        {
                            foreach (ImapMessageInfo msgInfo in collectionInfo.Items)
                            {
                                try
                                {
                                    msgCount += 1;

                                    Invoke(new MethodInvoker(delegate
                                    {
                                        progressBar1.Value += 1;
                                        Label1.Text = @"Folder [" + mFolderName + @"]" + @" Fetching Email: " +
                                                      msgInfo.Subject + @".";
                                        Label2.Text = @"Folder [" + mFolderName + @"]" + @" Email " + msgCount +
                                                      @" of " + collectionInfo.Items.Count;
                                    }));

                                    MailMessage msg = imapClient.FetchMessage(msgInfo.UniqueId);
                                    if (filtering)
                                    {
                                        if (msg.Date.Date >= fromDate.Date && msg.Date.Date <= toDate.Date)
                                        {
                                            // Only messages within the date range reach this
                                            // folder's file.
                                            mbs.WriteMessage(msg);
                                        }
                                    }
                                    else
                                    {
                                        mbs.WriteMessage(msg);
                                    }
                                }
                                catch (Exception ex1)
                                {
                                    try
                                    {
                                        File.AppendAllText(saveLogsPath, ex1.ToString());
                                    }
                                    catch
                                    {
                                        // ignored
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        // A failed folder is logged, and the loop moves on to the next folder's
                        // file.
                        File.AppendAllText(saveLogsPath, ex.ToString());
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }
        catch (Exception ex2)
        {
            try
            {
                File.AppendAllText(saveLogsPath, ex2.ToString());
            }
            catch
            {
                // ignored
            }
        }

        // Reports OK after all folders are processed, even if some were skipped.
        Invoke(new MethodInvoker(delegate { DialogResult = DialogResult.OK; }));
    }


    /// <summary>
    /// Resolves both paths to full form and tests whether path starts with basePath plus a
    /// separator. For example, base C:\Export with C:\Export\INBOX gives true, while C:\Export\..\x
    /// resolves to C:\x and gives false.
    /// </summary>
    private static bool IsInsideFolder(string basePath, string path)
    {
        // An empty or null base means the current directory. The added trailing separator keeps
        // C:\Export2 from counting as inside C:\Export.
        string root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The comparison ignores case, matching how Windows treats path names.
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a regex character class from the platform's invalid file-name characters and returns
    /// true when none appear; for example, "a?b" gives false and "a_b" gives true.
    /// </summary>
    public static bool IsValidFileName(string expression)
    {
        return !Regex.IsMatch(expression, @"[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + @"]");
    }

    /// <summary>
    /// Sets folderChecked when the given node is checked. Otherwise it descends into the children,
    /// so the children of a checked node are never visited.
    /// </summary>
    private void FolderSelector(TreeNode node)
    {
        if (node.Checked)
        {
            folderChecked = true;
        }
        else
        {
            if (node.Nodes.Count > 0)
            {
                foreach (TreeNode n in node.Nodes)
                {
                    FolderSelector(n);
                }
            }
        }
    }

    /// <summary>
    /// For example, "Re: Plan?" becomes "Re_ Plan_".
    /// </summary>
    public string SanitizeFileName(string s)
    {
        // Each invalid file-name character becomes "_", so two in a row give two underscores. A
        // null subject gives an empty name, so the caller names that message "__" plus its number.
        return string.Join("_", (s ?? string.Empty).Split(Path.GetInvalidFileNameChars()));
    }

    private void Cancel_Click(object sender, EventArgs e)
    {
        // This works whenever the worker is alive, also while it waits or is paused. A paused
        // worker is resumed first, because .NET Framework refuses to abort a suspended thread.
        if (exportThread != null && exportThread.IsAlive)
        {
            if ((exportThread.ThreadState & (ThreadState.Suspended | ThreadState.SuspendRequested)) != 0)
            {
                exportThread.Resume();
            }

            // Abort raises ThreadAbortException in the worker. Its catch blocks can log it, but
            // the exception is raised again at their end, so the worker's finally blocks run and
            // no OK result is set.
            exportThread.Abort();
            // The cancel line is appended after the abort request, so it can follow any lines the
            // worker logs while it unwinds.
            if (saveLogs)
            {
                StreamWriter w = new StreamWriter(saveLogsPath, true);
                w.WriteLine(DateTime.Now + @" Process Canceled...");
                w.Close();
            }


            // Abort is set before Close, so the code that opened the form sees an aborted result.
            DialogResult = DialogResult.Abort;
            Close();
        }
    }

    /// <summary>
    /// The button text holds the pause state: the current text decides which branch runs, and each
    /// branch switches the text for the next click.
    /// </summary>
    private void pauseBtn_Click(object sender, EventArgs e)
    {
        if (pauseBtn.Text == PauseButtonText.Pause)
        {
            if (saveLogs)
            {
                StreamWriter w = new StreamWriter(saveLogsPath, true);
                w.WriteLine(DateTime.Now + @" Process Paused...");
                w.Close();
            }

            pauseBtn.Text = PauseButtonText.Resume;
            // The text changes before the worker stops. Suspend can stop the worker anywhere,
            // including inside a server call or while it waits on an Invoke.
            exportThread.Suspend();
        }
        else
        {
            if (saveLogs)
            {
                StreamWriter w = new StreamWriter(saveLogsPath, true);
                w.WriteLine(DateTime.Now + @" Process Resumed...");
                w.Close();
            }

            pauseBtn.Text = PauseButtonText.Pause;
            // Resume lets the worker continue from the exact point where it was suspended.
            exportThread.Resume();
        }
    }

    /// <summary>
    /// Disposes the designer components only. The IMAP client passed in is not disposed here, and
    /// the form does not close its connection.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout. The minimum and maximum sizes are equal, so the window cannot be resized,
    /// and the label texts are placeholders that the worker overwrites. It also hooks the Load
    /// handler that starts the export.
    /// </summary>
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ImapExportForm));
        this.Cancel = new System.Windows.Forms.Button();
        this.pauseBtn = new System.Windows.Forms.Button();
        this.progressBar1 = new System.Windows.Forms.ProgressBar();
        this.Label2 = new System.Windows.Forms.Label();
        this.Label1 = new System.Windows.Forms.Label();
        this.SuspendLayout();
        // 
        // Cancel
        // 
        this.Cancel.BackColor = System.Drawing.Color.White;
        this.Cancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.Cancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
        this.Cancel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(67)))), ((int)(((byte)(130)))), ((int)(((byte)(197)))));
        this.Cancel.Location = new System.Drawing.Point(111, 148);
        this.Cancel.Name = "Cancel";
        this.Cancel.Size = new System.Drawing.Size(105, 31);
        this.Cancel.TabIndex = 31;
        this.Cancel.Text = "Cancel";
        this.Cancel.UseVisualStyleBackColor = false;
        this.Cancel.Click += new System.EventHandler(this.Cancel_Click);
        // 
        // pauseBtn
        // 
        this.pauseBtn.BackColor = System.Drawing.Color.White;
        this.pauseBtn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.pauseBtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
        this.pauseBtn.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(67)))), ((int)(((byte)(130)))), ((int)(((byte)(197)))));
        this.pauseBtn.Location = new System.Drawing.Point(302, 148);
        this.pauseBtn.Name = "pauseBtn";
        this.pauseBtn.Size = new System.Drawing.Size(105, 31);
        this.pauseBtn.TabIndex = 33;
        this.pauseBtn.Text = "Pause";
        this.pauseBtn.UseVisualStyleBackColor = false;
        this.pauseBtn.Click += new System.EventHandler(this.pauseBtn_Click);
        // 
        // progressBar1
        // 
        this.progressBar1.Location = new System.Drawing.Point(15, 60);
        this.progressBar1.Name = "progressBar1";
        this.progressBar1.Size = new System.Drawing.Size(491, 23);
        this.progressBar1.TabIndex = 30;
        // 
        // Label2
        // 
        this.Label2.AutoSize = true;
        this.Label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F);
        this.Label2.Location = new System.Drawing.Point(12, 103);
        this.Label2.Name = "Label2";
        this.Label2.Size = new System.Drawing.Size(57, 18);
        this.Label2.TabIndex = 34;
        this.Label2.Text = "label2";
        // 
        // Label1
        // 
        this.Label1.AutoSize = true;
        this.Label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.Label1.Location = new System.Drawing.Point(12, 19);
        this.Label1.MaximumSize = new System.Drawing.Size(485, 38);
        this.Label1.MinimumSize = new System.Drawing.Size(485, 38);
        this.Label1.Name = "Label1";
        this.Label1.Size = new System.Drawing.Size(485, 38);
        this.Label1.TabIndex = 32;
        this.Label1.Text = "label1";
        // 
        // ImapExportForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.Color.White;
        this.ClientSize = new System.Drawing.Size(542, 201);
        this.Controls.Add(this.Label2);
        this.Controls.Add(this.pauseBtn);
        this.Controls.Add(this.Label1);
        this.Controls.Add(this.Cancel);
        this.Controls.Add(this.progressBar1);
        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        this.MaximumSize = new System.Drawing.Size(558, 240);
        this.MinimumSize = new System.Drawing.Size(558, 240);
        this.Name = "ImapExportForm";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "Professional Export Software";
        this.Load += new System.EventHandler(this.ImapExportForm_Load);
        this.ResumeLayout(false);
        this.PerformLayout();

    }
}
