/*
 * Backs the alert detail page: the constructor copies a received alert into ObjAlert, colours it
 * by severity, may start looping alert audio, and hooks the main window and two aggregator
 * messages until DoCleanup unhooks them. Memo edits and confirmations are written back into the
 * alerts XML file by locating the alert's element through its MessageGuid. Confirming receipt
 * marks the alert, notifies other components, sends a PUT to the server and then sets the file's
 * Confirmed flag on a background task. Audio outputs and their wav readers live in static lists
 * shared by all instances, and a static three-minute DispatcherTimer stops the front output.
 */
using EventAggregator;
using System;
using System.ComponentModel;
using System.Media;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using EpbSharedLib.Entities;
using GalneRex.Commands;
using GalneRex.Models;
using GalneRex.Views;
using FirstFloor.ModernUI.Presentation;
using FirstFloor.ModernUI.Windows;
using FirstFloor.ModernUI.Windows.Controls;
using FirstFloor.ModernUI.Windows.Navigation;
using EpbSharedLib.Utilities;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using EpbSharedLib.Enums;
using GalneRex.Classes;
using NAudio.Wave;
using EpbSharedLib.SharedClasses;
using System.Windows.Threading;

namespace GalneRex.ViewModels
{
  internal class AlertViewViewModel : NotifyPropertyChanged, IContent
  {
    /// <summary>
    /// Outputs started by PlayAlertAudio, oldest first; StopAlertAudio only ever removes index 0,
    /// so entries in this list and in lstwaveFile must be added and removed together to stay
    /// paired.
    /// </summary>
    private static List<WaveOut> lstwaveOut = new List<WaveOut>();
    /// <summary>
    /// The wav file read by each output in lstwaveOut, at the same index.
    /// </summary>
    private static List<WaveFileReader> lstwaveFile = new List<WaveFileReader>();
    /// <summary>
    /// Static so that the static StopAlertAudio can reach it. Each PlayAlertAudio call stops the
    /// previous timer and assigns a new one here.
    /// </summary>
    private static DispatcherTimer stopAudioTimer = null;

    public AlertViewViewModel(EpbSharedLib.Entities.Alert alertMessage)
    {
      // Every later cast to MainWindow needs a window, so one is created when none exists yet.
      if (Application.Current.MainWindow == null)
        Application.Current.MainWindow = new MainWindow();

      // Must be read before ShowAlert, which decides on audio from EnableAlertSound.
      EnableAlertSound = ((App)Application.Current).AlertAudioEnabled;

      // ShowAlert returns early for an alert without a MessageGuid, which leaves ObjAlert null;
      // the handlers and ConfirmReceipt check for that.
      ShowAlert(alertMessage);

      MainWindow mnWindow = (MainWindow)Application.Current.MainWindow;
      // These two window handlers and the two subscriptions below are the ones DoCleanup removes,
      // so anything added here needs a matching removal there.
      mnWindow.Closed += new EventHandler(MnWindowClosed);
      mnWindow.RequestBringIntoView += new RequestBringIntoViewEventHandler(MnWindowRequestBringIntoView);
      UpdateCommand = new AlertViewCommandProcessor(this, EpbSharedLib.Enums.SharedCommands.AlertView.Update);
      ConfirmReceiptCommand = new AlertViewCommandProcessor(this, EpbSharedLib.Enums.SharedCommands.AlertView.ConfirmReceipt);
      this.Subscribe(EventMessages.ConfirmReceipt_Success, HandleConfirmReceiptSuccess);
      this.Subscribe(EventMessages.ShowAlertMessage, HandleShowAlertMessage);
    }

    private void HandleShowAlertMessage(EventMessage eventMessage)
    {
      MainWindow mWindow = (MainWindow)Application.Current.MainWindow;

      // The "Dispatch" key is the one MainWindowViewModel uses when it sends ShowAlertMessage.
      EpbSharedLib.Entities.Alert alertMessage = eventMessage.GetValue<EpbSharedLib.Entities.Alert>("Dispatch");

      // Only an alert arriving over Wcf replaces this view: it detaches first so it stops reacting
      // to messages, then the grid page is loaded in its place.
      if (alertMessage.AlertMsgSource == MessageSource.Wcf)
      {
        DoCleanup();
        Application.Current.MainWindow.Activate();

        mWindow.ContentSource = new Uri("/XAMLResources/AlertsDataGrid.xaml", UriKind.Relative);
      }
    }

    private void HandleConfirmReceiptSuccess(EventMessage eventMessage)
    {
      AlertConfirmation alertConf = eventMessage.GetValue<AlertConfirmation>("Dispatch");
      // A confirmation of another alert, or a view without an alert, is not this view's business.
      if (ObjAlert == null || ObjAlert.MessageGuid != alertConf.MessageGuid)
        return;

      ObjAlert.Confirmed = true;
      // Starts the XML update on a worker thread and does not wait for it.
      StartUpdateConfirm_Task(alertConf.MessageGuid);
    }

    public event PropertyChangedEventHandler PropertyChanged;
    public Models.Alert ObjAlert { get; set; }
    public bool EnableAlertSound { get; set; }
    public ICommand UpdateCommand { get; private set; } //update alert memo in the alerts.xml
    public ICommand ConfirmReceiptCommand { get; private set; } //acknowledge receipt and confirm

    public async Task<int> StartUpdateConfirm_Task(string msg)
    {
      // UpdateConfirmed runs on a thread-pool thread, which is why it reaches the UI only through
      // the Dispatcher; the returned 1 carries no information.
      await Task.Run(() => UpdateConfirmed(msg));
      return 1;
    }

    public void UpdateMemo()
    {
      string alertsFilePath = AlertsListHelpers.GetAlertsListFilePath();

      XmlDocument docxml = new XmlDocument();
      try
      {
        // A load or save failure (missing file, bad XML, locked file) falls to the catch and is
        // shown as a dialog.
        docxml.Load(alertsFilePath);
        // Selects the AlertMemo element whose sibling MessageGuid equals this alert's GUID; only
        // the first match is changed.
        XmlNode node = docxml.SelectSingleNode("//Alert/AlertMemo[../MessageGuid='" + ObjAlert.MessageGuid + "']");
        // When no alert has this GUID, nothing is saved and the view stays open and hooked.
        if (node != null)
        {
          node.InnerText = ObjAlert.AlertMemo;
          docxml.Save(alertsFilePath);

          MainWindow mnWindow = (MainWindow)Application.Current.MainWindow;
          Application.Current.Dispatcher.Invoke(() =>
          {
            // Dispatcher.Invoke runs the delegate at once when called from the UI thread, and
            // marshals it there otherwise.
            mnWindow.ContentSource = new Uri("/XAMLResources/AlertsDataGrid.xaml", UriKind.Relative); //refresh main datagrid with updated alert msg
            DoCleanup();
          });
        }
      }
      catch (Exception exmsg)
      {
        ModernDialog.ShowMessage(exmsg.Message, FirstFloor.ModernUI.Resources.NavigationFailed, MessageBoxButton.OK);
        return;
      }
    }

    public void UpdateConfirmed(string messageGuid)
    {
      string alertsFilePath = AlertsListHelpers.GetAlertsListFilePath();

      try
      {
        XmlDocument docxml = new XmlDocument();
        docxml.Load(alertsFilePath);
        // Same lookup as UpdateMemo but for the Confirmed element, by the GUID passed in rather
        // than ObjAlert's.
        XmlNode node = docxml.SelectSingleNode("//Alert/Confirmed[../MessageGuid='" + messageGuid + "']");
        if (node != null)
        {
          // Without a matching element the method returns without saving or cleaning up.
          node.InnerText = "true"; //confirmed message
          docxml.Save(alertsFilePath);

          Application.Current.Dispatcher.Invoke(() =>
          {
            DoCleanup();
          });
          return;
        }
      }
      catch (Exception exmsg)
      {
        // This runs inside Task.Run, so the dialog is shown on the UI thread.
        Application.Current.Dispatcher.Invoke(() =>
          ModernDialog.ShowMessage(exmsg.Message, FirstFloor.ModernUI.Resources.NavigationFailed, MessageBoxButton.OK));
        return;
      }
    }

    public void OnFragmentNavigation(FragmentNavigationEventArgs e) { }

    public void OnNavigatedFrom(NavigationEventArgs e) { }

    public void OnNavigatedTo(NavigationEventArgs e) { }

    public void OnNavigatingFrom(NavigatingCancelEventArgs e)
    {
      // Answering No cancels the navigation and keeps this page; Yes lets it go on.
      if (ModernDialog.ShowMessage("Navigate away?", "navigate", MessageBoxButton.YesNo) == MessageBoxResult.No)
        e.Cancel = true;
    }

    internal async void ConfirmReceipt()
    {
      if (ObjAlert == null)
        return;

      // The flag is set in memory before the server call, so the view shows the alert as confirmed
      // even if the PUT fails.
      ObjAlert.Confirmed = true;

      //notify other components
      this.Send(EventMessages.Alert_AcknowledgmentSent,
                    new KeyValuePair<string, object>("Dispatch", ObjAlert));

      //send acknowledgement to sender
      var apiService = new ApiService();
      // The whole model alert is serialized to JSON as the request body.
      await apiService.GetResponseFromHTTP<object>(EpbSharedLib.Enums.SharedCommands.ApiMethodType.Put, "/api/alert/alert-acknowledged", JsonConvert.SerializeObject(ObjAlert));
      // Runs only after the PUT has completed; an exception from the PUT leaves the file
      // unchanged.
      await StartUpdateConfirm_Task(ObjAlert.MessageGuid);  // update confirmation flag in Alerts.xml
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Tick handler of stopAudioTimer, so it first fires three minutes after the timer starts.
    /// </summary>
    private static void OnTimedEvent(Object sender, EventArgs e)
    {
      StopAlertAudio();
    }

    #region Private Methods

    private void MnWindowRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
      Application.Current.Dispatcher.Invoke(() =>
      {
        Application.Current.MainWindow.Activate();
      });

      // Runs outside the Dispatcher call, on whatever thread raised the event.
      DoCleanup();
    }

    private void MnWindowClosed(object sender, EventArgs e)
    {
      DoCleanup();
    }

    /// <summary>
    /// This view is done: it stops reacting to the main window and to the aggregator's messages.
    /// </summary>
    internal void DoCleanup()
    {
      // The pattern test also skips unhooking when the main window is null or of another type.
      if (Application.Current.MainWindow is MainWindow mnWindow)
      {
        mnWindow.Closed -= MnWindowClosed;
        mnWindow.RequestBringIntoView -= MnWindowRequestBringIntoView;
      }
      this.Unsubscribe(EventMessages.ConfirmReceipt_Success, HandleConfirmReceiptSuccess);
      this.Unsubscribe(EventMessages.ShowAlertMessage, HandleShowAlertMessage);
    }

    private void ShowAlert(EpbSharedLib.Entities.Alert msg)
    {
      // An alert without a GUID cannot be matched in the XML file, so nothing is shown or played.
      if (msg.MessageGuid == null)
        return;

      if (ObjAlert == null)
        ObjAlert = new Models.Alert();

      ObjAlert.AlertTitle = string.Empty;
      ObjAlert.Confirmed = msg.Confirmed;
      ObjAlert.AlertDateTime = msg.AlertDateTime;
      ObjAlert.AlertTitle = msg.AlertTitle;
      ObjAlert.AlertDescription = msg.AlertDescription;
      ObjAlert.SenderDepartment = msg.SenderDepartment;
      ObjAlert.SenderTelephone = msg.SenderTelephone;
      ObjAlert.SenderCellPhone = msg.CellPhoneNumber;
      ObjAlert.SenderLocation = msg.SenderLocation;
      // Stored upper case; SetSeverityLevelColor and PlayAlertAudio lower-case and trim their own
      // copies, so "High " and "HIGH" both map to "high".
      ObjAlert.SeverityLevel = msg.SeverityLevel.ToUpper();

      ObjAlert.SenderName = msg.SenderName;
      ObjAlert.SenderMachineName = msg.SenderMachineName;
      ObjAlert.SenderMachineGuid = msg.SenderMachineGuid;
      ObjAlert.SenderId = msg.SenderId;

      // OriginalMemo keeps the received text while AlertMemo is the one the memo edit changes.
      ObjAlert.OriginalMemo = msg.AlertMemo;
      ObjAlert.AlertMemo = msg.AlertMemo;
      ObjAlert.MessageGuid = msg.MessageGuid;

      SetSeverityLevelColor(msg);

      //AlertHigh - alert audio
      if (!string.IsNullOrEmpty(ObjAlert.SeverityLevel) && EnableAlertSound)
      {
        ((App)Application.Current).AlertAudioEnabled = false; //disable further sounds for received alert msgs
        // Muted alerts still clear the application flag above, so the next alert is silent too.
        if(!msg.Mute)
          PlayAlertAudio(ObjAlert.SeverityLevel);
      }
    }

    private void SetSeverityLevelColor(EpbSharedLib.Entities.Alert msg)
    {
      // Any other level, such as "critical", leaves SeverityLevelColor as it was.
      switch (msg.SeverityLevel.ToLower().Trim())
      {
        case "low":
          ObjAlert.SeverityLevelColor = "#00a138"; //green
          return;
        case "medium":
          ObjAlert.SeverityLevelColor = "#ffbd00"; //orange
          return;
        case "high":
          ObjAlert.SeverityLevelColor = "#ff000f"; //red
          return;
        default:
          return;
      }
    }

    #endregion Private Methods

    #region Alert Audio

    public void PlayAlertAudio(string sevLevel)
    {
      string audioFile = string.Empty;
      // An unmatched level leaves audioFile empty, and the guard below then plays nothing.
      sevLevel = sevLevel.ToLower().Trim();
      string basedir = AppDomain.CurrentDomain.BaseDirectory;

      switch (sevLevel)
      {
        case "low":
          audioFile = basedir + @"Media\AlertLow.wav";
          break;
        case "medium":
          audioFile = basedir + @"Media\AlertNormal.wav";
          break;
        case "high":
          audioFile = basedir + @"Media\AlertHigh.wav";
          break;
      }

      try
      {
        if (!string.IsNullOrEmpty(audioFile))
        {
          // The reader stays open while playing; it is disposed only through lstwaveFile in
          // StopAlertAudio.
          var waveFile = new WaveFileReader(audioFile);
          var loop = new LoopStream(waveFile);
          var waveOut = new WaveOut();
          waveOut.Init(loop);

          // A timer left by an earlier alert is stopped before it is replaced.
          stopAudioTimer?.Stop();
          stopAudioTimer = new DispatcherTimer();
          stopAudioTimer.Tick += new EventHandler(OnTimedEvent); // Everytime timer ticks, OnTimedEvent will be called
          // Three minutes; with each call replacing the timer, only the newest alert's timer stops
          // audio.
          stopAudioTimer.Interval = new TimeSpan(0, 3, 0);
          stopAudioTimer.Start();

          waveOut.Play();
          // Both lists are appended only after Play succeeds, so an exception before this line
          // adds neither.
          lstwaveOut.Add(waveOut);
          lstwaveFile.Add(waveFile);
        }
      }
      catch (Exception ex)
      {
        // Errors are only logged, so a missing or unreadable wav file leaves the alert silent
        // without a message.
        string msg = audioFile + "\r\n\r\n" + ex.Message;
        ELogger.Log(msg);
      }
    }

    /// <summary>
    /// The finally block still runs if stopping the timer throws. Only the front output and its wav
    /// file are stopped, disposed and removed, and only when it is playing.
    /// </summary>
    public static void StopAlertAudio()
    {
      try
      {
        if (stopAudioTimer != null)
          stopAudioTimer.Stop();
      }
      finally
      {

        if (lstwaveOut != null)
        {
          if (lstwaveOut.Count > 0)
          {
            // A front output that has already stopped is left in both lists, and the call removes
            // nothing.
            if (lstwaveOut[0].PlaybackState == PlaybackState.Playing)
            {
              lstwaveOut[0].Stop();
              lstwaveOut[0].Dispose();
              lstwaveOut.RemoveAt(0);
              lstwaveFile[0].Dispose();
              lstwaveFile.RemoveAt(0);
            }
          }
        }
      }
    }

    #endregion Alert Audio
  }
}
