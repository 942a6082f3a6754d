/*
 * Parameterless callback signalling that the zoom of the strobe window has changed.
 */
namespace Brilato.Core {
  public delegate void StrobeWindowZoomChangedEventHandler();
}
