/*
 * Sends panic-button alerts and admin notices by SMS through a SOAP messaging client and by email
 * through an HTTP mail API, with an SMTP fallback for admin alerts. SendExternalMessage first runs
 * two stored-procedure lookups, GetSMSReceivers and GetEmailReceivers, each of which packs the
 * sender's details and recipient list into a PanicMessage. It then sends the SMS and the email in
 * that order, and SendAPIMessage builds the email request. Credentials, numbers and mail settings
 * live in static fields read from app settings, so every instance shares them. Failures go to
 * ErrHandler rather than to the caller, except that SendExternalMessage returns false.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.ServiceModel;
using System.Data;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Configuration;

using System.Net.NetworkInformation;
using RestSharp;
using RestSharp.Serializers;
using RestSharp.Deserializers;
using RestSharp.Authenticators;
using System.ServiceModel.Web;

using MessageMedia;


namespace ClientService
{
    public class ExternalMessage
    {
        /// <summary>
        /// Used only by the two receiver lookups to run their stored-procedure commands.
        /// </summary>
        private DataClass dc = new DataClass();
        private LogHandler lh = new LogHandler();

        /// <summary>
        /// These static settings are read once, when the class is first used, so a changed config
        /// value needs a restart to take effect.
        /// </summary>
        private static string userId = ConfigurationManager.AppSettings.Get("Username");
        private static string password = ConfigurationManager.AppSettings.Get("Password");
        private static string sentFromNumber = ConfigurationManager.AppSettings.Get("SentFromNumber");
        private static string sentToNumber = ConfigurationManager.AppSettings.Get("SentToNumber");
        private static string mailgunKey = System.Configuration.ConfigurationManager.AppSettings["MailGunPriKey"];
        private static string mailgunDomain = System.Configuration.ConfigurationManager.AppSettings["MailGunDomain"];
        /// <summary>
        /// If MailGunUrl is absent the public v3 API root is used as the base URL.
        /// </summary>
        private static string mailgunUrl = System.Configuration.ConfigurationManager.AppSettings["MailGunUrl"] ?? "https://api.mailgun.net/v3";


        /// <summary>
        /// Texts the three configured admin numbers with a subject that names the client GUID. If
        /// the send throws a SystemException, the same text goes out by SMTP instead. Other
        /// exceptions are only logged.
        /// </summary>
        public void galleRaAdminAlert(string clientGuid) 
        {
            var adminNumber1 = ConfigurationManager.AppSettings.Get("AdminNumber1");
            var adminNumber2 = ConfigurationManager.AppSettings.Get("AdminNumber2");
            var adminNumber3 = ConfigurationManager.AppSettings.Get("AdminNumber3");
            string subj = "Critical Failure Message From galleRaService ClientGuid: " + clientGuid;

            try
            {
                MessageMedia.Api.MessageMediaSoapClient client = new MessageMedia.Api.MessageMediaSoapClient(userId, password);
                // An admin number missing from app settings still takes a slot in the list, as a
                // null entry.
                client.SendMessages(sentFromNumber, new List<string> { adminNumber1, adminNumber2, adminNumber3 }, subj, 123456789);
            }
            catch (SystemException)
            {

                string adminErrorEmail = System.Configuration.ConfigurationManager.AppSettings["Mail.Server"];
                string fromMail = System.Configuration.ConfigurationManager.AppSettings["Mail.FromEmail"];
                string emailAuthUsername = System.Configuration.ConfigurationManager.AppSettings["Mail.User"];
                string emailAuthPassword = System.Configuration.ConfigurationManager.AppSettings["Mail.Pwd"];


                // The SMTP host comes from the Mail.Server setting, and the client authenticates
                // with Mail.User and Mail.Pwd instead of default credentials.
                SmtpClient smtpclient = new SmtpClient();
                System.Net.NetworkCredential credentials = new System.Net.NetworkCredential(emailAuthUsername, emailAuthPassword);
                MailMessage errSendMessage = new MailMessage();

                MailAddress fromaddress = new MailAddress(fromMail);

                smtpclient.Host = adminErrorEmail;
                smtpclient.UseDefaultCredentials = false;
                smtpclient.Credentials = credentials;
                errSendMessage.From = fromaddress;
                errSendMessage.Subject = subj;
                errSendMessage.IsBodyHtml = false;

                // The body repeats the subject, so the email carries only the client GUID line.
                string mbody = subj;

                errSendMessage.Body = mbody;
                // No To address is set, and the message reaches only these two CC recipients.
                errSendMessage.CC.Add("admin.one@mail.example");
                errSendMessage.CC.Add("admin.two@mail.example");
                errSendMessage.Priority = MailPriority.High;
                smtpclient.Send(errSendMessage);

            }
            catch (Exception ex1)
            {

                ErrHandler eh = new ErrHandler();

                string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                eh.ErrorCatch(this.ToString(), "epbws", methodName, ex1.Message, ex1.StackTrace);
            }


        }


        /// <summary>
        /// The result reflects the last channel attempted. When email recipients exist, the email
        /// outcome (true only when the mail API answers 200 OK) replaces the SMS outcome. When
        /// neither list is present, the result stays false.
        /// </summary>
        public bool SendExternalMessage(AlertSender sender)
        {
            // Starts as false, so a sender with no SMS and no email recipients gets false back.
            bool epanicstatus = false;
            string pdate = DateTime.Now.ToShortDateString() + " - " + DateTime.Now.ToShortTimeString();
            // Both lookups run before anything is sent. Each returns null on a database or
            // conversion error, or an object with a null list when no rows match. Either result
            // skips that channel.
            PanicMessage panicsmsmessage = this.GetSMSReceivers(sender);
            PanicMessage panicemailmessage = this.GetEmailReceivers(sender);

            if (panicsmsmessage != null && panicsmsmessage.sms != null)
            {
                try
                {
                    int smscount = panicsmsmessage.sms.Count;
                    uint smsid = 123456789;
                    // Lines are joined with a bare carriage return. Each one is built from the
                    // first row of the SMS lookup: button title, button message, name, location,
                    // department and phone.
                    string sentmessage = "galleRa Alert\r" + panicsmsmessage.subject.ToString() + "\r";
                    sentmessage = sentmessage + panicsmsmessage.message.ToString() + "\r";
                    sentmessage = sentmessage + panicsmsmessage.firstname
                                  + " " + panicsmsmessage.lastname + "\r";
                    sentmessage = sentmessage + "Loc: " + panicsmsmessage.location + "\r";
                    sentmessage = sentmessage + "Dept: " + panicsmsmessage.department + "\r";
                    sentmessage = sentmessage + "Phone: ";
                    sentmessage = sentmessage + panicsmsmessage.phone + "\r";


                    MessageMedia.Api.MessageMediaSoapClient client = new MessageMedia.Api.MessageMediaSoapClient(userId, password);
                    client.SendMessages(sentFromNumber, panicsmsmessage.sms, sentmessage, smsid);

                    // True here means only that the send call returned without throwing.
                    epanicstatus = true;
                }
                catch (Exception ex2)
                {

                    ErrHandler eh = new ErrHandler();

                    string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                    eh.ErrorCatch(this.ToString(), "epbws", methodName, ex2.Message, ex2.StackTrace);

                    epanicstatus = false;
                }
            }


            // send email 
            if (panicemailmessage != null && panicemailmessage.to != null)
            {
                string sEmailSubject = panicemailmessage.subject;
                // The padding spaces and blank lines after each field are part of the body text
                // sent.
                string sEmailMessage = panicemailmessage.message + "           \r\n \r\n";
                sEmailMessage = sEmailMessage + panicemailmessage.firstname
                              + " " + panicemailmessage.lastname + " has pressed the ";
                sEmailMessage = sEmailMessage + panicemailmessage.subject + " button!                  \r\n \r\n";
                sEmailMessage = sEmailMessage + "Location: " + panicemailmessage.location + "           \r\n \r\n";
                sEmailMessage = sEmailMessage + "Department: " + panicemailmessage.department + "           \r\n \r\n";
                sEmailMessage = sEmailMessage + "Phone: " + panicemailmessage.phone + "           \r\n \r\n";
                sEmailMessage = sEmailMessage + "Email: " + panicemailmessage.useremail + "           \r\n \r\n";
                try
                {
                    IRestResponse mailResponse = ExternalMessage.SendAPIMessage(panicemailmessage, sEmailMessage, sEmailSubject);
                    // This overwrites the SMS result. For example, if the SMS succeeds but the
                    // mail API answers 500, the method returns false.
                    epanicstatus = mailResponse != null && mailResponse.StatusCode == System.Net.HttpStatusCode.OK;

                }
                catch (Exception)
                {
                    epanicstatus = false;
                }

            }


            return epanicstatus;

        }



        /// <summary>
        /// Emails a temporary password to one address. The address goes into the bcc list because
        /// SendAPIMessage ignores the to field and always uses a fixed To address. The API response
        /// is discarded.
        /// </summary>
        public void SendResetPasswordEmail(string to, string login, string password)
        {

            string subject = ConfigurationManager.AppSettings["Mail.ResetPassword_Subject"];
            string body = String.Format("You need to change your temporary password after login.\nUsername: {0}\nPassword: {1}", login, password);
            ExternalMessage.SendAPIMessage(new PanicMessage { to = to, bcc = new List<string> { to } }, body, subject);
        }


        /// <summary>
        /// Runs GetButtonEmails for the client, user and button. The user and button fields come
        /// from the first row, and each row adds one ToEmail entry to bcc. The to field is set to a
        /// fixed alert address.
        /// </summary>
        private PanicMessage GetEmailReceivers(AlertSender sender)
        {
            DataTable dt = new DataTable();
            PanicMessage tmppemail = new PanicMessage();

            try
            {

                SqlCommand command = new SqlCommand(
                        "exec GetButtonEmails @clientguid,  @usersid, @buttonsid ");
                command.Parameters.Add("@clientguid", SqlDbType.VarChar).Value = sender.clientGuid.ToString();
                // The ids are parsed as 32-bit ints even though the parameters are BigInt, so a
                // value such as 3000000000 throws an OverflowException. That error, like any
                // other, is caught below and makes the method return null.
                command.Parameters.Add("@usersid", SqlDbType.BigInt).Value = Convert.ToInt32(sender.userId.ToString());
                command.Parameters.Add("@buttonsid", SqlDbType.BigInt).Value = Convert.ToInt32(sender.buttonId.ToString());
                dt = dc.GetDataTable(command);

                // With zero rows the returned object has every field null, including bcc, so
                // SendExternalMessage skips the email.
                if (dt.Rows.Count > 0)
                {
                    var emailbccTo = new List<string>();
                    tmppemail.firstname = dt.Rows[0]["UserFirstName"].ToString().TrimEnd();
                    tmppemail.lastname = dt.Rows[0]["UserLastName"].ToString().TrimEnd();
                    tmppemail.department = dt.Rows[0]["UserDepartment"].ToString().TrimEnd();
                    tmppemail.location = dt.Rows[0]["UserLocation"].ToString().TrimEnd();
                    tmppemail.useremail = dt.Rows[0]["UserEmail"].ToString().TrimEnd();
                    tmppemail.phone = dt.Rows[0]["UserTelephone"].ToString().TrimEnd();
                    // The email subject comes from ButtonName, while the SMS lookup reads
                    // ButtonTitle.
                    tmppemail.subject = dt.Rows[0]["ButtonName"].ToString().TrimEnd();
                    tmppemail.message = dt.Rows[0]["ButtonMessage"].ToString().TrimEnd();
                    tmppemail.severity = dt.Rows[0]["Severity"].ToString().TrimEnd();
                    tmppemail.to = "alert@alerts.example";

                    foreach (DataRow dr in dt.Rows)
                    {
                        // Duplicate addresses across rows are kept. If three rows return the same
                        // ToEmail, bcc holds it three times.
                        emailbccTo.Add(dr["ToEmail"].ToString().TrimEnd());
                    }

                    tmppemail.bcc = emailbccTo;
                }

            }
            catch (Exception ex3)
            {

                ErrHandler eh = new ErrHandler();

                string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                eh.ErrorCatch(this.ToString(), "epbws", methodName, ex3.Message, ex3.StackTrace);

                // A null return, unlike an empty object, tells the caller the lookup failed.
                tmppemail = null;



            }

            return tmppemail;


        }


        /// <summary>
        /// Mirrors GetEmailReceivers but calls GetButtonSMS and collects the ToSMS column into the
        /// sms list. It sets no to address.
        /// </summary>
        private PanicMessage GetSMSReceivers(AlertSender sender)
        {
            DataTable dt = new DataTable();
            PanicMessage tmpsms = new PanicMessage();

            try
            {

                SqlCommand command = new SqlCommand(
                        "exec GetButtonSMS @clientguid, @usersid, @buttonsid ");
                command.Parameters.Add("@clientguid", SqlDbType.VarChar).Value = sender.clientGuid.ToString();
                command.Parameters.Add("@usersid", SqlDbType.BigInt).Value = Convert.ToInt32(sender.userId.ToString());
                command.Parameters.Add("@buttonsid", SqlDbType.BigInt).Value = Convert.ToInt32(sender.buttonId.ToString());
                dt = dc.GetDataTable(command);

                // Zero rows leave sms null, so no SMS is attempted for this sender.
                if (dt.Rows.Count > 0)
                {
                    var smsTo = new List<string>();
                    tmpsms.firstname = dt.Rows[0]["UserFirstName"].ToString().TrimEnd();
                    tmpsms.lastname = dt.Rows[0]["UserLastName"].ToString().TrimEnd();
                    tmpsms.department = dt.Rows[0]["UserDepartment"].ToString().TrimEnd();
                    tmpsms.location = dt.Rows[0]["UserLocation"].ToString().TrimEnd();
                    tmpsms.useremail = dt.Rows[0]["UserEmail"].ToString().TrimEnd();
                    tmpsms.phone = dt.Rows[0]["UserTelephone"].ToString().TrimEnd();
                    tmpsms.subject = dt.Rows[0]["ButtonTitle"].ToString().TrimEnd();
                    tmpsms.message = dt.Rows[0]["ButtonMessage"].ToString().TrimEnd();
                    tmpsms.severity = dt.Rows[0]["Severity"].ToString().TrimEnd();

                    // Each row contributes one number, in row order, and numbers are only trimmed
                    // on the right.
                    foreach (DataRow dr in dt.Rows)
                    {
                        smsTo.Add(dr["ToSMS"].ToString().TrimEnd());
                    }

                    tmpsms.sms = smsTo;
                }

            }
            catch (Exception ex4)
            {

                ErrHandler eh = new ErrHandler();

                string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
                eh.ErrorCatch(this.ToString(), "epbws", methodName, ex4.Message, ex4.StackTrace);

                // On any failure the caller gets null rather than a partly filled object.
                tmpsms = null;



            }

            return tmpsms;

        }


        //  Panic Email / SMS Container


        public class PanicMessage
        {
            public int id { get; set; }
            public string to { get; set; }
            public string firstname { get; set; }
            public string lastname { get; set; }
            public string department { get; set; }
            public string location { get; set; }
            public string phone { get; set; }
            public string useremail { get; set; }
            public string subject { get; set; }
            public string message { get; set; }
            public string severity { get; set; }
            public string cc { get; set; }
            /// <summary>
            /// Email recipients. SendAPIMessage iterates this list, so it must be non-null when
            /// passed there.
            /// </summary>
            public List<string> bcc { get; set; }
            /// <summary>
            /// SMS recipient numbers, passed unchanged as the target list of the SMS send.
            /// </summary>
            public List<string> sms { get; set; }
            public int hasattachment { get; set; }
            public Object attachment { get; set; }

        }


        /// <summary>
        /// Posts one plain-text message to the Mailgun messages endpoint. Returns the raw response,
        /// which may be an HTTP error, or null if building or executing the request throws; that
        /// error is logged through ErrHandler.
        /// </summary>
        public static IRestResponse SendAPIMessage(ExternalMessage.PanicMessage panicemailmessage, string Message, string Subject)
        {

            try
            {

                RestClient mailgunClient = new RestClient();
                mailgunClient.BaseUrl = new Uri(mailgunUrl);
                // Basic authentication uses the fixed user name "api" with the MailGunPriKey
                // setting as the password.
                mailgunClient.Authenticator = new HttpBasicAuthenticator("api", mailgunKey);
                RestRequest request = new RestRequest();
                request.AddParameter("domain", mailgunDomain, ParameterType.UrlSegment);
                request.Resource = "{domain}/messages";
                request.AddParameter("from", "galleRa Button Alert <alert@alerts.example>");                
                // From and To are fixed, so every recipient receives the mail as a bcc and none
                // sees the others.
                request.AddParameter("to", "alert@alerts.example");

                // A null bcc throws here. The exception is caught below, logged, and null is
                // returned.
                foreach (string rMail in panicemailmessage.bcc)
                {
                    // Adding the same parameter name repeatedly sends one bcc form field per
                    // address.
                    request.AddParameter("bcc", rMail);
                }

                request.AddParameter("subject", Subject);
                request.AddParameter("text", Message);
                request.Method = Method.POST;

                // Execute returns a response even for HTTP error statuses, so callers must check
                // StatusCode, as SendExternalMessage does.
                return mailgunClient.Execute(request);
            }
            catch (Exception ex3)
            {
                // This method is static, so the class name is taken from typeof rather than
                // this.ToString() as in the instance methods.
                new ErrHandler().ErrorCatch(typeof(ExternalMessage).ToString(), "epbws", "SendAPIMessage", ex3.Message, ex3.StackTrace);

                return null;
            }


        }
        
    }



}
