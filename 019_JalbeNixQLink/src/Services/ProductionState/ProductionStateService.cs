/*
 * Tracks whether production is running through the inherited state machine, which the constructor
 * starts in the no-workflow state. Initialize pulls the license service and QLink settings from
 * the service registry. It must run before IsEnabled is read, because IsEnabled reads those
 * settings. Licensing requires the QLink or manual-joint feature and no rewinder.
 */
using System;

using Brilato.Core.SystemSettings;
using Brilato.Core.SystemSettings.QLink;

using JalbeNix.ServiceRegistry;

using TubeContracts.QLink.Production;
using TubeContracts.Pattern.StateMachine;
using Brilato.Core;
using TubeSystem.Workflow;

namespace JalbeNix.QLink.Services.ProductionState
{
  public class ProductionStateService : StateManager<IProductionState>, IProductionStateService, IInitializableService
  {
    #region Members
    private bool m_IsLicensed;
    private ILicenseService m_LicenseService;
    private QLinkConfiguration m_QLinkSettings;
    #endregion Members

    #region ctor
    /// <summary>
    /// Constructor
    /// </summary>
    public ProductionStateService() : base()
    {
      ServiceExtensions.Register(this);
      Reset(ProductionStates.NoWorkflow);
    }
    #endregion // ctor

    #region IProductionStateService implementation
    public ServiceType ServiceType => ServiceType.QLINK_PRODUCTION_STATE_MANAGEMENT;

    /// <summary>
    /// Initialize sets both fields, so after it succeeds once, later calls return early.
    /// </summary>
    public bool Initialized => m_LicenseService != null && m_QLinkSettings != null;

    public bool IsInProduction => CurrentState == ProductionStates.InProduction;

    /// <summary>
    /// Before Initialize, m_IsLicensed is false and m_QLinkSettings is null, so reading this
    /// throws.
    /// </summary>
    public bool IsEnabled => m_IsLicensed || m_QLinkSettings.UseProductionWithoutQLink;

    public void Initialize()
    {
      if (Initialized) return;
      m_LicenseService = ServiceExtensions.Services[ServiceType.LICENSES] as ILicenseService;
      m_QLinkSettings = ServiceExtensions.Settings[SettingsType.QLINK] as QLinkConfiguration;
      m_IsLicensed = (m_LicenseService.IsLicenseFeatureEnabled(Licenses.QLINK) || m_LicenseService.IsLicenseFeatureEnabled(Licenses.MANUAL_JOINT)) && !m_LicenseService.IsQLinkRewinder();
    }

    /// <summary>
    /// Forwards interface subscriptions to the base event, so these handlers fire on every base
    /// state change.
    /// </summary>
    event Action<IProductionState> IProductionStateService.StateChanged
    {
      add
      {
        base.StateChanged += value;
      }

      remove
      {
        base.StateChanged -= value;
      }
    }

    IProductionState IProductionStateService.CurrentState => CurrentState;

    bool IProductionStateService.ChangeState()
    {
      return base.ChangeState();
    } 
    #endregion // IProductionStateServiceImplementation    
  }
}
