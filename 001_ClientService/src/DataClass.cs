/*
 * Wraps SQL Server access and logging for the service. DataClass methods each open their own
 * connection from the "connectionString" or "connectionStringSQLMessaging" configuration entry,
 * bind the caller's command to it, and either fill a DataSet or DataTable or run a non-query.
 * ErrHandler and LogHandler write rows through logging stored procedures, and when that database
 * write throws they append the exception message to a text file instead. LogHandler.LogEvent and
 * ConfirmLogEvent read an AlertSender, look up the related rows through DataClass.GetDataTable,
 * then record the event through InsertEvent or InsertConfirmEvent. Calls share no state except
 * configuration, and the remaining classes only carry data.
 */
using System;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Collections.Generic;

/// <summary>
/// Has no fields, so one instance can be reused for any number of calls; every method reads its
/// connection string from configuration when it is called.
/// </summary>
public class DataClass
{

    public DataClass()
    {
    }
    public DataSet GetDataSet(System.Data.SqlClient.SqlCommand cmd)
    {
        using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["connectionString"].ToString()))
        {
            DataSet ds = new DataSet();
            SqlDataAdapter da = new SqlDataAdapter();
            cmd.CommandType = CommandType.Text;
            cmd.Connection = connection;
            da.SelectCommand = cmd;
            da.Fill(ds);
            return ds;

        }
    }

    /// <summary>
    /// Works like GetDataSet but fills a single DataTable. Several callers read Rows[0] without
    /// checking, so an empty result surfaces there as an IndexOutOfRangeException.
    /// </summary>
    public DataTable GetDataTable(System.Data.SqlClient.SqlCommand cmd)
    {
        
        using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["connectionString"].ToString()))
        {
            DataTable ds = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter();
            cmd.CommandType = CommandType.Text;
            cmd.Connection = connection;
            da.SelectCommand = cmd;
            da.Fill(ds);
            return ds;

        }
    }

    /// <summary>
    /// Returns true once ExecuteNonQuery completes; any exception from opening or executing is
    /// passed on to the caller rather than turned into false.
    /// </summary>
    public Boolean WriteData(System.Data.SqlClient.SqlCommand cmd)
    {
        Boolean bSuccess = false;
        using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["connectionString"].ToString()))
        {
            cmd.Connection = connection;
            connection.Open();
            cmd.CommandType = CommandType.Text;
            cmd.ExecuteNonQuery();
            bSuccess = true;
        }
        return bSuccess;

    }

    /// <summary>
    /// FindSystemTimeZoneById throws TimeZoneNotFoundException when the ID is not known to the
    /// machine.
    /// </summary>
    public TimeZoneInfo GetTimeZoneInfo(string TimezoneID)
    {
        return TimeZoneInfo.FindSystemTimeZoneById(TimezoneID);
    }

    /// <summary>
    /// The parameters share their type names; the call still resolves to the static
    /// TimeZoneInfo.ConvertTimeFromUtc, which throws ArgumentException for a DateTime whose Kind is
    /// Local.
    /// </summary>
    public static DateTime ConvertTimeFromUtc(DateTime DateTime, TimeZoneInfo TimeZoneInfo)
    {
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime, TimeZoneInfo);
    }

    /// <summary>
    /// Records one event row through the ApplicationEventLog procedure on its own connection;
    /// exceptions are not caught here, so LogEvent's catch handles them when called from there.
    /// </summary>
    public void InsertEvent(int iClient, int iAdmin, String sDesc, String susern, String sdepartment, String susergroup, String sbutton)
    {
        

        using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["connectionString"].ToString()))
        {
            DateTime DateTimeUtc = System.DateTime.UtcNow;
            TimeZoneInfo TimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time");
            DateTime DateTime = TimeZoneInfo.ConvertTimeFromUtc(DateTimeUtc, TimeZoneInfo);
            // Parameters are added with AddWithValue, so their SQL types come from the .NET
            // values; a null string leaves its parameter without a value and the call fails as not
            // supplied.
            string sSQL = "exec ApplicationEventLog @clientsid, @adminid, @desc, @createdon,@user,@Department,@UserGroup,@Button";
            connection.Open();
            SqlCommand cmd = new SqlCommand(sSQL, connection);
            cmd.Parameters.AddWithValue("@clientsid", iClient);
            cmd.Parameters.AddWithValue("@adminid", iAdmin);
            cmd.Parameters.AddWithValue("@desc", sDesc);
            // The stored timestamp is the UTC time read at the start of the call.
            cmd.Parameters.AddWithValue("@createdon", DateTimeUtc);
            cmd.Parameters.AddWithValue("@user", susern);
            cmd.Parameters.AddWithValue("@Department", sdepartment);
            cmd.Parameters.AddWithValue("@UserGroup", susergroup);
            cmd.Parameters.AddWithValue("@Button", sbutton);
            cmd.ExecuteNonQuery();
        }
    }

    public void InsertConfirmEvent(int iClient, int iAdmin,int ieventid, String sDesc, String sUserName, String sDepartment, String sUserGroup, string sButton)
    {


        using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["connectionString"].ToString()))
        {

            string sSQL = "exec ApplicationConfirmEventLog @clientsid, @adminid,@eventid, @desc, @createdon,@user,@Department,@UserGroup,@Button";
            connection.Open();
            SqlCommand cmd = new SqlCommand(sSQL, connection);
            cmd.Parameters.AddWithValue("@clientsid", iClient);
            cmd.Parameters.AddWithValue("@adminid", iAdmin);
            cmd.Parameters.AddWithValue("@eventid", ieventid);
            cmd.Parameters.AddWithValue("@desc", sDesc);
            cmd.Parameters.AddWithValue("@createdon", DateTime.UtcNow);
            cmd.Parameters.AddWithValue("@user", sUserName);
            cmd.Parameters.AddWithValue("@Department", sDepartment);
            cmd.Parameters.AddWithValue("@UserGroup", sUserGroup);
            cmd.Parameters.AddWithValue("@Button", sButton);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Unlike WriteData, any failure while connecting or executing is caught, its message sent to
    /// LogHandler.LogActivity, and false returned. The LogVerbose setting is parsed before the try,
    /// so a missing or non-boolean setting throws to the caller.
    /// </summary>
    public bool ExecSql(System.Data.SqlClient.SqlCommand cmd)
    {
        bool bLogVerbose = Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["LogVerbose"]);
        bool bSuccess = false;
        try
        {
            using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["connectionString"].ToString()))
            {
                cmd.CommandType = CommandType.Text;
                cmd.Connection = connection;
                connection.Open();
                cmd.ExecuteNonQuery();
                connection.Close();
                bSuccess = true;
            }
        }
        catch (Exception e)
        {
            ClientService.LogHandler lh = new ClientService.LogHandler();
            lh.LogActivity("epbws", "Iepbws", "ExecSql", e.Message);
        }
        return bSuccess;
    }


    /// <summary>
    /// Returns false when the client lookup finds no row or its Active column reads false, and true
    /// otherwise; the rejection is logged only when LogVerbose is true.
    /// </summary>
    public bool TestClientGuid(string clientGUID)
    {
        ClientService.LogHandler bh = new ClientService.LogHandler();
        bool bSuccess = true;
        bool bLogVerbose = Boolean.Parse(System.Configuration.ConfigurationManager.AppSettings["LogVerbose"]);
        SqlCommand cmd = new SqlCommand("exec uspTestClient @clientguid");
        // No size is given, so the parameter size is taken from the GUID string itself.
        cmd.Parameters.Add("@clientguid", SqlDbType.NVarChar).Value = clientGUID;
        DataTable dt = GetDataTable(cmd);
        if (dt.Rows.Count == 0)
        {
            bSuccess = false;
            if (bLogVerbose)
            {
                bh.LogActivity("epbws", "Iepbws", "TestClientGuid", "Invalid Client ID:" + clientGUID);
            }
        }
        else if (!Convert.ToBoolean(dt.Rows[0]["Active"].ToString()))
        {
            bSuccess = false;
            if (bLogVerbose)
            {
                bh.LogActivity("epbws", "Iepbws", "TestClientGuid", "Inactive Client ID:" + clientGUID);
            }
        }
        return bSuccess;

    }

    /// <summary>
    /// Same as GetDataTable but against the connection named "connectionStringSQLMessaging".
    /// </summary>
    public DataTable GetDataTableSQLMessaging(System.Data.SqlClient.SqlCommand cmd)
    {

        using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["connectionStringSQLMessaging"].ToString()))
        {
            DataTable ds = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter();
            cmd.CommandType = CommandType.Text;
            cmd.Connection = connection;
            da.SelectCommand = cmd;
            da.Fill(ds);
            return ds;

        }
    }

    /// <summary>
    /// Same as WriteData but against the "connectionStringSQLMessaging" connection; exceptions go
    /// to the caller.
    /// </summary>
    public Boolean WriteDataSQLMessaging(System.Data.SqlClient.SqlCommand cmd)
    {
        Boolean bSuccess = false;
        using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["connectionStringSQLMessaging"].ToString()))
        {
            cmd.Connection = connection;
            connection.Open();
            cmd.CommandType = CommandType.Text;
            cmd.ExecuteNonQuery();
            bSuccess = true;
        }
        return bSuccess;

    }
}

    


namespace ClientService
{
    public class ErrHandler
    {
        private DataClass dc = new DataClass();
        public void ErrorCatch(string sApp, string sUser, string sCategory, 
                                    string sMessageIntro, string sMessageDetail)
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["connectionString"].ToString()))
                {
                    
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = cnn;
                    cnn.Open();
                    cmd.Connection = cnn;
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "ApplicationErrorLog";
                    cmd.Parameters.Add("@AppName", SqlDbType.NVarChar, 60).Value = sApp;
                    cmd.Parameters.Add("@ClientsId", SqlDbType.NVarChar, 50).Value = "1";
                    cmd.Parameters.Add("@UserIdName", SqlDbType.NVarChar, 50).Value = sUser;
                    cmd.Parameters.Add("@Category", SqlDbType.NVarChar, 50).Value = sCategory;
                    cmd.Parameters.Add("@MessageIntro", SqlDbType.NVarChar, 500).Value = sMessageIntro;
                    cmd.Parameters.Add("@MessageDetails", SqlDbType.NVarChar).Value = sMessageDetail;
                    cmd.ExecuteNonQuery();
                    
                }
            }
            catch (Exception e)
            {
                // write to a text log file because the database failed.
                ErrorWrite(e.Message);
            }
        }


        #region Error Handling
        /// <summary>
        /// Appends a separator line, the local time and the message to the log file, creating the
        /// file if needed. Under ASP.NET the path maps to a logs folder under the site root, which
        /// must already exist; exceptions thrown here are not caught and reach ErrorCatch's caller.
        /// </summary>
        public void ErrorWrite(string sErr)
        {
            string path;
            // Outside a request (self-hosted) there is no HttpContext: the file goes to the program's folder.
            path = System.Web.HttpContext.Current?.Server.MapPath("\\logs\\epanicsvcerror.txt") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "epanicsvcerror.txt");
            string strBreak; string str;
            strBreak = "===============================================================";
            StreamWriter log;
            log = new StreamWriter(path, true);
            log.WriteLine(strBreak);
            str = "Exception Date/Time = "; DateTime now = System.DateTime.Now; now = now.ToLocalTime(); log.WriteLine(str + now.ToString());
            log.WriteLine("Exception = " + sErr.ToString());
            log.Close();
        }
        #endregion

    }
}

namespace ClientService
{
    public class Events
    {
        public string evt { get; set; }
    }

    /// <summary>
    /// Filled in by callers of LogHandler. userId and UserId are separate properties: LogEvent
    /// reads userId and buttonId, while ConfirmLogEvent reads UserId, clientId, firstname,
    /// lastname, buttontitle and severity.
    /// </summary>
    public class AlertSender
    {
        public string clientGuid { get; set; }
        public string userId { get; set; }
        public string buttonId { get; set; }
        public string clientId { get; set; }
        public string buttontitle { get; set; }
        public string machinguid { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string severity { get; set; }
        
        public string UserId { get; set; }
        
    }
        /// <summary>
        /// Every public method here catches its own exceptions and falls back to the text file, so
        /// callers get no failure signal.
        /// </summary>
        public class LogHandler
    {

        #region Error Handling
        /// <summary>
        /// Calls the ApplicationActivityLog procedure; unlike ErrorCatch it sends no client id or
        /// message intro. Failures are written to the text file.
        /// </summary>
        public void LogActivity(string sApp, string sUser, string sCategory, string sMessageDetail)
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["connectionString"].ToString()))
                {
                    
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = cnn;
                    cnn.Open();
                    cmd.Connection = cnn;
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "ApplicationActivityLog";
                    cmd.Parameters.Add("@AppName", SqlDbType.NVarChar, 60).Value = sApp;
                    cmd.Parameters.Add("@UserIdName", SqlDbType.NVarChar, 50).Value = sUser;
                    cmd.Parameters.Add("@Category", SqlDbType.NVarChar, 50).Value = sCategory;
                    cmd.Parameters.Add("@MessageDetails", SqlDbType.NVarChar).Value = sMessageDetail;
                    cmd.ExecuteNonQuery();

                }
            }
            catch (Exception e)
            {
                // write to a text log file because the database failed.
                ErrorWrite(e.Message);
            }
        }

        /// <summary>
        /// Same file writer as ErrHandler.ErrorWrite.
        /// </summary>
        public void ErrorWrite(string sErr)
        {
            string path;
            path = System.Web.HttpContext.Current?.Server.MapPath("\\logs\\epanicsvcerror.txt") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "epanicsvcerror.txt");
            string strBreak; string str;
            strBreak = "===============================================================";
            StreamWriter log;
            log = new StreamWriter(path, true);
            log.WriteLine(strBreak);
            str = "Exception Date/Time = "; DateTime now = System.DateTime.Now; now = now.ToLocalTime(); log.WriteLine(str + now.ToString());
            log.WriteLine("Exception = " + sErr.ToString());
            log.Close();
        }
        #endregion

        /// <summary>
        /// Parses the sender's user and button ids, loads the user and button row with
        /// GetSingleUser, and writes an event from its first row. A null id, a non-numeric id or an
        /// empty result throws inside the try and ends up only in the text file.
        /// </summary>
        public void LogEvent(AlertSender sender)
        {

        try
        {
            DataClass dm = new DataClass();
            int userid = Convert.ToInt32(sender.userId.ToString());
            int iButtonId = Convert.ToInt32(sender.buttonId.ToString());

            // With a Text command, a procedure name as the first statement of a batch is run
            // without EXEC.
            SqlCommand cmd = new SqlCommand("GetSingleUser @usersid, @buttonsid;");
            // The int values are widened to bigint when sent.
            cmd.Parameters.Add("@usersid", SqlDbType.BigInt).Value = userid;
            cmd.Parameters.Add("@buttonsid", SqlDbType.BigInt).Value = iButtonId;
            DataTable dt = dm.GetDataTable(cmd);

            string ufirstname = dt.Rows[0]["UserFirstName"].ToString();
            string ulastname = dt.Rows[0]["UserLastName"].ToString();
            // DBNull converts to an empty string here, and Convert.ToInt32 then throws
            // FormatException, which the catch below handles.
            int iclientId = Convert.ToInt32(dt.Rows[0]["ClientsId"].ToString());
            int iAdminid = Convert.ToInt32(dt.Rows[0]["AdminsId"].ToString());
            string sClientName = dt.Rows[0]["ClientName"].ToString();
            string sMachineName = dt.Rows[0]["MachineName"].ToString();
            string buttonname = dt.Rows[0]["ButtonName"].ToString();
            string severity = dt.Rows[0]["Severity"].ToString();
            string sUsernName = dt.Rows[0]["UserFirstName"].ToString() + " " + dt.Rows[0]["UserLastName"].ToString();
            string sDepartment = dt.Rows[0]["Department"].ToString();
            string sUserGroup = dt.Rows[0]["UserGroup"].ToString();
            string sbutton = dt.Rows[0]["ButtonName"].ToString();
            // For first name F, last name L, button B and severity 2 the description reads "Alert
            // process triggered by F L.  Button name: B / Severity: 2".
            dm.InsertEvent(iclientId, iAdminid, "Alert process triggered by " + ufirstname + " " + ulastname + 
                ".  Button name: " + buttonname + " / Severity: " + severity, sUsernName, sDepartment, sUserGroup, sbutton);



            
        }
        catch (Exception e)
        {
            ErrorWrite(e.Message);
        }

        }
        public void ConfirmLogEvent(AlertSender sender, string GroupName, string Department)
        {
            try
            {
                DataClass dm = new DataClass();
              string firstname = sender.firstname;
                string lastname = sender.lastname;

                string uid = sender.UserId;
                string clientid = sender.clientId;
                SqlCommand cmdclientid = new SqlCommand("GetClientIdByClientGuid @clientguid");
                cmdclientid.Parameters.Add("@clientguid", SqlDbType.NVarChar).Value = clientid;
                System.Data.DataTable dt1 = dm.GetDataTable(cmdclientid);
               
                // An unknown GUID returns no row, and Rows[0] then throws into the catch below.
                int iclientId = Convert.ToInt32(dt1.Rows[0]["clientsId"].ToString());

                string buttonname = sender.buttontitle;
                string severity = sender.severity;

                SqlCommand cmd = new SqlCommand("GetEventConfirmId @clientsid");
                // The int id is bound to an NVarChar parameter and sent as its text form, for
                // example 42 becomes "42".
                cmd.Parameters.Add("@clientsid", SqlDbType.NVarChar).Value = iclientId;
                System.Data.DataTable dt = dm.GetDataTable(cmd);

                // Only the first row's EventsId is used, so the row order returned by
                // GetEventConfirmId decides which event is confirmed.
                int eventid = Convert.ToInt32(dt.Rows[0]["EventsId"].ToString());
                // sender.UserId is parsed and passed in the admin-id position, so it is stored as
                // @adminid; the user name is built from sender.firstname and sender.lastname
                // rather than looked up.
                dm.InsertConfirmEvent(iclientId, Convert.ToInt32(uid), eventid,
                    "Confirm process triggered by " + firstname + " " + lastname +
                ".  Button name: " + buttonname + " / Severity: " + severity, firstname + " " + lastname, Department, GroupName, sender.buttontitle);
            }
            catch (Exception e)
            {
                ErrorWrite(e.Message);
            }
        }
    }

    /// <summary>
    /// The list stays null until a caller assigns it.
    /// </summary>
    public class NodeData
    {
        public List<UserData> nodeuserdata { get; set; }
    }
}
namespace ClientService
{
    /// <summary>
    /// A data carrier with settable properties only; Active, Delivered and Read are int, not bool,
    /// so any integer can be stored in them.
    /// </summary>
    public class SQLMessageDetails
    {
        public string ClientKey { get; set; }
        public string MachineKey { get; set; }
        public int Active { get; set; }
        public int  Delivered { get; set; }
        public int Read { get; set; }
        public int Source { get; set; }
        public string MessageText { get; set; }
        public int ThreadID { get; set; }
        public string AzureMessageID { get; set; }
        public string AzureSessionID { get; set; }
        public string ReplyTokey { get; set; }
        public string MessageType { get; set; }
        public string Label { get; set; }
      

      }
}
namespace ClientService
{
    /// <summary>
    /// A data carrier with a text body, an integer ID and a Common string, and no behaviour of its
    /// own.
    /// </summary>
    public class  SubscriptionMessages
    {
        public string MessageText { get; set; }
        public int ID { get; set; }
        public string Common { get; set; }
    }
}
