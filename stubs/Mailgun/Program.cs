// Stand-in for Mailgun's messages API, which can't be reached here: POST /v3/<domain>/messages on
// 127.0.0.1 (basic auth "api" and the key it was started with) appends the message to the mailbox file.
// Usage: MailgunStandIn.exe --port 8089 --mailbox /tmp/mailbox.txt --key key-standin
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace MailgunStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = 8089;
            string mailbox = Path.Combine(Path.GetTempPath(), "mailgun-mailbox.txt"), key = "";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--mailbox") mailbox = args[i + 1];
                else if (args[i] == "--key") key = args[i + 1];
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Mailgun stand-in listening on http://127.0.0.1:" + port + "/v3");
            string auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("api:" + key));
            while (true)
            {
                var context = listener.GetContext();
                int status = 404; string body = "{\"message\":\"Not found\"}";
                var path = Regex.Match(context.Request.Url.AbsolutePath, "^/v3/([^/]+)/messages$");
                if (context.Request.HttpMethod == "POST" && path.Success)
                {
                    string form;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) form = reader.ReadToEnd();
                    // The body is parsed only as URL-encoded form data, so a multipart/form-data
                    // post, which Mailgun also accepts, yields no from or to here and gets the 400
                    // reply.
                    var fields = HttpUtility.ParseQueryString(form);
                    if (context.Request.Headers["Authorization"] != auth) { status = 401; body = "{\"message\":\"Forbidden\"}"; }
                    else if (string.IsNullOrEmpty(fields["from"]) || string.IsNullOrEmpty(fields["to"]))
                    {
                        status = 400; body = "{\"message\":\"'from' and 'to' parameters are missing\"}";
                    }
                    else
                    {
                        string id = "<" + Guid.NewGuid().ToString("N") + "@" + path.Groups[1].Value + ">";
                        var message = new StringBuilder("ID: " + id + "\nDOMAIN: " + path.Groups[1].Value + "\nFROM: " + fields["from"] + "\nTO: " + fields["to"] + "\n");
                        foreach (string bcc in fields.GetValues("bcc") ?? new string[0]) message.Append("BCC: " + bcc + "\n");
                        message.Append("SUBJECT: " + fields["subject"] + "\n" + fields["text"] + "\n----\n");
                        File.AppendAllText(mailbox, message.ToString());
                        status = 200; body = "{\"id\":\"" + id + "\",\"message\":\"Queued. Thank you.\"}";
                    }
                }
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
