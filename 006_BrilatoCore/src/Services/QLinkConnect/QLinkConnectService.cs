/*
 * Exposes order, roll, splice, lane, repeat and job operations to a QLink connection, and turns
 * each request into calls on services from the registry or into events that subscribers carry out.
 * Initialize must run first. It looks up the collaborating services and the QLink settings, and
 * marks the instance initialized only when all of them resolve. Requests are checked against the
 * current order and the production state. Each then either changes the order service directly or
 * raises an event such as LoadTemplateRequest, SpliceRequest, SystemStateRequest or ResetRoll.
 * Repeat, lane and counter changes run on the dispatcher captured at construction, and system
 * state is rebuilt on each read from the production, reference image and inspection services.
 */
using System;
using System.Linq;
using Brilato.Licensing;
using JalbeNix.ServiceRegistry;
using NLog;
using System.Security;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.QLink;
using System.Windows.Threading;
using TubeResources;
using static JalbeNix.ServiceRegistry.ServiceExtensions;
using AuxiliaryFunctions;

namespace Brilato.Core.Services.QLinkConnect
{
    public class QLinkConnectService : IQLinkConnectService, IQLinkConnectNotificationService, IInitializableService, IService
    {
        public QLinkConnectService()
        {
            this.Register();
            // Dispatcher.CurrentDispatcher belongs to the constructing thread, so the later
            // InvokeAndWait calls run their settings and lane changes on that thread, not on the
            // caller's thread.
            m_MainDispatcher = Dispatcher.CurrentDispatcher;
        }



        /// <summary>
        /// Becomes true only when every dependency resolves. A failed Initialize leaves it false,
        /// so a later call tries the lookups again.
        /// </summary>
        bool m_initialized;
        public ServiceType ServiceType => ServiceType.QLinkConnectService;
        public bool Initialized => m_initialized;

        private Licensing.ILicenseService m_licenseService;
        private IInspectionService m_InspectionService;
        private Dispatcher m_MainDispatcher;
        private IQLinkProductionService m_QLinkProductionService;
        private IReferenceImageService m_ReferenceImageService;
        private TubeSystem.Workflow.IOrderService m_OrderService;
        private IQLinkSettings m_QLinkConfig;
        private IStorageService m_StorageService;
        private INextRollService m_NextRollService;

        public void Initialize()
        {
            // Only a successful run sets m_initialized, so repeated calls after success do
            // nothing, while calls after a failure repeat every lookup.
            if (m_initialized) return;

            // The as casts give null when a registry entry does not implement the expected
            // interface, and the check below treats that the same as a missing service.
            m_licenseService = ServiceExtensions.Services[ServiceType.LicenseService] as Licensing.ILicenseService;
            m_InspectionService = ServiceExtensions.Services[ServiceType.InspectionService] as IInspectionService;
            m_QLinkProductionService = ServiceExtensions.Services[ServiceType.QLinkProductionService] as IQLinkProductionService;
            m_ReferenceImageService = ServiceExtensions.Services[ServiceType.ReferenceImageService] as IReferenceImageService;

            m_OrderService = ServiceExtensions.Services[ServiceType.OrderService] as TubeSystem.Workflow.IOrderService;
            m_QLinkConfig = Settings[SettingsType.Qlink] as IQLinkSettings;
            m_StorageService = ServiceExtensions.Services[ServiceType.Storage] as IStorageService;
            m_ReferenceImageService = ServiceExtensions.Services[ServiceType.ReferenceImageService] as IReferenceImageService;
            m_NextRollService = ServiceExtensions.Services[ServiceType.NextRollService] as INextRollService;

            // All dependencies must be non-null before the instance counts as initialized. The
            // public methods below use these fields without checking Initialized, so callers
            // should check it first.
            if (m_licenseService != null &&
                m_InspectionService != null &&
                m_QLinkProductionService != null &&
                m_ReferenceImageService != null &&
                m_OrderService != null &&
                m_QLinkConfig != null &&
                m_StorageService != null &&
                m_ReferenceImageService != null &&
                m_NextRollService != null)
            {
                m_initialized = true;
                logger.Info("{0} initialized.", nameof(QLinkConnectService));
            }
            else
            {
                logger.Info("LicenseService missing for initialisation of {0}.", nameof(QLinkConnectService));
            }
        }

        #region IServiceConnectService

        /// <summary>
        /// Because the production check comes before the null check, a call during production fails
        /// with QLinkConnectException even when the request is null.
        /// </summary>
        public AddOrderResponse AddOrder(AddOrderRequest request)
        {
            if (m_QLinkProductionService.IsInProduction) throw new QLinkConnectException(UserMessages.ORDER_CHANGE_DURING_PRODUCTION);
            if (request == null) throw new ArgumentNullException(nameof(request));
            m_OrderService.Change(request.OrderID, true);
            var o = m_OrderService.Current;
            // Reading Current back confirms the switch took effect. If the order service did not
            // switch to the requested ID, the description is not touched.
            if (o.OrderID != request.OrderID) throw new QLinkConnectException("Couldn't switch order.");
            o.OrderDescription = request.OrderDescription;
            var response = new AddOrderResponse {OrderID = o.OrderID};
            return response;
        }

        public AddOrderPositionResponse AddOrderPosition(AddOrderPositionRequest request)
        {
            if (m_QLinkProductionService.IsInProduction) throw new QLinkConnectException("Can't add Article during production.");
            if (request == null) throw new ArgumentNullException(nameof(request));
            var order = m_OrderService.Current;
            // Positions can only be added to the order that is already current. AddOrder or
            // NameRoll must have switched to it first.
            if (order.OrderID != request.OrderID) throw new QLinkConnectException($"Wrong Order active ({order.OrderID}). Please switch to order '{request.OrderID}' before adding position.");
            var article = request.Article;
            // A blank template name falls back to the displayed job. A different name raises
            // LoadTemplateRequest. Either way, the position records the requested name.
            if (string.IsNullOrWhiteSpace(article.TemplateName) == true)
            {
                article.TemplateName = m_StorageService.CurrentDisplayJobName;
            }
            else
            {
                if (article.TemplateName != m_StorageService.CurrentDisplayJobName)
                {
                    LoadTemplateRequest?.Invoke(article.TemplateName);
                }
            }
            order.AddPosition(article.ArticleID, article.TemplateName);
            var op = order.CurrentPosition;
            // Blank entries are dropped, so references of "a.pdf", "" and " " keep only "a.pdf".
            op.PdfReference = article.PdfReferences.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            op.DieCut = article.PdfDiecut;
            op.ArticleDescription = article.ArticleDescription;
            // Subscribers get repeat height, images per lane, lane offset, web width and the lanes
            // array from the article, in that order.
            this.RepeatConfigurationChangeRequest?.Invoke(article.RepeatHeight, article.ImagesPerLane, article.LaneOffset, article.WebWidth, article.Lanes);
            var response = new AddOrderPositionResponse { OrderID = order.OrderID, Pos = op.Index, ArticleID = op.ArticleID };
            return response;
        }

        /// <summary>
        /// Returns order data
        /// </summary>
        /// <param name="request">Request containing the order</param>
        /// <returns>Requested order data</returns>
        public GetOrderResponse GetOrder(GetOrderRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            TubeSystem.Workflow.NetCounters.IOrder order = null;
            // The live current order object is used when the IDs match. Any other ID goes through
            // FindOrder, and an unknown ID ends in the exception below.
            if (m_OrderService.Current != null && request.OrderID == m_OrderService.Current.OrderID)
            {
                order = m_OrderService.Current;
            }
            else
            {
                order = m_OrderService.FindOrder(request.OrderID);
            }
            if (order == null) throw new QLinkConnectException($"Unknown Order {request.OrderID}");
            var response = new GetOrderResponse { Order = new ConnectOrder() };
            var positions = order.OrderPositions.ToArray();

            response.Order.OrderDescription = order.OrderDescription;
            response.Order.OrderID = order.OrderID;
            response.Order.Positions = new ConnectPosition[positions.Length];
            for (var i = 0; i < positions.Length; ++i)
            {
                var rolls = positions[i].RollCounters.ToArray();
                var pos = new ConnectPosition { Pos = positions[i].Index, Rolls = new ConnectRollBase[rolls.Length] };
                // A position without rolls keeps a null Article and an empty Rolls array. With
                // three rolls, Rolls has three entries and Article is built from the first roll.
                if (rolls.Length > 0)
                {
                    pos.Article = new ConnectArticle(rolls[0].Roll, positions[i]);
                    for (var r = 0; r < rolls.Length; ++r)
                    {
                        pos.Rolls[r] = new ConnectRoll(rolls[r], rolls[r].Roll);
                    }
                }
                response.Order.Positions[i] = pos;
            }

            return response;
        }

        /// <summary>
        /// Returns current order data
        /// </summary>
        /// <returns>Requested order data</returns>
        public GetOrderResponse GetCurrentOrder()
        {
            // Delegates to GetOrder with the current ID, so the match against Current in GetOrder
            // always takes the live order.
            var o = m_OrderService.Current;
            if (o == null) throw new QLinkConnectException("No current order available");
            var request = new GetOrderRequest { OrderID = o.OrderID };
            return this.GetOrder(request);
        }


        public bool IsPress()
        {
            // A press needs the QLink license feature and must not be licensed as a rewinder, so
            // both IsPress and IsRewinder can be false at once.
            return m_licenseService.IsLicenseFeatureEnabled(Licensing.Licenses.QLink) && !m_licenseService.IsQLinkRewinder();
        }


        public bool IsRewinder()
        {
            return this.m_licenseService.IsQLinkRewinder();
        }


        public LoadRollResponse LoadRoll(LoadRollRequest request)
        {
            if (IsRewinder() == false) throw new QLinkConnectException("Only supported for rewinder mode.");
            if (request == null) throw new ArgumentNullException(nameof(request));

            // LoadRollRequest has no default handler. With several subscribers, only the last
            // handler's return value decides, and false is reported as an unknown roll.
            if (LoadRollRequest(request.RollID, request.InspectionMachineName) == false)
            {
                throw new QLinkConnectException("Roll not found.");
            }

            return new LoadRollResponse { RollID = request.RollID, InspectionMachineName = request.InspectionMachineName };
        }


        public NameRollResponse NameRoll(NameRollRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            NameRollResponse response;
            // Three paths: outside production the roll is prenamed. In production without order
            // switching, NameProductionRoll's exceptions reach the caller. With switching allowed,
            // a failed production rename falls back to prenaming with production briefly off.
            if (m_QLinkProductionService.IsInProduction)
            {
                if (m_QLinkConfig.AllowOrderSwitchOnRollRenaming == true)
                {
                    try
                    {
                        response = NameProductionRoll(request);
                    }
                    catch (QLinkConnectException)
                    {
                        // Production is requested off before the order is switched by PreNameRoll.
                        // Camera, inspection and reference stay unchanged.
                        var state = new SystemStates() { Camera = SystemState.Unchanged, Inspection = SystemState.Unchanged, Production = SystemState.Off, Reference = SystemState.Unchanged, };
                        ChangeSystemState(state);
                        try
                        {
                            response = PreNameRoll(request);
                        }
                        finally
                        {
                            // The finally block asks for production on again even when prenaming
                            // throws. In that case the prenaming exception still propagates.
                            state = new SystemStates() { Camera = SystemState.Unchanged, Inspection = SystemState.Unchanged, Production = SystemState.On, Reference = SystemState.Unchanged, };
                            ChangeSystemState(state);
                        }
                    }
                }
                else
                {
                    return NameProductionRoll(request);
                }
            }
            else
            {
                return PreNameRoll(request);
            }

            return response;
        }

        NameRollResponse PreNameRoll(NameRollRequest request)
        {
            // Prenaming creates a new position, so it needs an ArticleID and a negative Pos such
            // as -1. Any index of 0 or more is rejected.
            if (string.IsNullOrWhiteSpace(request.ArticleID) == true) throw new QLinkConnectException("ArticleID is missing or empty");
            if (request.Pos >= 0) throw new QLinkConnectException("Position must not be used for prenaming roll");
            m_OrderService.Change(request.OrderID, true);
            // The request is stored in the next-roll service before the position is added, and the
            // response reads RollID and machine name back from that service.
            m_NextRollService.Set(request);
            m_OrderService.Current.AddPosition(request.ArticleID, m_StorageService.CurrentDisplayJobName);
            return new NameRollResponse()
            {
                OrderID = m_OrderService.Current.OrderID,
                ArticleID = m_OrderService.Current.CurrentPosition.ArticleID,
                Pos = m_OrderService.Current.CurrentPosition.Index,
                RollID = m_NextRollService.RollID,
                InspectionMachineName = m_NextRollService.InspectionMachineName,
            };
        }

        NameRollResponse NameProductionRoll(NameRollRequest request)
        {
            var order = m_OrderService.Current;
            if (order.OrderID != request.OrderID) throw new QLinkConnectException($"Wrong Order active ({order.OrderID}). Please switch to order '{request.OrderID}' before adding position.");
            var op = order.CurrentPosition;
            // A position matches when its index equals Pos, or when Pos is negative and the
            // article IDs agree. With current index 2 and article "A", Pos 2 or Pos -1 with "A"
            // passes, while Pos -1 with "B" or Pos 3 fails.
            if (op.Index != request.Pos && (request.Pos >= 0 || op.ArticleID != request.ArticleID)) throw new QLinkConnectException("Orderposition not matching");

            // With splicing on rename enabled, a request that differs from the current roll in
            // order, article or roll ID is stored as the next roll and triggers a splice.
            // Otherwise, the current roll is renamed in place.
            if(m_QLinkConfig.AllowRollSpliceOnRollRenaming == true && IsSameRollNameRequest(request) == false)
            {
                var spliceRequest = new SpliceRequest() { OrderID = request.OrderID, ArticleID = request.ArticleID, Pos = request.Pos };
                m_NextRollService.Set(request);
                Splice(spliceRequest);
            }
            else
            {
                m_OrderService.NameProductionRoll(request);
            }

            // RollID and machine name are echoed from the request rather than read back from the
            // order service.
            return new NameRollResponse()
            {
                OrderID = order.OrderID,
                ArticleID = op.ArticleID,
                Pos = op.Index,
                RollID = request.RollID,
                InspectionMachineName = request.InspectionMachineName,
            };
        }

        bool IsSameRollNameRequest(NameRollRequest request)
        {
            var order = m_OrderService.Current;
            if (order.OrderID != request.OrderID) return false;
            if (order.CurrentPosition.ArticleID != request.ArticleID) return false;
            // Order, article and current roll ticket ID must all match for the request to count as
            // a repeat of the current naming.
            if (m_OrderService.CurrentRollTicket.RollID != request.RollID) return false;
            return true;
        }

        public SystemStates ChangeSystemState(SystemStates request)
        {
            // SystemStateRequest is raised only when the current state differs from the request.
            // The returned state is read again, so it shows the change only if handlers applied it
            // before returning.
            if (GetCurrentSystemState()?.ChangeRequired(request) == true) SystemStateRequest(request);
            return GetCurrentSystemState();
        }

        public SpliceResponse Splice(SpliceRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            var order = m_OrderService.Current;
            if (order.OrderID != request.OrderID) throw new QLinkConnectException($"Wrong Order active ({order.OrderID}). Please switch to order '{request.OrderID}' before adding position.");
            var op = order.CurrentPosition;
            // Uses the same position rule as NameProductionRoll: matching index, or negative Pos
            // with matching article ID.
            if (op.Index != request.Pos && (request.Pos >= 0 || op.ArticleID != request.ArticleID)) throw new QLinkConnectException("Orderposition not matching");

            SpliceRequest();

            // The roll count is read after SpliceRequest returns, so it includes the splice only
            // if a handler performed it synchronously.
            return new SpliceResponse { RollCount = order.CurrentPosition.CurrentRollCount };
        }
        #endregion

        #region IServiceConnectNotificationService

        public void RaiseInspectionEvent(ConnectNotificationBase notification)
        {
            // Forwards the notification to InspectionEvent subscribers. The default empty handler
            // keeps this from failing when no one has subscribed.
            InspectionEvent(notification);
        }

        #endregion

        /// <summary>
        /// These events start with empty handlers, so raising them without subscribers does
        /// nothing.
        /// </summary>
        public event Action<ConnectNotificationBase> InspectionEvent = e => { };
        public event Action<SystemStates> SystemStateRequest = e => { };
        public event Action<double, int, double, double, double[]> RepeatConfigurationChangeRequest = (a, b, c, d, e) => { };

        public SystemStates GetCurrentSystemState()
        {
            return new SystemStates()
            {
                Camera = tsProductionData.Instance.CameraAcquisitionEnabled ? SystemState.On : SystemState.Off,
                Reference = (m_ReferenceImageService.ReferenceImagePresent || m_ReferenceImageService.TakeNewReference) ? SystemState.On : SystemState.Off,
                Inspection = m_InspectionService.InspectionEnabled ? SystemState.On : SystemState.Off,
                Production = m_QLinkProductionService.IsInProduction ? SystemState.On : SystemState.Off
            };
        }

        public RepeatChangeResponse ChangeRepeat(RepeatChangeRequest request)
        {
            var rollSettings = Settings[SettingsType.Roll] as IRollSettings;
            // The settings are written on the captured dispatcher, then read back for the
            // response, so any adjustment the settings object makes appears in the reply.
            m_MainDispatcher.InvokeAndWait(
                () =>
                {
                    rollSettings.PhysicalRepeatHeight_mm = request.RepeatHeight;
                    rollSettings.ImagesPerLane = request.ImagesPerLane;
                });
            var response = new RepeatChangeResponse { RepeatHeight = rollSettings.PhysicalRepeatHeight_mm, ImagesPerLane = rollSettings.ImagesPerLane };
            return response;
        }

        public LaneChangeResponse ChangeLanes(LaneChangeRequest request)
        {
            double left = 0;
            double[] widths = null;
            var laneService = ServiceExtensions.Services[ServiceType.LaneService] as ILaneService;
            // left and widths are written inside the dispatched delegate and read after it, which
            // relies on InvokeAndWait finishing the delegate before returning.
            m_MainDispatcher.InvokeAndWait(
                () =>
                {
                    laneService.SetLanes(request.LaneOffset, request.Lanes);
                    var webLanes = laneService.GetWebLanes();
                    // The reported lane offset is the left edge of the first web lane after
                    // SetLanes. The widths list every lane in the order GetWebLanes returns them.
                    left = webLanes[0].LeftMM;
                    widths = webLanes.Select(webLane => webLane.WidthMM).ToArray();
                });
            var response = new LaneChangeResponse { LaneOffset = left, Lanes = widths.ToArray() };
            return response;
        }

        public CounterResetResponse ResetCounters(CounterResetRequest request)
        {
            var counter = ServiceExtensions.Services[ServiceType.RollCounter] as IRollCounterReadService;
            // The old count is taken before the reset. The new count is read on the dispatcher
            // right after ResetRoll, whose own return value is ignored.
            var oldCount = counter.RepeatCount;
            var newCount = 0;
            m_MainDispatcher.InvokeAndWait(
                () =>
                {
                    ResetRoll(false, false);
                    newCount = counter.RepeatCount;
                });
            // Success depends only on the counter reaching zero, so an old count of 1200 and a new
            // count of 0 reports true.
            var response = new CounterResetResponse { OldRepeatCount = oldCount, NewRepeatCount = newCount, Success = newCount == 0 };
            return response;
        }

        public JobLoadResponse LoadJob(JobLoadRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            LoadTemplateRequest(request.JobName);
            // The response reports CurrentJobName after LoadTemplateRequest, so it names the
            // requested job only if a handler loaded it synchronously.
            return new JobLoadResponse() { JobName = this.m_StorageService.CurrentJobName };
        }

        /// <summary>
        /// Returns whether the roll with the given ID from the named inspection machine could be
        /// loaded. LoadRoll treats false as an unknown roll.
        /// </summary>
        public event Func<string, string, bool> LoadRollRequest;
        public event Action<string> LoadTemplateRequest = e => { };
        public event Action SpliceRequest = () => { };
        /// <summary>
        /// The default handler returns true. ResetCounters ignores the result and checks the
        /// counter instead.
        /// </summary>
        public event Func<bool, bool, bool> ResetRoll = (a, b) => true;

        /// <summary>
        /// NLog logger named after this class, shared by all instances.
        /// </summary>
        static Logger logger = LogManager.GetCurrentClassLogger();
    }
}
