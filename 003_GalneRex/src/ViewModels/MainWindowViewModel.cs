using EventAggregator;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using GalneRex.Models;
using GalneRex.Views;
using FirstFloor.ModernUI.Presentation;
using EpbSharedLib.Enums;
using System.Collections.Generic;

namespace GalneRex.ViewModels
{
  internal class MainWindowViewModel : NotifyPropertyChanged
  {
    private string mostRecentMessageGuid = string.Empty;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first alert always counts as more than five seconds
    /// after the previous one.
    /// </summary>
    private DateTime mostRecentDateTime;

    public event PropertyChangedEventHandler PropertyChanged;

    public MainWindowViewModel()
    {
      this.Subscribe(EventMessages.DisplayAlert_Success, HandleShowAlertMessage);
    }

    public void ShowMainWindow()
    {
      if (Application.Current.MainWindow == null)
        Application.Current.MainWindow = new MainWindow();
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void HandleShowAlertMessage(EventMessage eventMessage)
    {
      ShowMainWindow(); //if MainWindow is null, this will display it

      // Measured before mostRecentDateTime is updated below.
      TimeSpan ts = DateTime.Now - mostRecentDateTime; //the amount of time that has passed since the previous alert message was received

      MainWindow mnWindow = (MainWindow)Application.Current.MainWindow;
      mnWindow.Show();

      EpbSharedLib.Entities.Alert alertMessage = eventMessage.GetValue<EpbSharedLib.Entities.Alert>("Dispatch");
      MessageSource msgSource = alertMessage.AlertMsgSource;

      // Alerts from any other source are ignored.
      if (msgSource == MessageSource.Wcf || msgSource == MessageSource.MessageDataGrid)
      {
        // Grid reopens skip the timestamp and the ShowAlertMessage broadcast.
        if(msgSource == MessageSource.MessageDataGrid)
        {
          mnWindow.ContentSource = new Uri("/Pages/AlertView.xaml", UriKind.Relative); //load alertview.xaml
          return;
        }

        mostRecentDateTime = DateTime.Now;  //record the arrival time of the most-recently received alert message from pbserver
        // Sent before navigating, so existing alert views switch back to the grid first.
        this.Send(EventMessages.ShowAlertMessage,
                       new KeyValuePair<string, object>("Dispatch", ((App)Application.Current).AlertMessage));

        // With alerts at 0 s and 3 s, the second only refreshes the grid. With alerts at 0 s and 8
        // s, both open AlertView.
        if (ts.TotalSeconds > 5) { 
          //5 seconds has past since last alert message was received:
          //load alertview.xaml
          mnWindow.ContentSource = new Uri("/Pages/AlertView.xaml", UriKind.Relative);
        }
        else
          this.Send(EventMessages.AlertsXmlFile_Updated); // tell AlertsDatagridViewmodel to read/refresh main datagrid
      }
    }
  }
}
