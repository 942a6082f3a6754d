/*
 * Callback carrying whether the TC debug page should be shown or hidden.
 */
using System;

namespace Brilato.Core {
  public delegate void ToggleTCDebugPageHandler(Boolean showTCDebugPage);

}
