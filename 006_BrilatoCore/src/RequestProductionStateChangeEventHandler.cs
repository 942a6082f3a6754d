/*
 * Callback requesting a production state change, flagging whether confirmation is required.
 */
namespace Brilato.Core {
  public delegate void RequestProductionStateChangeEventHandler(bool confirmationRequired);
}
