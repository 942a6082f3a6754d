/*
 * Callback passing the changed roll map settings object to its subscribers.
 */
using TubeContracts.Configuration;

namespace Brilato.Core {
  public delegate void RollMapConfigurationChangedDelegate(IRollMapSettings rollMapSettings);

}
