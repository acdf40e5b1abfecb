/*
 * Runs .eml exports with the options of the command line set: a date range, the selected-only
 * limit and a log directory. Some tests also press the pause and Cancel buttons while the export
 * runs. The immediate clicks come through the started callback of Sample.Export, which runs on the
 * form's thread once the first folder shows, and the delayed ones through ClickLater timers. Each
 * test then checks the dialog result and the files or log left behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MimeKit;
using Xunit;

public class OptionTests
{
    [Fact]
    public void DateRangeKeepsTheMessagesOfItsDaysBothIncluded()
    {
        string directory = Sample.NewDirectory();

        // Both bounds are whole days, and the export must keep exactly these three subjects and no
        // message of another year.
        Assert.Equal(DialogResult.OK, Sample.Export(".eml", directory, true, new DateTime(2024, 1, 1), new DateTime(2024, 12, 31)));

        var subjects = Directory.GetFiles(directory, "*.eml", SearchOption.AllDirectories).Select(f => MimeMessage.Load(f).Subject);
        Assert.Equal(new[] { "New year 2024", "Summer 2024", "Year end 2024" }, subjects.OrderBy(s => s));
    }

    [Fact]
    public void SelectedOnlyStopsAtTwentyMessagesPerFolder()
    {
        string directory = Sample.NewDirectory();

        Assert.Equal(DialogResult.OK, Sample.Export(".eml", directory, selectedOnly: true));

        // At least one folder must hold more than 20 messages, or the cap would not be tested.
        Assert.Contains(Sample.Folders.Values, messages => messages.Count > 20);
        Sample.AssertOneFileEach(directory, ".eml", 20);
    }

    [Fact]
    public void LogHoldsTheStartTheFailedFolderAndPauseAndResume()
    {
        string directory = Sample.NewDirectory();

        Assert.Equal(DialogResult.OK, Sample.Export(".eml", directory, logs: directory, started: form =>
        {
            // The first click pauses and the second resumes, so both events reach the log and the
            // export still ends with OK.
            Sample.Click(form, "pauseBtn");
            Sample.Click(form, "pauseBtn");
        }));

        string log = Sample.ReadLog(directory);
        Assert.Contains("Job has been started...", log);
        // The sample account makes the export fail on the Projects folder, which is logged while
        // the rest of the export goes on.
        Assert.Contains("Mailbox doesn't exist: Projects", log);
        Assert.Contains("Process Paused...", log);
        Assert.Contains("Process Resumed...", log);
    }

    [Fact]
    public void CancelEndsAPausedExport()
    {
        string directory = Sample.NewDirectory();

        DialogResult result = Sample.Export(".eml", directory, logs: directory, started: form =>
        {
            // Mono can crash when a thread is aborted before its suspension has taken hold, so
            // Cancel comes once the pause is in force, as a person's click would.
            Sample.Click(form, "pauseBtn");
            // Cancel comes 300 ms after the pause, and the resume at 2000 ms only keeps the test
            // from hanging if Cancel has no effect.
            Sample.ClickLater(form, "Cancel", 300);
            // Where Cancel is ignored, this resumes the export, which then ends with OK.
            Sample.ClickLater(form, "pauseBtn", 2000);
        });

        // A cancelled export closes the dialog with Abort, not OK or Cancel.
        Assert.Equal(DialogResult.Abort, result);
        Assert.Contains("Process Canceled...", Sample.ReadLog(directory));
    }

    [Fact]
    public void ResumeGoesOnToExportEveryMessage()
    {
        string directory = Sample.NewDirectory();

        Assert.Equal(DialogResult.OK, Sample.Export(".eml", directory, started: form =>
        {
            Sample.Click(form, "pauseBtn");
            // The export stays paused for about 500 ms, then must still write one file for each
            // message.
            Sample.ClickLater(form, "pauseBtn", 500);
        }));

        Sample.AssertOneFileEach(directory, ".eml");
    }
}
