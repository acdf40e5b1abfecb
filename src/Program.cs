/*
 * Runs the export from the command line: it checks the six positional arguments and reads the
 * optional flags after them. It then logs in to the IMAP server, creates the output directory and
 * shows ImapExportForm as a modal dialog. The exit code is 0 when the dialog ends with OK, 1 when
 * it ends otherwise or creating the client throws, and 2 for a bad command line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Aspose.Email.Clients.Imap;

public static class Program
{
    /// <summary>
    /// Windows Forms expects its UI thread to run in a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Options are read only from index 6 on, so fewer than six arguments means a positional
        // one is missing.
        if (args.Length < 6)
        {
            return Usage();
        }

        // With neither --from nor --to, filtering stays false; with only one of them, the other
        // bound keeps its extreme value, so the range is open on that side.
        bool filtering = false;
        DateTime fromDate = DateTime.MinValue;
        DateTime toDate = DateTime.MaxValue;
        string logsDirectory = null;
        bool selectedOnly = false;
        // An option that takes a value consumes the next argument through ++i; given last without
        // its value, it falls to the else branch and prints the usage. A repeated option keeps its
        // last value.
        for (int i = 6; i < args.Length; i++)
        {
            if (args[i] == "--from" && i + 1 < args.Length)
            {
                filtering = true;
                fromDate = ParseDate(args[++i]);
            }
            else if (args[i] == "--to" && i + 1 < args.Length)
            {
                filtering = true;
                toDate = ParseDate(args[++i]);
            }
            else if (args[i] == "--logs" && i + 1 < args.Length)
            {
                logsDirectory = args[++i];
            }
            else if (args[i] == "--selected-only")
            {
                selectedOnly = true;
            }
            else
            {
                return Usage();
            }
        }

        ImapClient client;
        try
        {
            // A non-numeric port makes int.Parse throw inside this try, so it also ends with exit
            // code 1.
            client = new ImapClient(args[0], int.Parse(args[1], CultureInfo.InvariantCulture), args[2], args[3]);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }

        Directory.CreateDirectory(args[5]);
        // Without --logs this passes just "/", and the flag before it tells the form that logging
        // is off.
        ImapExportForm form = new ImapExportForm(new TreeView(), args[4], client, args[5], filtering, fromDate, toDate,
            logsDirectory != null, logsDirectory + "/", selectedOnly);
        return form.ShowDialog() == DialogResult.OK ? 0 : 1;
    }

    private static DateTime ParseDate(string text)
    {
        // Only the exact shape is accepted: "2024-01-05" parses, while "2024-1-5" throws
        // FormatException.
        return DateTime.ParseExact(text, @"yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static int Usage()
    {
        Console.Error.WriteLine(@"usage: ImapExport.exe HOST PORT USER PASSWORD FORMAT DIRECTORY [--from yyyy-MM-dd] [--to yyyy-MM-dd] [--logs LOGDIR] [--selected-only]");
        return 2;
    }
}
