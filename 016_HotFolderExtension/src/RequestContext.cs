using JalbeNix.ServiceRegistry;
using Newtonsoft.Json;
using NLog;
using System;
using System.IO;
using System.Linq;

namespace HotFolderExtension
{
    /// <summary>
    /// Runs one request file: reads the JSON request, picks the state for its type (the file name
    /// is the type name, optionally with a "prefix_" before it), calls the QLink-Connect service,
    /// writes the response beside the request ("...Request.json" becomes "...Response.json") and
    /// moves the request to the backup folder. Failures are reported through OnError.
    /// </summary>
    class RequestContext
    {
        static Logger log = LogManager.GetCurrentClassLogger();

        const string REQUEST = "Request";
        const string RESPONSE = "Response";

        HotFolderExtensionSettings m_Settings;
        IRequestState[] m_States;

        public RequestContext(HotFolderExtensionSettings settings)
        {
            m_Settings = settings;
            var workflow = ServiceExtensions.Services[ServiceType.QLinkConnectService] as IQLinkConnectService;
            m_States = new IRequestState[]
            {
                new GetOrderRequestState(workflow),
                new GetCurrentOrderRequestState(workflow),
                new JobLoadRequestState(workflow),
                new LoadRollRequesttState(workflow),
                new NameRollRequesttState(workflow),
                new LaneChangeRequestState(workflow),
                new RepeatChangeRequestState(workflow),
                new CounterResetRequestState(workflow),
            };
        }

        public void Execute(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            try
            {
                var state = m_States.FirstOrDefault(s => name == s.GetRequestType().Name || name.EndsWith("_" + s.GetRequestType().Name));
                if (state == null)
                {
                    HotFolderWatcher.FireOnError(new NotSupportedException($"Unknown request: {name}"), $"No handler for request file {Path.GetFileName(path)}");
                    return;
                }

                log.Info("Executing {0}", path);
                var request = JsonConvert.DeserializeObject(File.ReadAllText(path), state.GetRequestType());
                var response = state.Execute(request);
                var responseFile = Path.Combine(Path.GetDirectoryName(path), name.Substring(0, name.Length - REQUEST.Length) + RESPONSE + ".json");
                File.WriteAllText(responseFile, JsonConvert.SerializeObject(response, Formatting.Indented));

                if (m_Settings.StoreCommunicationBackup)
                    File.Copy(responseFile, m_Settings.GetBackupFile(responseFile));
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Request {0} failed", path);
                HotFolderWatcher.FireOnError(ex, $"Request {Path.GetFileName(path)} failed: {ex.Message}");
            }
            finally
            {
                Backup(path);
            }
        }

        /// <summary>
        /// A request is run once: afterwards it leaves the hot folder for the backup folder.
        /// </summary>
        void Backup(string path)
        {
            try
            {
                Directory.CreateDirectory(m_Settings.BackupFolder);
                File.Move(path, m_Settings.GetBackupFile(path));
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Couldn't move {0} to the backup folder", path);
            }
        }
    }
}
