/*
 * Reads the alerts XML file into the main data grid, showing at most ten alerts, newest first, as
 * the grid's DataContext, and rebuilds that list whenever AlertsXmlFile_Updated is received.
 * Double-clicking a row turns it back into an alert entity, turns alert audio off, stores the
 * alert on the App and sends DisplayAlert_Success marked as coming from the grid, which
 * MainWindowViewModel answers by opening the alert view.
 */
using EpbSharedLib.Entities;
using GalneRex.Classes;
using GalneRex.Models;
using FirstFloor.ModernUI.Presentation;
using System;
using EventAggregator;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Serialization;
using System.Windows;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using EpbSharedLib.Enums;
using System.Collections.Generic;
using EpbSharedLib.Utilities;

namespace GalneRex.ViewModels
{
  internal class AlertsDataGridViewModel : NotifyPropertyChanged
  {
    /// <summary>
    /// Kept so the message handler can rebind the same grid later.
    /// </summary>
    readonly DataGrid mainDg;

    public AlertsDataGridViewModel(DataGrid alertsDg)
    {
      mainDg = alertsDg;

      // A corrupt file makes XmlSerializer throw here, inside the constructor.
      var alerts = GetData();

      alertsDg.MouseDoubleClick += new MouseButtonEventHandler(AlertsDgMouseDoubleClick);
      alertsDg.Loaded += new RoutedEventHandler(AlertsDgLoaded);

      alertsDg.DataContext = alerts;

      this.Subscribe(EventMessages.AlertsXmlFile_Updated, HandleUpdateDataGridRequest);
    }

    private void HandleUpdateDataGridRequest(EventMessage eventMessage)
    {
      // A new collection is assigned rather than the old one edited, so the grid rebinds to fresh
      // rows.
      ObservableCollection<Models.Alert> alerts = GetData();
      mainDg.DataContext = alerts;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void AlertsDgLoaded(object sender, RoutedEventArgs e)
    {
      // Only sets the sort arrow on the second column; the rows already come newest first from
      // GetData.
      mainDg.ColumnFromDisplayIndex(1).SortDirection = System.ComponentModel.ListSortDirection.Descending;
    }

    private ObservableCollection<Models.Alert> GetData()
    {
      string xmlAlertsFile = AlertsListHelpers.GetAlertsListFilePath();
      EpbSharedLib.Entities.Alert[] allAlerts = null;
      ObservableCollection<Models.Alert> alerts = new ObservableCollection<Models.Alert>();

      // Without a file the grid gets an empty collection.
      if (File.Exists(xmlAlertsFile))
      {
        XmlSerializer reader = new XmlSerializer(typeof(EpbSharedLib.Entities.Alert[]));
        using (StreamReader sr = new StreamReader(xmlAlertsFile))
        {
          allAlerts = (EpbSharedLib.Entities.Alert[])reader.Deserialize(sr);
          sr.Close();
        }

        int i = 1;
        // Sorted ascending, the ten latest are taken and each one is inserted at the front. With
        // dates 1 to 15, rows 15, 14, …, 6 are shown.
        foreach (EpbSharedLib.Entities.Alert a in allAlerts.OrderBy(s => s.AlertDateTime).Skip(allAlerts.Length - 10))
        {
          // With fewer than ten alerts Skip gets a negative count and skips none, so four stored
          // alerts give four rows; the counter still caps the loop at ten.
          if (i > 10)
            break;

          // Inserting at the front reverses the ascending order, putting the newest row on top.
          alerts.Insert(0, SetAlertProperties(a));

          i++;
        }
      }

      return alerts;
    }

    /// <summary>
    /// Fields not copied here keep their defaults in the grid row and in any alert reopened from it.
    /// </summary>
    private Models.Alert SetAlertProperties(EpbSharedLib.Entities.Alert a)
    {
      Models.Alert alert = new Models.Alert();

      alert.MessageGuid = a.MessageGuid;
      alert.AlertTitle = a.AlertTitle;
      alert.AlertDescription = a.AlertDescription;
      alert.AlertMemo = a.AlertMemo;
      alert.AlertId = a.AlertId;
      alert.AlertDateTime = a.AlertDateTime;
      alert.SenderName = a.SenderName;
      alert.SenderMachineName = a.SenderMachineName;
      alert.SenderDepartment = a.SenderDepartment;
      alert.SenderLocation = a.SenderLocation;
      alert.Confirmed = a.Confirmed;
      alert.SenderTelephone = a.SenderTelephone;
      alert.SenderEmail = a.SenderEmail;
      alert.SeverityLevel = a.SeverityLevel;
      // MessageGuid is assigned twice; the second assignment writes the same value.
      alert.MessageGuid = a.MessageGuid;
      alert.SenderId = a.SenderId;
      alert.AlertGuid = a.AlertGuid;

      return alert;
    }

    private void AlertsDgMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      // CurrentItem is null when no row is current, for example after a click outside the rows,
      // and then nothing opens.
      Models.Alert objAlert = ((DataGrid)sender).CurrentItem as Models.Alert;
      if (objAlert == null)
        return;

      EpbSharedLib.Entities.Alert alert = new EpbSharedLib.Entities.Alert();
      alert.AlertDateTime = objAlert.AlertDateTime;
      alert.AlertDescription = objAlert.AlertDescription;
      alert.AlertMemo = objAlert.AlertMemo;
      alert.AlertTitle = objAlert.AlertTitle;
      alert.SenderName = objAlert.SenderName;
      alert.SenderEmail = objAlert.SenderEmail;
      alert.SenderId = objAlert.SenderId;
      alert.SenderLocation = objAlert.SenderLocation;
      alert.SenderDepartment = objAlert.SenderDepartment;
      alert.SenderMachineName = objAlert.SenderMachineName;
      alert.SenderTelephone = objAlert.SenderTelephone;
      alert.SeverityLevel = objAlert.SeverityLevel;
      alert.MessageGuid = objAlert.MessageGuid;
      alert.AlertMemo = objAlert.AlertMemo;
      alert.AlertGuid = objAlert.AlertGuid;
      alert.Confirmed = objAlert.Confirmed;
      // Marked as grid-sourced so MainWindowViewModel opens the alert view directly, and
      // AlertViewViewModel does not treat it as a new alert arriving over Wcf.
      alert.AlertMsgSource = MessageSource.MessageDataGrid;

      ((App)Application.Current).AlertAudioEnabled = false; //do not play alert audio
      ((App)Application.Current).AlertMessage = alert; //assign current alert message
      // The alert is sent from the App property just assigned, so receivers and the App hold the
      // same object.
      this.Send(EventMessages.DisplayAlert_Success,
                 new KeyValuePair<string, object>("Dispatch", ((App)Application.Current).AlertMessage));
    }
  }
}
