using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using EpbSharedLib.Enums;
using Newtonsoft.Json;

namespace EpbSharedLib.SharedClasses
{
    /// <summary>
    /// Who this machine is (the GUIDs registration wrote) and where its servers are.
    /// </summary>
    public interface ISettings
    {
        string ClientGuid { get; }
        string MachineGuid { get; }
        bool VerboseLoggingOn { get; }
        string EpbwsUrl { get; }
        string ApiBaseUrl { get; }
        string SignalRHubUrl { get; }
    }

    /// <summary>
    /// Each value comes from the appSettings of ProgramData/talviZa/&lt;exe&gt;.config (the file
    /// MinoFen's registration writes CLIENT_GUID and MACHINE_GUID into), else from the
    /// application's own config, else a default pointing at this machine.
    /// </summary>
    public class MachineSettings : ISettings
    {
        public MachineSettings()
        {
            var machineConfig = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "talviZa", ExeName + ".config");
            XmlDocument doc = null;
            if (File.Exists(machineConfig))
            {
                doc = new XmlDocument();
                doc.Load(machineConfig);
            }

            string Read(string key, string fallback)
            {
                var el = doc?.SelectSingleNode($"/configuration/appSettings/add[@key='{key}']") as XmlElement;
                var value = el?.GetAttribute("value");
                if (string.IsNullOrEmpty(value)) value = ConfigurationManager.AppSettings[key];
                return string.IsNullOrEmpty(value) ? fallback : value;
            }

            ClientGuid = Read("CLIENT_GUID", null);
            MachineGuid = Read("MACHINE_GUID", null);
            VerboseLoggingOn = string.Equals(Read("VerboseLogging", "false"), "true", StringComparison.OrdinalIgnoreCase);
            EpbwsUrl = Read("EpbwsUrl", "http://127.0.0.1:8088/epbws.svc");
            ApiBaseUrl = Read("ApiBaseUrl", "http://127.0.0.1:5000");
            SignalRHubUrl = Read("SignalRHubUrl", "http://127.0.0.1:5000/alerthub");
        }

        /// <summary>The file name of the running program, e.g. galneRex.exe.</summary>
        internal static string ExeName =>
            Path.GetFileName(Assembly.GetEntryAssembly()?.Location ?? AppDomain.CurrentDomain.FriendlyName);

        public string ClientGuid { get; set; }
        public string MachineGuid { get; set; }
        public bool VerboseLoggingOn { get; set; }
        public string EpbwsUrl { get; set; }
        public string ApiBaseUrl { get; set; }
        public string SignalRHubUrl { get; set; }
    }

    /// <summary>
    /// Appends time-stamped lines to ProgramData/talviZa/Logs/&lt;exe&gt;.log.
    /// </summary>
    public static class ELogger
    {
        private static readonly object Locker = new object();

        public static string LogFile { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "talviZa", "Logs", Path.GetFileNameWithoutExtension(MachineSettings.ExeName) + ".log");

        public static void Log(string message)
        {
            lock (Locker)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
                }
                catch (IOException)
                {
                    // A log that can't be written never stops the caller.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        public static void Log(Exception exc, string message)
        {
            Log($"{message} {exc}");
        }

        public static void LogMethodStart([CallerMemberName] string member = "", [CallerFilePath] string file = "")
        {
            Log($"{Caller(member, file)} start");
        }

        public static void LogMethodEnd([CallerMemberName] string member = "", [CallerFilePath] string file = "")
        {
            Log($"{Caller(member, file)} end");
        }

        private static string Caller(string member, string file)
        {
            var name = file.Substring(file.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            return $"{Path.GetFileNameWithoutExtension(name)}.{member}";
        }
    }

    public static class Helpers
    {
        private static Mutex instanceMutex;

        /// <summary>
        /// True when another instance already holds the named mutex; the first caller takes it and
        /// keeps it for the life of the process.
        /// </summary>
        public static bool ProcessIsRunning(string name)
        {
            var mutex = new Mutex(true, name, out bool createdNew);
            if (createdNew) instanceMutex = mutex;
            return !createdNew;
        }

        /// <summary>True when a process of that name runs.</summary>
        public static bool IsProcessOpen(string name)
        {
            return Process.GetProcessesByName(name).Length > 0;
        }
    }

    /// <summary>
    /// Keeps Windows from sleeping while the receiver runs (SetThreadExecutionState).
    /// </summary>
    public static class NoSleep
    {
        private const uint EsContinuous = 0x80000000;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>Clears the requirement, so the machine may sleep again.</summary>
        public static void Stop()
        {
            SetThreadExecutionState(EsContinuous);
        }
    }

    /// <summary>
    /// Calls the HTTP API at the ApiBaseUrl setting with a JSON body and reads a JSON answer.
    /// </summary>
    public class ApiService
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly ISettings settings = new MachineSettings();

        /// <summary>
        /// A failed call or an error status is logged and gives default(T): its callers are UI
        /// handlers (async void), where an exception would end the app.
        /// </summary>
        public async Task<T> GetResponseFromHTTP<T>(SharedCommands.ApiMethodType method, string path, string json)
        {
            var request = new HttpRequestMessage(new HttpMethod(method.ToString().ToUpperInvariant()),
                settings.ApiBaseUrl.TrimEnd('/') + path);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            try
            {
                using (var response = await Client.SendAsync(request).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return string.IsNullOrEmpty(body) ? default(T) : JsonConvert.DeserializeObject<T>(body);
                }
            }
            catch (Exception ex)
            {
                ELogger.Log(ex, $"ApiService {method} {path}");
                return default(T);
            }
        }
    }
}
