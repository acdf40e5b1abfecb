// Replacement for the mboxrd writer of the paid Aspose.Email library: only what
// src/ImapExportForm.cs calls.
using System;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace Aspose.Email.Storage.Mbox
{
    public class MboxrdStorageWriter : IDisposable
    {
        // Latin-1 maps every byte to one char and back, so 8-bit message bytes pass unchanged.
        private static readonly Encoding Bytes = Encoding.GetEncoding(28591);
        private static readonly Regex FromLine = new Regex(@"^>*From ", RegexOptions.Multiline);
        private readonly StreamWriter writer;

        public MboxrdStorageWriter(string path, bool leaveOpen)
            : this(File.Create(path), leaveOpen)
        {
        }

        public MboxrdStorageWriter(Stream stream, bool leaveOpen)
        {
            writer = new StreamWriter(stream, Bytes, 4096, leaveOpen) { NewLine = "\n" };
        }

        /// <summary>
        /// Writes the "From " line, the message with Unix line ends and each line that begins with
        /// ">*From " given one more '>', then an empty line.
        /// </summary>
        public void WriteMessage(MailMessage message)
        {
            MimeMessage mime = message.Message;
            MailboxAddress sender = mime.From.Mailboxes.FirstOrDefault();
            FormatOptions options = FormatOptions.Default.Clone();
            options.NewLineFormat = NewLineFormat.Unix;
            using (MemoryStream content = new MemoryStream())
            {
                mime.WriteTo(options, content);
                string text = FromLine.Replace(Bytes.GetString(content.ToArray()), ">$0");
                writer.WriteLine(@"From " + (sender == null ? @"MAILER-DAEMON" : sender.Address) + " " +
                                 mime.Date.UtcDateTime.ToString(@"ddd MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture));
                writer.Write(text.EndsWith("\n") ? text : text + "\n");
                writer.WriteLine();
            }
        }

        public void Dispose()
        {
            writer.Dispose();
        }
    }
}
