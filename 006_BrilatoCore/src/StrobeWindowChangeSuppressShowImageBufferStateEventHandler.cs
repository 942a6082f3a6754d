/*
 * Callback telling listeners whether showing the image buffer state should be suppressed.
 */
namespace Brilato.Core {
  public delegate void StrobeWindowChangeSuppressShowImageBufferStateEventHandler(bool doSuppress);
}
