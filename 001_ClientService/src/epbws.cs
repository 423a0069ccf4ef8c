/*
 * Serves user profiles, alert events and a SQL-backed message queue. Every operation turns its
 * arguments into a stored-procedure command through Exec and hands that command to the one
 * DataClass instance. Profile, event and receiver calls use DataClass's main methods. Topic,
 * subscription and message calls use its messaging methods through Count, Join and Write, which
 * pass the public operation's name on to Error for the log. No call order is enforced here: the
 * create methods check for an existing row before writing, so they can be called again.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;

#endregion Using Directives

namespace ClientService
{
    /// <summary>
    /// The kinds of event EventProcess takes; the numbers are the ones EpbSharedLib's EventType
    /// sends.
    /// </summary>
    public enum EventType
    {
        Alert = 1,
        Confirm = 2
    }

    /// <summary>
    /// The epbws web service. Every operation goes through DataClass, LogHandler, ErrHandler and
    /// ExternalMessage; a failure is logged through ErrHandler and answered with false, an empty
    /// list or an empty string.
    /// The SQL message queue: a subscription is named by the machine key it was created with and
    /// belongs to a client key; a message set for a client key reaches every subscription of
    /// that client, the sender's own too. Messages carry no topic, so the subscription alone
    /// selects them.
    /// </summary>
    public class epbws : Iepbws
    {
        /// <summary>
        /// Shared by all operations of one service instance; each call passes it a new SqlCommand
        /// built by Exec.
        /// </summary>
        private DataClass dc = new DataClass();
        private ErrHandler eh = new ErrHandler();

        public List<NodeData> GetUserInfo(string clientGUID, string machineGUID)
        {
            var nodes = new List<NodeData>();
            try
            {
                // An unknown client GUID ends the call with the empty list before any query runs,
                // so the caller cannot tell it from a client with no user.
                if (!dc.TestClientGuid(clientGUID)) return nodes;
                // Two result sets: the machine's user, then that user's buttons.
                DataSet ds = dc.GetDataSet(Exec("GetUserInfo", "@clientguid", clientGUID, "@machineguid", machineGUID));
                // The button array is built once from the second result set and the same array is
                // given to every user row, since the buttons are not tied to a row.
                ButtonData[] buttons = ds.Tables[1].Rows.Cast<DataRow>().Select(b => new ButtonData
                {
                    ButtonId = Convert.ToInt32(b["ButtonsId"]),
                    AlertTitle = b["ButtonTitle"].ToString(),
                    IconIndex = b["IconIndex"].ToString(),
                    HotKeyCode = b["HotKeyCode"].ToString(),
                    HotKeyModifier = b["HotKeyModifier"].ToString(),
                    Severity = b["Severity"].ToString()
                }).ToArray();
                // Each user row becomes its own NodeData holding a one-item user list; an empty
                // first table gives an empty result.
                foreach (DataRow u in ds.Tables[0].Rows)
                {
                    nodes.Add(new NodeData { nodeuserdata = new List<UserData> { new UserData
                    {
                        // ButtonIDs is derived from the shared array, e.g. buttons 3 and 7 give
                        // "3,7", and no buttons give an empty string.
                        NodeId = u["UsersId"].ToString(),
                        UserFirstName = u["UserFirstName"].ToString(),
                        UserLastName = u["UserLastName"].ToString(),
                        UserDepartment = u["UserDepartment"].ToString(),
                        UserLocation = u["UserLocation"].ToString(),
                        UserTelephone = u["UserTelephone"].ToString(),
                        UserEmail = u["UserEmail"].ToString(),
                        GroupName = u["GroupName"].ToString(),
                        ButtonIDs = string.Join(",", buttons.Select(b => b.ButtonId)),
                        buttons = buttons
                    } } });
                }
            }
            catch (Exception ex)
            {
                // Rows added before the failure stay in the list, so a failure part-way through
                // returns a partial result.
                Error(ex);
            }
            return nodes;
        }

        public bool SetUserInfo(UpdateUserData updateuserdata)
        {
            try
            {
                // The result is whatever DataClass.WriteData reports; a null field of
                // updateuserdata reaches the procedure as DBNull through Exec.
                return dc.WriteData(Exec("SetUserInfo", "@clientguid", updateuserdata.ClientGuid, "@machineguid", updateuserdata.MachineGuid,
                    "@firstname", updateuserdata.UserFirstName, "@lastname", updateuserdata.UserLastName,
                    "@department", updateuserdata.UserDepartment, "@location", updateuserdata.UserLocation,
                    "@telephone", updateuserdata.UserTelephone, "@email", updateuserdata.UserEmail));
            }
            catch (Exception ex)
            {
                Error(ex);
                return false;
            }
        }

        public bool RemUserInfo(string machineGUID)
        {
            try
            {
                return dc.WriteData(Exec("RemUserInfo", "@machineguid", machineGUID));
            }
            catch (Exception ex)
            {
                Error(ex);
                return false;
            }
        }

        /// <summary>
        /// events is the key=value CSV of ToCsv, its keys AlertSender's property names (and
        /// GroupName, Department for a confirmation).
        /// </summary>
        public bool EventProcess(int eventType, string events)
        {
            try
            {
                // The CSV is split into a dictionary by ToValueByKey, and the same dictionary
                // later supplies the confirmation-only keys.
                Dictionary<string, string> values = events.ToValueByKey();
                AlertSender sender = new AlertSender();
                foreach (var pair in values)
                {
                    // A key that names no AlertSender property is skipped by the null-conditional
                    // call; a property whose type is not string makes SetValue throw, which ends
                    // in the catch with false.
                    typeof(AlertSender).GetProperty(pair.Key)?.SetValue(sender, pair.Value);
                }

                LogHandler lh = new LogHandler();
                // An eventType other than 1 or 2 matches no case and falls through to return false
                // without logging anything.
                switch ((EventType)eventType)
                {
                    case EventType.Alert:
                        lh.LogEvent(sender);
                        ExternalMessage em = new ExternalMessage();
                        // When the external message does not go out, an admin alert for the
                        // sender's client is raised instead; the event still counts as handled and
                        // true is returned.
                        if (!em.SendExternalMessage(sender))
                        {
                            em.galleRaAdminAlert(sender.clientGuid);
                        }
                        return true;
                    case EventType.Confirm:
                        string groupName, department;
                        // TryGetValue leaves a missing key's variable null, and that null is what
                        // ConfirmLogEvent receives.
                        values.TryGetValue("GroupName", out groupName);
                        values.TryGetValue("Department", out department);
                        lh.ConfirmLogEvent(sender, groupName, department);
                        return true;
                }
            }
            catch (Exception ex)
            {
                Error(ex);
            }
            return false;
        }

        public bool SendSMS(string toNumber)
        {
            try
            {
                // Credentials and the sending number come from appSettings; the target number is
                // the only input and the message text is fixed.
                MessageMedia.Api.MessageMediaSoapClient client = new MessageMedia.Api.MessageMediaSoapClient(
                    ConfigurationManager.AppSettings["Username"], ConfigurationManager.AppSettings["Password"]);
                client.SendMessages(ConfigurationManager.AppSettings["SentFromNumber"], new List<string> { toNumber },
                    "galleRa Alert\rTest message from galleRa Service\r", 123456789);
                return true;
            }
            catch (Exception ex)
            {
                Error(ex);
                return false;
            }
        }

        /// <summary>
        /// "SQL" names the messaging database's connection string; another type names a
        /// connection string of the config by itself.
        /// </summary>
        public ConfigurationSetting ConfigurationSettings(string connectionType)
        {
            // For example, "SQL" looks up connectionStringSQLMessaging and "Main" looks up "Main";
            // a name absent from the config gives a null ConnectionString rather than an
            // exception.
            string name = connectionType == "SQL" ? "connectionStringSQLMessaging" : connectionType;
            return new ConfigurationSetting
            {
                ConnectionType = connectionType,
                ConnectionString = ConfigurationManager.ConnectionStrings[name]?.ConnectionString
            };
        }

        public bool IsTopicExists(string strTopic)
        {
            // Count turns a database error into 0, so a failed lookup reads as a missing topic.
            return Count(Exec("MQTopicCount", "@topic", strTopic)) > 0;
        }

        public bool CreateTopic(string strTopic)
        {
            try
            {
                // A topic that is already counted returns true without a write; only a new topic
                // reaches MQCreateTopic.
                return IsTopicExists(strTopic) || dc.WriteDataSQLMessaging(Exec("MQCreateTopic", "@topic", strTopic));
            }
            catch (Exception ex)
            {
                Error(ex);
                return false;
            }
        }

        public bool SubscriptionExists(string strClientKey, string strMachineKey)
        {
            // A failed count reads as no subscription.
            return Count(Exec("MQSubscriptionCount", "@clientkey", strClientKey, "@machinekey", strMachineKey)) > 0;
        }

        public void CreateSubscriptionSQLMessaging(string strClientKey, string strMachineKey)
        {
            // Checked first, so a repeat call for the same pair writes nothing; if the count
            // itself fails, a create is still attempted.
            if (!SubscriptionExists(strClientKey, strMachineKey))
            {
                Write(Exec("MQCreateSubscription", "@clientkey", strClientKey, "@machinekey", strMachineKey));
            }
        }

        public void SetMessageSettings(string strClientKey, string strMachineKey, string strMessageClient)
        {
            // A failure is only logged inside Write, so the caller gets no sign that the settings
            // were not stored.
            Write(Exec("MQSetMessageSettings", "@clientkey", strClientKey, "@machinekey", strMachineKey, "@messageclient", strMessageClient));
        }

        public string GetMessageSettings(string strClientKey, string strMachineKey)
        {
            // Each row's first column is joined by commas; no rows or a failure give an empty
            // string.
            return Join(Exec("MQGetMessageSettings", "@clientkey", strClientKey, "@machinekey", strMachineKey));
        }

        /// <summary>
        /// The subscriptions that machine key holds, joined by commas (empty when it has none).
        /// </summary>
        public string GetMessagingTables(string strMachineKey)
        {
            return Join(Exec("MQGetMachineSubscriptions", "@machinekey", strMachineKey));
        }

        public void SetMessageDetails(SQLMessageDetails sQLMessage)
        {
            // A new message GUID and the current UTC time are set here, so the caller cannot
            // choose either one.
            Write(Exec("MQSetMessageDetails", "@messageguid", Guid.NewGuid().ToString(), "@clientkey", sQLMessage.ClientKey,
                "@machinekey", sQLMessage.MachineKey, "@active", sQLMessage.Active, "@delivered", sQLMessage.Delivered,
                "@isread", sQLMessage.Read, "@source", sQLMessage.Source, "@messagetext", sQLMessage.MessageText,
                "@threadid", sQLMessage.ThreadID, "@azuremessageid", sQLMessage.AzureMessageID,
                "@azuresessionid", sQLMessage.AzureSessionID, "@replytokey", sQLMessage.ReplyTokey,
                "@messagetype", sQLMessage.MessageType, "@label", sQLMessage.Label, "@createdon", DateTime.UtcNow));
        }

        /// <summary>
        /// The number of the subscription's messages not yet completed, as text.
        /// </summary>
        public string CheckMessagesAvailability(string strsubscription)
        {
            // A failed count comes back as "0", so a caller polling this sees no messages rather
            // than an error.
            return Count(Exec("MQPendingCount", "@subscription", strsubscription)).ToString();
        }

        /// <summary>
        /// The subscription's messages not yet completed, oldest first; Common carries the
        /// sender's machine key, so a receiver can tell its own messages.
        /// </summary>
        public List<SubscriptionMessages> getMessageByClientSubscription(string strTopic, string strSubscription)
        {
            try
            {
                // Each row maps to one SubscriptionMessages; if any MessagesId fails to convert,
                // the whole call returns an empty list.
                return dc.GetDataTableSQLMessaging(Exec("MQGetSubscriptionMessages", "@subscription", strSubscription)).Rows.Cast<DataRow>()
                    .Select(r => new SubscriptionMessages
                    {
                        ID = Convert.ToInt32(r["MessagesId"]),
                        MessageText = r["MessageText"].ToString(),
                        Common = r["MachineKey"].ToString()
                    }).ToList();
            }
            catch (Exception ex)
            {
                Error(ex);
                return new List<SubscriptionMessages>();
            }
        }

        public void CompleteMessage(string strtopic, string strsubscription, string strMessageID)
        {
            try
            {
                // The ID arrives as text, e.g. "42" becomes 42. Text that is not a number throws
                // before Write runs and is logged here under CompleteMessage.
                Write(Exec("MQCompleteMessage", "@subscription", strsubscription, "@messageid", Convert.ToInt32(strMessageID)));
            }
            catch (Exception ex)
            {
                Error(ex);
            }
        }

        /// <summary>
        /// The GUIDs of the machines that receive the button's alerts, joined by commas.
        /// </summary>
        public string GetMachineReceivers(string strClientkey, string buttonid)
        {
            try
            {
                // buttonid must parse as an int; a bad value is logged and gives an empty string,
                // the same result as a button with no receivers.
                return string.Join(",", dc.GetDataTable(Exec("GetMachineReceivers", "@clientguid", strClientkey, "@buttonsid", Convert.ToInt32(buttonid)))
                    .Rows.Cast<DataRow>().Select(r => r["MachineGuid"].ToString()));
            }
            catch (Exception ex)
            {
                Error(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// "exec proc @a, @b" with the values bound by name; the pairs alternate name and value.
        /// </summary>
        private static SqlCommand Exec(string proc, params object[] nameValues)
        {
            // The command gets no connection here; only its text and parameters are set before
            // DataClass receives it.
            SqlCommand cmd = new SqlCommand();
            var names = new List<string>();
            // Names sit at even indexes, each followed by its value, so an odd number of arguments
            // makes nameValues[i + 1] throw.
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                names.Add((string)nameValues[i]);
                // A null value is swapped for DBNull.Value so the procedure receives SQL NULL.
                cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1] ?? DBNull.Value);
            }
            // Only the parameter names enter the text and the values stay bound, e.g.
            // Exec("MQTopicCount", "@topic", "news") gives "exec MQTopicCount @topic" with @topic
            // set to "news".
            cmd.CommandText = "exec " + proc + " " + string.Join(", ", names);
            return cmd;
        }

        // Messaging database helpers: a failure is logged and gives 0, "" or nothing.
        private int Count(SqlCommand cmd, [CallerMemberName] string method = "")
        {
            try
            {
                DataTable dt = dc.GetDataTableSQLMessaging(cmd);
                // The first column of the first row is the count, e.g. a row holding 3 gives 3; no
                // rows give 0.
                return dt.Rows.Count == 0 ? 0 : Convert.ToInt32(dt.Rows[0][0]);
            }
            catch (Exception ex)
            {
                Error(ex, method);
                return 0;
            }
        }

        private string Join(SqlCommand cmd, [CallerMemberName] string method = "")
        {
            try
            {
                // Only column 0 of each row is read, e.g. rows "a" and "b" give "a,b".
                return string.Join(",", dc.GetDataTableSQLMessaging(cmd).Rows.Cast<DataRow>().Select(r => r[0].ToString()));
            }
            catch (Exception ex)
            {
                Error(ex, method);
                return string.Empty;
            }
        }

        private void Write(SqlCommand cmd, [CallerMemberName] string method = "")
        {
            try
            {
                // The write's own result is dropped, since every caller of Write returns void.
                dc.WriteDataSQLMessaging(cmd);
            }
            catch (Exception ex)
            {
                Error(ex, method);
            }
        }

        private void Error(Exception ex, [CallerMemberName] string method = "")
        {
            // Through CallerMemberName the method name defaults to the direct caller, but Count,
            // Join and Write forward their own caller's name, so the log shows the public
            // operation, e.g. GetMessageSettings rather than Join.
            eh.ErrorCatch(this.ToString(), "epbws", method, ex.Message, ex.StackTrace);
        }
    }
}
