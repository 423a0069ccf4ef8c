/*
 * Keeps a small XML file of recent alerts. One method builds its path under the common application
 * data folder; the other reads the stored Alert array, puts the new alert first and writes the
 * array back. Failures while reading or writing are logged by message and not rethrown.
 */
namespace GalneRex.Classes
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Serialization;

    using EpbSharedLib.Entities;
    using EpbSharedLib.SharedClasses;

    public class AlertsListHelpers
    {
        public static string GetAlertsListFilePath()
        {
            // The list sits under CommonApplicationData, where App and NotifyIconViewModel write it.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "talviZa", "AlertsList.xml");
        }

        public static void UpdateAlertsListXml(string alertsListDataFile, Alert msg)
        {
            // The memo is cleared before storing, so saved alerts never carry it.
            msg.AlertMemo = string.Empty;

            try
            {
                Alert[] retVal = null;

                if (File.Exists(alertsListDataFile))
                {
                    var xmlsAlertsList = new XmlSerializer(typeof(Alert[]));
                    using (var xmlAlerts = new StreamReader(alertsListDataFile))
                        retVal = (Alert[])xmlsAlertsList.Deserialize(xmlAlerts);
                }

                // A null array here means the file did not exist, so the new alert becomes the
                // only entry.
                if (retVal == null)
                {
                    retVal = new Alert[1];
                    retVal[0] = msg;
                }
                else
                {
                    // keep the 10 latest stored alerts and put the new one first
                    var alertsList = new List<Alert>(retVal.OrderByDescending(s => s.AlertDateTime).Take(10));
                    // The written list holds at most 11 entries; for example, 15 stored alerts
                    // become the new one plus the 10 newest.
                    alertsList.Insert(0, msg);
                    retVal = alertsList.ToArray();
                }

                // The reader is already closed here, so the file can be reopened and overwritten.
                var writer = new StreamWriter(alertsListDataFile);

                try
                {
                    var serializer = new XmlSerializer(retVal.GetType());
                    serializer.Serialize(writer, retVal);
                }
                catch (Exception exc)
                {
                    ELogger.Log(exc.Message);
                }
                finally
                {
                    writer.Close();
                }
            }
            catch (Exception exc)
            {
                ELogger.Log(exc.Message);
            }
        }
    }
}
