/*
 * Seeds a default roll ticket source when the source service has none, and keeps a handle on the
 * local press queues. The constructor adds one source only if both the source and license services
 * are registered and the list is empty. With the QLink feature licensed it adds a local press at
 * the orders path; otherwise it adds a rewind-kind local archive at the parent of the assembly
 * directory. Add lets the base register a source, then finds it by name and keeps its queue when
 * it is a local press.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.QLink.Services;
using NLog;
using System.IO;
using System.Linq;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.QLink;
using AuxiliaryFunctions.IO;
using Brilato.Licensing;
using TubeSystem.Workflow.DirectoryQueues;
using TubeSystem.Workflow;

namespace JalbeNix.QLink.RollManagement
{
    public class EditorRollTicketSources : RollTicketSources
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>Indicates whether a local source already exists.</summary>
        public bool HasLocalPress => LocalPress != null;

        /// <summary>Local press queue, which is not null if one exists.</summary>
        public EditorRollTicketQueues LocalPress { get; private set; }

        public EditorRollTicketSources()
        {
            var service = ServiceExtensions.Services[ServiceType.RollTicketSourceService] as IQLinkRollTicketSourceService;
            var licService = ServiceExtensions.Services[ServiceType.LicenseService] as ILicenseService;

            if (service != null && licService != null && !service.GetAllSourceInfos().Any())
            {
                if (licService.IsLicenseFeatureEnabled(Licenses.QLink))
                    service.Add(new RollTicketSourceInfo("Local Press", Directories.PathOrders, SourceKind.Press, true));
                else
                    service.Add(new RollTicketSourceInfo("Local Archive", Directory.GetParent(Directories.PathAssembly).FullName, SourceKind.Rewind, false));

                log.Info("Automatically added RollTicketSource.");
            }
        }

        protected override void Add(IRollTicketSourceInfo info)
        {
            base.Add(info);

            if (info.IsPress && info.IsLocalPress)
            {
                // The match is by name, so LocalPress is set only if a registered source carries
                // the info's name; the explicit cast throws if that queue is not an
                // EditorRollTicketQueues.
                var q = Sources.FirstOrDefault(p => p.Name == info.Name);
                if (q != null)
                    LocalPress = (EditorRollTicketQueues)q.Queue;
            }
        }

        /// <summary>Gets the first available Pending roll.</summary>
        public IRollTicket GetFirstPending()
        {
            // Delegates to the base lookup of the first available roll.
            return this.GetFirstAvailableRoll();
        }
    }
}
