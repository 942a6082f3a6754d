/*
 * Parameterless callback used to request an update of the strobe window.
 */
namespace Brilato.Core {
  public delegate void RequestStrobeWindowUpdateEventHandler();
}
