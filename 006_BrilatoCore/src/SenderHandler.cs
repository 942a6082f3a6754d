/*
 * Parameterless callback; ResetTriggerOffsetControl invokes one as its completion signal.
 */
namespace Brilato.Core {
  public delegate void SenderHandler();
}
