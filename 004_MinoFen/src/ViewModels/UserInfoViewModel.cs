/*
 * Loads the user's profile once, in the constructor, and writes it back on Save, using one
 * DispatcherProxy for both. MachineSettings supplies the client and machine GUIDs sent with the
 * update.
 */
using System;
using System.Windows.Input;
using EpbSharedLib.DispatcherSrvc;
using EpbSharedLib.SharedClasses;
using EventAggregator;
using FirstFloor.ModernUI.Presentation;
using MinoFen.Commands;

namespace MinoFen.ViewModels
{
    /// <summary>
    /// The profile of this machine's user, read from the server. In view-only mode the fields are
    /// read-only and Save is disabled; a save stores the fields on the server and sends
    /// EventEnum.UpdateCompleted.
    /// </summary>
    public class UserInfoViewModel : NotifyPropertyChanged
    {
        private readonly IDispatcherProxy objProxy = new DispatcherProxy();
        private readonly ISettings objSettings = new MachineSettings();
        private bool isReadOnly;

        public UserInfoViewModel()
        {
            // The canExecute delegate reads IsReadOnly whenever it is asked, so setting IsReadOnly
            // later decides whether Save may run.
            SaveCommand = new DelegateCommand(_ => Save(), () => !IsReadOnly);

            var userData = objProxy.GetUserDataNoCache();
            // When no data comes back, the fields stay null, and a later Save would send those
            // nulls.
            if (userData == null)
            {
                ELogger.Log("UserInfoViewModel: unable to read the profile.");
                return;
            }

            // These properties raise no change notice, so they are filled here, before any view
            // reads them; a later change made in code would not reach a bound view.
            FirstName = userData.UserFirstName;
            LastName = userData.UserLastName;
            Telephone = userData.UserTelephone;
            Email = userData.UserEmail;
            Department = userData.UserDepartment;
            Location = userData.UserLocation;
        }

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Telephone { get; set; }
        public string Email { get; set; }
        public string Department { get; set; }
        public string Location { get; set; }

        public bool IsReadOnly
        {
            get { return isReadOnly; }
            set
            {
                isReadOnly = value;
                OnPropertyChanged("IsReadOnly");
            }
        }

        public ICommand SaveCommand { get; private set; }

        private void Save()
        {
            // The GUIDs come from the local settings, not from the profile read at load.
            var update = new UpdateUserData
            {
                ClientGuid = objSettings.ClientGuid,
                MachineGuid = objSettings.MachineGuid,
                UserFirstName = FirstName,
                UserLastName = LastName,
                UserTelephone = Telephone,
                UserEmail = Email,
                UserDepartment = Department,
                UserLocation = Location
            };

            try
            {
                // A false reply and an exception both return before the refresh and the message,
                // so listeners only hear of saves the server accepted.
                if (!objProxy.SetUserInfo(update))
                {
                    ELogger.Log("UserInfoViewModel: the server did not save the profile.");
                    return;
                }
            }
            catch (Exception ex)
            {
                ELogger.Log(ex, "UserInfoViewModel: the profile was not saved.");
                return;
            }

            objProxy.GetUserData(true); // refreshes this process's copy, which the alerts read
            // Sent after the refresh, so a listener that reads the profile in response sees the
            // new values.
            this.Send(EventEnum.UpdateCompleted);
        }
    }
}
