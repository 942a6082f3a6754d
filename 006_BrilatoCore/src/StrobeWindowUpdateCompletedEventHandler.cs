/*
 * Parameterless callback signalling that an update of the strobe window has completed.
 */
namespace Brilato.Core {
  public delegate void StrobeWindowUpdateCompletedEventHandler();
}
