/*
 * Supplies named text replacements whose values are read from the roll, order and job at the
 * moment a string is expanded. Initialize looks up the storage, order and next-roll services and
 * registers the replacements only when all three were found. Until then Initialized stays false,
 * and a later call tries again.
 */
using AuxiliaryFunctions;
using System;
using TubeContracts.IO;
using TubeContracts;
using JalbeNix.ServiceRegistry;
using TubeContracts.Infrastructure;
using Brilato.Core.Services;
using TubeSystem.Workflow;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core
{
    public class ReplacementService : 
        EnvironmentStringReplacer, 
        IInitializableService, IService
    {
        private IStorageService m_StorageService;
        private IOrderService m_OrderService;
        private INextRollService m_NextRollService;

        /// <summary>
        /// Adds this instance to the service registry as soon as it is constructed.
        /// </summary>
        public ReplacementService() : base(false)
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.ReplacementsService;

        public bool Initialized => m_StorageService != null && m_OrderService != null && m_NextRollService != null;

        public void Initialize()
        {
            if (Initialized)
                return;
            m_StorageService = ServiceExtensions.Services[ServiceType.StorageService] as IStorageService;
            m_OrderService = ServiceExtensions.Services[ServiceType.OrderService] as IOrderService;
            m_NextRollService = ServiceExtensions.Services[ServiceType.NextRollService] as INextRollService;
            if (Initialized)
            {
                RegisterReplacement("CurrentJobName", () => m_StorageService.CurrentJobName);
                // Each lambda reads RollStorage.Info again when it is evaluated, so the value
                // follows whichever roll is current at that moment.
                RegisterReplacement("OrderID", () => (m_StorageService.RollStorage.Info as RollStorageEventArgs).OrderName);
                RegisterReplacement("ArticleID", () => (m_StorageService.RollStorage.Info as RollStorageEventArgs).ArticleID);
                RegisterReplacement("RollID", () => (m_StorageService.RollStorage.Info as RollStorageEventArgs).RollName);
                RegisterReplacement("RollNumber", () => (m_StorageService.RollStorage.Info as RollStorageEventArgs).RollNumber.ToString());

                // Prefers the roll ticket's template name and falls back to the current order
                // position's name when the ticket's is null, empty or whitespace.
                RegisterReplacement("TemplateName", () =>
                {
                    var name = (m_StorageService.RollStorage.Info as RollStorageEventArgs).RollTicket.TemplateName;
                    return String.IsNullOrWhiteSpace(name) ? m_OrderService.Current.CurrentPosition.TemplateName : name;
                });
                RegisterReplacement("NextRollID", () => m_NextRollService.RollID);
            }
        }
    }
}
