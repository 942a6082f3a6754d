/*
 * Callback carrying whether the debug buttons should be shown or hidden.
 */
namespace Brilato.Core {
  public delegate void ToggleDebugButtonsHandler(bool showButtons);

}
