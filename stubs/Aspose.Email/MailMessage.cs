// Replacement for the paid Aspose.Email library: only what src/ImapExportForm.cs calls, handing
// on to MimeKit for MIME and to MsgKit for Outlook .msg files.
using System;
using System.IO;
using System.Net;
using MimeKit;

namespace Aspose.Email
{
    public sealed class SaveOptions
    {
        public static readonly SaveOptions DefaultEml = new SaveOptions();
        public static readonly SaveOptions DefaultMsg = new SaveOptions();
        public static readonly SaveOptions DefaultHtml = new SaveOptions();
        public static readonly SaveOptions DefaultMhtml = new SaveOptions();
    }

    public class MailMessage
    {
        internal readonly MimeMessage Message;

        /// <summary>
        /// Only this assembly can build a message here, wrapping a MimeMessage; Aspose.Email's
        /// MailMessage has public constructors and can be created empty.
        /// </summary>
        internal MailMessage(MimeMessage message)
        {
            Message = message;
        }

        public string Subject
        {
            get { return Message.Subject; }
        }

        /// <summary>
        /// The date and time as the Date header writes them, without a change of time zone.
        /// </summary>
        public DateTime Date
        {
            get { return Message.Date.DateTime; }
        }

        public void Save(string path, SaveOptions options)
        {
            if (options == SaveOptions.DefaultMsg)
            {
                using (MemoryStream eml = new MemoryStream())
                using (FileStream msg = File.Create(path))
                {
                    Message.WriteTo(eml);
                    eml.Position = 0;
                    MsgKit.Converter.ConvertEmlToMsg(eml, msg);
                }
            }
            else if (options == SaveOptions.DefaultHtml)
            {
                File.WriteAllText(path, ToHtml());
            }
            else if (options == SaveOptions.DefaultMhtml)
            {
                MimeMessage page = new MimeMessage(Message.From, Message.To, Subject ?? string.Empty,
                    new MultipartRelated { Root = new TextPart("html") { Text = ToHtml() } });
                page.Date = Message.Date;
                page.WriteTo(path);
            }
            else
            {
                Message.WriteTo(path);
            }
        }

        private string ToHtml()
        {
            string body = Message.HtmlBody ?? @"<pre>" + WebUtility.HtmlEncode(Message.TextBody) + @"</pre>";
            return @"<html><head><meta charset=""utf-8""><title>" + WebUtility.HtmlEncode(Subject) + @"</title></head><body>" +
                   @"<p>From: " + WebUtility.HtmlEncode(Message.From.ToString()) + @"<br>To: " + WebUtility.HtmlEncode(Message.To.ToString()) +
                   @"<br>Date: " + WebUtility.HtmlEncode(Message.Headers[HeaderId.Date]) + @"<br>Subject: " + WebUtility.HtmlEncode(Subject) +
                   @"</p>" + body + @"</body></html>";
        }
    }
}
