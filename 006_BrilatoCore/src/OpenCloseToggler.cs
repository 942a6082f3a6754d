/*
 * Callback reporting whether something has been opened (true) or closed (false).
 */
namespace Brilato.Core {
  public delegate void OpenCloseToggler(bool aIsOpened);
}
