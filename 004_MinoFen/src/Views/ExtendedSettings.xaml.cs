/*
 * Registers this machine under a device ID. The ID and a machine GUID are written into two config
 * files under the common application data folder, the ID is saved to RegistrationInfo.xml, and the
 * app then relaunches itself. The constructor looks for a RegistrationID already stored under
 * 32-bit HKLM; if one is found, it fills the text box and presses OK through UI Automation.
 * Button_Click runs RestartAndWriteToConfigFile off the UI thread. That method stops galneRex
 * processes, calls WriteToConfigFile for each file and starts galneRex.exe again.
 */
using System;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using EpbSharedLib.SharedClasses;
using Microsoft.Win32;

namespace MinoFen.Views
{
    /// <summary>
    /// Interaction logic for ExtendedSettings.xaml
    /// </summary>
    public partial class ExtendedSettings : UserControl
    {
        #region Class Fields
        /// <summary>
        /// Static fields are set before any instance initializer runs, so CompanyName and
        /// ProductName are ready here. Example: company "A" and product "B" give Software\A\B, read
        /// through the 32-bit registry view.
        /// </summary>
        private readonly string _regPath = $@"Software\{CompanyName}\{ProductName}";
        private static int _Delay = 5000;

        // ---- XPATH CONSTANTS ----
        private const string ClientGuid = "/configuration/appSettings/add[@key='CLIENT_GUID']";
        /// <summary>
        /// Each XPath finds an add element by its key. If a file has no such element,
        /// SelectSingleNode returns null and that value is left unchanged.
        /// </summary>
        private const string MachineGuid = "/configuration/appSettings/add[@key='MACHINE_GUID']";
        
        // ---- CONFIG FILES PATHS ----
        private static readonly string ProgramDataConfigRoot =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "talviZa"
            );

        /// <summary>
        /// Both files always receive the same machine and device GUIDs, galneRex's file first.
        /// </summary>
        private static readonly string[] ConfigFiles =
            new[]
            {
                Path.Combine(ProgramDataConfigRoot, "galneRex.exe.config"),
                Path.Combine(ProgramDataConfigRoot, "minoFen.exe.config")
            };
        
        /// <summary>
        /// Read from the entry assembly's file version info, so the registry path follows whichever
        /// executable started the process.
        /// </summary>
        private static readonly string CompanyName = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).CompanyName;
        private static readonly string ProductName = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).ProductName;
        
        // ---- DEBUG LOG PATH ON DESKTOP ----
        private static readonly string DesktopLogFilePath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "galleRa_Registration_Debug.log"
            );
        #endregion
        
        #region Constructors
        public ExtendedSettings()
        {
            ELogger.LogMethodStart(); //<------------------------
            InitializeComponent();

            try
            {
                // read existing value from registry
                using (var localMachineKey =
                    RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    // A missing key makes OpenSubKey return null, and the form then simply waits
                    // for input.
                    using (var registrationKey = localMachineKey.OpenSubKey(_regPath))
                    if (registrationKey != null)
                    {
                        var regIdValue = registrationKey.GetValue("RegistrationID");
                        // An absent value or the literal text "null" means no stored registration,
                        // so auto-submit is skipped.
                        if (regIdValue == null || regIdValue.Equals("null"))
                            return;

                        // A value that is not a string becomes null, which leaves the box empty,
                        // so the auto-submitted click then fails GUID parsing.
                        DeviceId.Text = regIdValue as string;

                        // Invoking the button's automation peer raises its Click as a user press
                        // would, which sends the stored ID through Button_Click.
                        var okBtnAutomationPeer = new ButtonAutomationPeer(OkButton);
                        if (okBtnAutomationPeer.GetPattern(PatternInterface.Invoke) is IInvokeProvider invokeProv)
                            invokeProv.Invoke();
                    }
                }
            }
            catch (Exception ex)
            {
                // Registry errors are logged, and the form remains open for manual entry.
                ELogger.Log($"Something went wrong in reading registry key Registration ID: {ex.Message}");
            }

            ELogger.LogMethodEnd(); //<------------------------
        }
        #endregion

        #region EventHandlers

        /// <summary>
        /// Logging hook for registration steps; it writes nothing.
        /// </summary>
        private void LogToDesktop(string message)
        {
        }

        /// <summary>
        /// Runs the whole registration: validate the ID, resolve a machine GUID, update the configs
        /// on a worker thread, write RegistrationInfo.xml, launch a delayed relaunch and shut down.
        /// Validation and config failures return with the buttons restored so the user can retry.
        /// Any other exception shuts the application down without a relaunch.
        /// </summary>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            LogToDesktop("===== Button_Click START =====");

            try
            {
                // Buttons are hidden while work runs, which prevents a second click. Each early
                // return below shows them again.
                ButtonsPanel.Visibility = Visibility.Collapsed;
                ProgressControl.Visibility = Visibility.Visible;
                
                LogToDesktop("Entered DeviceId: " + DeviceId.Text);

                // ---- Parse device GUID from textbox ----
                if (string.IsNullOrEmpty(DeviceId.Text) ||
                    !Guid.TryParse(DeviceId.Text, out Guid deviceGuid))
                {
                    // Empty text or text that is not a GUID (e.g. "abc") shows the error label and
                    // returns. Braced or hyphenated GUID forms are accepted.
                    LogToDesktop("Invalid DeviceId entered");
                    RegIdErrorLbl.Visibility = Visibility.Visible;
                    ButtonsPanel.Visibility = Visibility.Visible;
                    ProgressControl.Visibility = Visibility.Collapsed;
                    return;
                }

                LogToDesktop($"Parsed DeviceGuid: {deviceGuid}");

                // ---- Resolve machine GUID from registry ----
                Guid machineGuid = new Guid(); // empty GUID
                try
                {
                    using (var hive =
                        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    using (var registrationKey = hive.OpenSubKey(_regPath))
                    {
                        // The null-conditional handles a missing key; a MachineID that does not
                        // parse leaves machineGuid as Guid.Empty.
                        var rawMachineGuid = registrationKey?.GetValue("MachineID");
                        if (rawMachineGuid != null)
                        {
                            // if invalid, just stays empty and we'll generate below
                            Guid.TryParse((rawMachineGuid as string)?.ToUpper(), out machineGuid);
                        }
                    }

                    LogToDesktop($"MachineGuid from registry: {machineGuid}");
                }
                catch (Exception ex)
                {
                    // A failed read is not fatal, because the empty GUID falls through to
                    // generation below.
                    LogToDesktop($"Registry read error: {ex}");
                    ELogger.Log($"Something went wrong in reading registry key MachineID: {ex.Message}");
                }

                // If no valid machine GUID found, create one
                if (machineGuid == new Guid())
                {
                    // The generated GUID lives only in this method's variables and the config
                    // files written from them.
                    machineGuid = Guid.NewGuid();
                    LogToDesktop($"Generated new MachineGuid: {machineGuid}");
                }

                // Wrap the actual file/process work in a Task.Run so it doesn’t block the UI.
                bool success = false;
                string errorMessage = null;
                // Process and file work runs on the thread pool. The awaited continuation resumes
                // on the UI thread, so the later UI changes and MessageBox are made from the
                // dispatcher thread.
                await Task.Run(() =>
                {
                    try
                    {
                        LogToDesktop("Calling RestartAndWriteToConfigFile...");
                        RestartAndWriteToConfigFile(machineGuid, deviceGuid);
                        success = true;
                        LogToDesktop("RestartAndWriteToConfigFile SUCCESS");
                    }
                    catch (Exception ex)
                    {
                        // The exception is kept as a message only; the check after the await
                        // decides whether to stop.
                        errorMessage = ex.Message;
                        LogToDesktop($"RestartAndWriteToConfigFile FAILED: {ex}");
                        ELogger.Log("Error in RestartAndWriteToConfigFile: " + ex.Message);
                    }
                });

                // On failure the error is shown and the form restored, and the app stays open
                // without a restart.
                if (!success && !string.IsNullOrEmpty(errorMessage))
                {
                    LogToDesktop("Registration failed: " + errorMessage);
                    // Show the exact error message (including access denied info)
                    MessageBox.Show("Error during registration: " + errorMessage, "Registration Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    ButtonsPanel.Visibility = Visibility.Visible;
                    ProgressControl.Visibility = Visibility.Collapsed;
                    return;
                }

                // ---- Save RegistrationInfo.xml ----
                var registrationInfo =
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "talviZa",
                        "RegistrationInfo.xml"
                    );

                // The talviZa folder already exists by now, because WriteToConfigFile creates it
                // for the config files.
                LogToDesktop("Writing RegistrationInfo.xml at: " + registrationInfo);

                var xmlDoc = new System.Xml.XmlDocument();
                var xmlDeclaration = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                // DocumentElement is null on a new document, so InsertBefore appends the
                // declaration as the first node, ahead of the root added next.
                var documentElement = xmlDoc.DocumentElement;
                xmlDoc.InsertBefore(xmlDeclaration, documentElement);

                // root
                var xmlNode = xmlDoc.CreateElement(string.Empty, "RegistrationDetails", string.Empty);
                xmlDoc.AppendChild(xmlNode);

                // child node with value
                var childNode = xmlDoc.CreateElement(string.Empty, "RegistrationID", string.Empty);
                // The raw text is stored rather than the parsed GUID, so "{1234…}" is saved with
                // its braces.
                var childText = xmlDoc.CreateTextNode(DeviceId.Text);
                childNode.AppendChild(childText);
                xmlNode.AppendChild(childNode);

                // Save overwrites any earlier file; an exception here goes to the outer catch,
                // which shuts down without relaunch.
                xmlDoc.Save(registrationInfo);

                LogToDesktop("RegistrationInfo.xml saved successfully");
                
                // ---- Restart the application ----
                try
                {
                    LogToDesktop("Attempting application restart...");
                    
                    // Safely capture paths
                    var appPath = Assembly.GetExecutingAssembly().Location;
                    // The folder of the running executable becomes the working directory for both
                    // PowerShell and the relaunched app.
                    var appFolder = Path.GetDirectoryName(appPath);

                    // Single quotes are doubled so the paths stay literal inside the script
                    var quotedAppPath = appPath.Replace("'", "''");
                    var quotedAppFolder = appFolder?.Replace("'", "''");
                    
                    // Define a PowerShell script to handle the delay and restart
                    // This runs IN PARALLEL as an independent process, ensuring the
                    // new instance starts AFTER this one has fully shut down.
                    var powerShellScript = $@"
                    Start-Sleep -Seconds 3
                    Start-Process -FilePath '{quotedAppPath}' -WorkingDirectory '{quotedAppFolder}'
                    ";

                    // The script sleeps three seconds before starting the exe, which gives this
                    // instance time to exit first.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{powerShellScript}\"",
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WorkingDirectory = appFolder
                    };

                    // The PowerShell process is independent, so it outlives this instance's
                    // shutdown.
                    Process.Start(startInfo);
                    LogToDesktop("PowerShell restart script started");
                    
                    // Optional: Give the OS a split second to acknowledge the new process
                    System.Threading.Thread.Sleep(500); 
                }
                catch (Exception restartEx)
                {
                    // A failed launch is only logged, and the app still shuts down below.
                    LogToDesktop($"Restart FAILED: {restartEx}");
                    ELogger.Log("Failed to restart application: " + restartEx.Message);
                }
                
                LogToDesktop("Shutting down current application instance");
                // Shutdown follows the launch at once; the relaunch relies on the script's
                // three-second sleep.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Unexpected errors end the app; no relaunch script has been started on this path.
                LogToDesktop($"Unhandled exception: {ex}");
                ELogger.Log($"Something went wrong in registering the device: {ex.Message}");
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Restarts the galleRa button receiver and writes the machine/client GUIDs into the config.
        /// </summary>
        private void RestartAndWriteToConfigFile(Guid machineGuid, Guid deviceGuid)
        {
            // 1. Kill any existing receiver process so config and registry are updated cleanly
            foreach (var proc in Process.GetProcessesByName("galneRex"))
            {
                // Each process is killed and awaited before any config is written. An exception
                // here (for example, access denied) stops the sequence and appears in Button_Click
                // as the registration error.
                proc.Kill();
                proc.WaitForExit();
                proc.Dispose();
            }

            // 2. Update the config files
            foreach (var configFilePath in ConfigFiles)
            {
                // Guid.ToString gives lower-case hyphenated text, e.g.
                // "3f2504e0-4f89-11d3-9a0c-0305e82c3301".
                WriteToConfigFile(configFilePath, machineGuid.ToString(), deviceGuid.ToString());
            }

            // 3. Start the receiver
            var appPath =
                Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "galneRex.exe"
                );

            // galneRex.exe is expected beside this assembly, and it starts only after both files
            // have been written.
            var startInfo = new ProcessStartInfo
            {
                FileName = appPath,
                UseShellExecute = true,
                CreateNoWindow = false
            };

            Process.Start(startInfo);
        }

        /// <summary>
        /// Updates (or creates) an XML-based config file (e.g. galneRex.exe.config)
        /// so that:
        ///   <add key="MACHINE_GUID" value="{machineId}"/>
        ///   <add key="CLIENT_GUID"  value="{deviceId}"/>
        /// </summary>
        private void WriteToConfigFile(string filePath, string machineId, string deviceId)
        {
            // Ensures the file exists, then replaces the value attributes of the CLIENT_GUID and
            // MACHINE_GUID entries. Access errors are rethrown with a readable message, and other
            // errors are logged and rethrown.
            try
            {
                // Ensure config exists in ProgramData; if missing, create a minimal AppSettings file
                if (!File.Exists(filePath))
                {
                    // ensure directory exists
                    var directory = Path.GetDirectoryName(filePath);
                    // GetDirectoryName returns an empty string for a bare file name, so nothing is
                    // created in that case.
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // A new file gets both keys already set, so the update pass below rewrites the
                    // same values.
                    var xmlDoc = new System.Xml.XmlDocument();
                    var xmlDeclaration = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                    xmlDoc.AppendChild(xmlDeclaration);

                    var rootElement = xmlDoc.CreateElement("configuration");
                    var appSettingsElement = xmlDoc.CreateElement("appSettings");

                    var clientAdd = xmlDoc.CreateElement("add");
                    clientAdd.SetAttribute("key", "CLIENT_GUID");
                    clientAdd.SetAttribute("value", deviceId);

                    var machineAdd = xmlDoc.CreateElement("add");
                    machineAdd.SetAttribute("key", "MACHINE_GUID");
                    machineAdd.SetAttribute("value", machineId);

                    appSettingsElement.AppendChild(clientAdd);
                    appSettingsElement.AppendChild(machineAdd);
                    rootElement.AppendChild(appSettingsElement);

                    xmlDoc.AppendChild(rootElement);
                    xmlDoc.Save(filePath);
                }

                // After we’ve ensured the file exists, double-check
                if (!File.Exists(filePath))
                {
                    // Reached only if the creation above silently failed to produce the file.
                    ELogger.Log($"Config file could not be created: {filePath}");
                    throw new FileNotFoundException(
                        $"The configuration file does not exist: {filePath}. Please ensure the application is properly installed.");
                }

                string xmlContent = null;
                // ReadWrite sharing lets the read succeed while another process holds the file
                // open with compatible sharing.
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite,
                    FileShare.ReadWrite))
                using (var streamReader = new StreamReader(fileStream, Encoding.UTF8))
                {
                    xmlContent = streamReader.ReadToEnd();
                }

                var configDoc = new System.Xml.XmlDocument {PreserveWhitespace = true};
                configDoc.LoadXml(xmlContent);

                // Only existing entries are updated; no add element is inserted for a missing key.
                // An entry without a value attribute makes Attributes["value"] null, and the
                // general catch rethrows the resulting exception.
                var clientEl = configDoc.SelectSingleNode(ClientGuid) as System.Xml.XmlElement;
                var machineEl = configDoc.SelectSingleNode(MachineGuid) as System.Xml.XmlElement;

                if (clientEl != null)
                    clientEl.Attributes["value"].Value = deviceId;
                if (machineEl != null)
                    machineEl.Attributes["value"].Value = machineId;

                // The file is written back as UTF-8, the encoding it was read with.
                using (var xmlTextWriter = new System.Xml.XmlTextWriter(filePath, Encoding.UTF8))
                {
                    // The file at filePath is overwritten in place by the writer.
                    xmlTextWriter.Formatting = System.Xml.Formatting.Indented;
                    configDoc.Save(xmlTextWriter);
                    xmlTextWriter.Close();
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // The original exception is kept as the inner exception, and only the file name
                // appears in the message shown to the user.
                ELogger.Log($"Access denied writing to config file {filePath}: {ex.Message}");
                throw new UnauthorizedAccessException(
                    $"Cannot write to configuration file '{Path.GetFileName(filePath)}'. The application needs administrator privileges to modify files in Program Files. Please run the application as Administrator.",
                    ex);
            }
            catch (Exception ex)
            {
                // Bare throw keeps the original stack trace for the caller's handler.
                ELogger.Log($"Error writing to config file {filePath}: {ex.Message}");
                throw;
            }
        }
            
        /// <summary>
        /// Clears registration ID error message when user starts typing
        /// </summary>
        private void DeviceId_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Hidden rather than Collapsed, so the label keeps its layout space and the form does
            // not shift.
            RegIdErrorLbl.Visibility = Visibility.Hidden;
        }
        
        /// <summary>
        /// Handles Exit button click
        /// </summary>
        private void ExitBtn_Click(object sender, RoutedEventArgs e)
        {
            // Exit ends the whole application rather than closing only this view.
            Application.Current.Shutdown();
        }
        #endregion
    }
}
