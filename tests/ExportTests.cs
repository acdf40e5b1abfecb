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
            var exported = Directory.GetFiles(Path.Combine(directory, folder.Key.Replace('/', '\\')), "*.eml")
                .Select(f => MimeMessage.Load(f).MessageId).OrderBy(id => id);
            Assert.Equal(folder.Value.Select(m => m.MessageId).OrderBy(id => id), exported);
        }
    }
}
