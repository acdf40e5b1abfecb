using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MimeKit;
using Xunit;

public class ExportTests
{
    [Fact]
    public void EmlExportWritesEachMessageOfEachFolder()
    {
        string directory = Sample.NewDirectory();

        Assert.Equal(DialogResult.OK, Sample.Export(".eml", directory));

        foreach (var folder in Sample.Folders)
        {
            // Messages are matched by Message-Id, sorted on both sides, so the test holds whatever
            // names the files get but fails on a missing, extra or duplicated message.
            var exported = Directory.GetFiles(Sample.FolderDirectory(directory, folder.Key), "*.eml")
                .Select(f => MimeMessage.Load(f).MessageId).OrderBy(id => id);
            Assert.Equal(folder.Value.Select(m => m.MessageId).OrderBy(id => id), exported);
        }
    }

    [Theory]
    [InlineData(".msg")]
    [InlineData(".html")]
    [InlineData(".mhtml")]
    public void PerMessageExportWritesFilesOfTheirFormat(string format)
    {
        string directory = Sample.NewDirectory();

        Assert.Equal(DialogResult.OK, Sample.Export(format, directory));

        Sample.AssertOneFileEach(directory, format);
        // The expected names follow the subject, then two underscores, then a number; "__3" has
        // nothing before the underscores.
        Assert.True(File.Exists(Path.Combine(directory, "INBOX", "__3" + format)));
        string welcome = Path.Combine(directory, "INBOX", "Welcome__1" + format);
        if (format == ".msg")
        {
            // A .msg file is checked only by its first four bytes, not parsed.
            Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, File.ReadAllBytes(welcome).Take(4));
        }
        else if (format == ".html")
        {
            string page = File.ReadAllText(welcome);
            Assert.Contains("Subject: Welcome", page);
            Assert.Contains("Hello and welcome.", page);
        }
        else
        {
            // The .mhtml file must parse as MIME whose body is multipart/related with an HTML text
            // part as its root.
            TextPart page = (TextPart)((MultipartRelated)MimeMessage.Load(welcome).Body).Root;
            Assert.True(page.IsHtml);
            Assert.Contains("Hello and welcome.", page.Text);
        }
    }

    [Fact]
    public void MboxExportHoldsEveryMessageOfTheAccount()
    {
        string directory = Sample.NewDirectory();

        Assert.Equal(DialogResult.OK, Sample.Export(".mbox", directory));

        // Single also fails if the export left a second mbox file beside its own.
        string mbox = Directory.GetFiles(directory, "test*.mbox").Single();
        Assert.Equal(Sample.Folders.Values.Sum(messages => messages.Count), CountMessages(mbox));
        // mboxrd quoting gives each line that starts with any number of '>' and then "From " one
        // more '>', so both of these lines of the sample must appear quoted once more.
        Assert.Contains("\n>From the start, this line needs quoting.\n>>From here too.\n", File.ReadAllText(mbox));
    }

    [Fact]
    public void MboxExportReplacesAnOlderFileOfTheSameName()
    {
        string directory = Sample.NewDirectory();
        // The file is named after the time of day, so a longer, older file waits for each of the
        // next seconds.
        string older = new string('x', 100000);
        // Thirty files cover the current second and the next 29, each 100000 characters long.
        for (int i = 0; i < 30; i++)
        {
            // Colons and spaces are dropped from the time of day, so "14:05:09" gives "140509".
            string time = DateTime.Now.AddSeconds(i).ToLongTimeString().Replace(":", string.Empty).Replace(" ", string.Empty);
            File.WriteAllText(Path.Combine(directory, "test" + time + ".mbox"), older);
        }

        Assert.Equal(DialogResult.OK, Sample.Export(".mbox", directory));

        // Exactly one file must be shorter than the old ones: the export's file replaced one of
        // them rather than appending to it, and the rest stay untouched.
        Assert.Single(Directory.GetFiles(directory, "test*.mbox"), f => new FileInfo(f).Length < older.Length);
    }

    [Fact]
    public void MboxExportIntoAMissingDirectoryLogsTheFailureAndEnds()
    {
        string directory = Sample.NewDirectory();

        // The target is a directory that was never created, yet the dialog still ends with OK; the
        // failure only shows up in the log under directory/Logs.
        Assert.Equal(DialogResult.OK, Sample.Export(".mbox", Path.Combine(directory, "missing"), logs: directory));

        Assert.Contains("DirectoryNotFoundException", Sample.ReadLog(directory));
    }

    [Fact]
    public void MboxFoldersExportWritesOneFilePerFolder()
    {
        string directory = Sample.NewDirectory();

        Assert.Equal(DialogResult.OK, Sample.Export(".mboxfolders", directory));

        foreach (var folder in Sample.Folders)
        {
            // The per-folder mbox is named after the folder path with '/' turned into '-', so
            // "INBOX/Work" gives "INBOX-Work.mbox".
            string mbox = Path.Combine(Sample.FolderDirectory(directory, folder.Key), folder.Key.Replace('/', '-') + ".mbox");
            Assert.Equal(folder.Value.Count, CountMessages(mbox));
        }
    }

    [Fact]
    public void PstExportPutsEveryFolderOnceUnderItsParents()
    {
        string directory = Sample.NewDirectory();

        Assert.Equal(DialogResult.OK, Sample.Export(".pst", directory));

        string[] record = File.ReadAllLines(Directory.GetFiles(directory, "test_*.pst").Single());
        foreach (var folder in Sample.Folders)
        {
            // Exactly one line may name each folder: a folder added twice under its parent, or not
            // at all, fails here.
            Assert.Single(record, "Folder: " + folder.Key);
            // Messages are counted by the folder path between "Message: " and " | ", so a message
            // filed under another folder does not count.
            Assert.Equal(folder.Value.Count, record.Count(line => line.StartsWith("Message: " + folder.Key + " | ")));
        }
    }

    [Fact]
    public void FileNamesAreSanitized()
    {
        // An empty tree, no date filter and no logs are enough for calling the naming helpers.
        using (ImapExportForm form = new ImapExportForm(new TreeView(), ".eml", Sample.Client(), Sample.NewDirectory(), false,
                   DateTime.MinValue, DateTime.MaxValue, false, "/", false))
        {
            // Both the slash and the NUL character become underscores.
            Assert.Equal("a_b_c", form.SanitizeFileName("a/b\0c"));
            Assert.Equal(string.Empty, form.SanitizeFileName(null));
            Assert.True(ImapExportForm.IsValidFileName("Re_ Plan v2_1"));
            Assert.False(ImapExportForm.IsValidFileName("a/b"));
        }
    }

    /// <summary>
    /// Counts messages by letting MimeKit's parser, in mbox mode, read one message per ParseMessage
    /// call until the stream ends; an empty file gives 0.
    /// </summary>
    private static int CountMessages(string mbox)
    {
        using (FileStream stream = File.OpenRead(mbox))
        {
            MimeParser parser = new MimeParser(stream, MimeFormat.Mbox);
            int count = 0;
            for (; !parser.IsEndOfStream; count++)
            {
                parser.ParseMessage();
            }

            return count;
        }
    }
}
