using System.Collections.Generic;

namespace ClientService
{
    /// <summary>
    /// One machine's registered user with the buttons it may press (NodeData.nodeuserdata).
    /// </summary>
    public class UserData
    {
        public string NodeId { get; set; }
        public string UserFirstName { get; set; }
        public string UserLastName { get; set; }
        public string UserDepartment { get; set; }
        public string UserLocation { get; set; }
        public string UserTelephone { get; set; }
        public string UserEmail { get; set; }
        public string GroupName { get; set; }
        public string ButtonIDs { get; set; }
        public ButtonData[] buttons { get; set; }
    }

    public class ButtonData
    {
        public int ButtonId { get; set; }
        public string AlertTitle { get; set; }
        public string IconIndex { get; set; }
        public string HotKeyCode { get; set; }
        public string HotKeyModifier { get; set; }
        public string Severity { get; set; }
    }

    /// <summary>
    /// The profile a machine's user edits, with the keys that name the machine (SetUserInfo).
    /// </summary>
    public class UpdateUserData
    {
        public string ClientGuid { get; set; }
        public string MachineGuid { get; set; }
        public string UserFirstName { get; set; }
        public string UserLastName { get; set; }
        public string UserDepartment { get; set; }
        public string UserLocation { get; set; }
        public string UserTelephone { get; set; }
        public string UserEmail { get; set; }
    }

    /// <summary>
    /// The settings of one connection type: its connection string (ConfigurationSettings).
    /// </summary>
    public class ConfigurationSetting
    {
        public string ConnectionType { get; set; }
        public string ConnectionString { get; set; }
    }
}
