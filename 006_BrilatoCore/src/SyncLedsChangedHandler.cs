/*
 * Callback passing the new sync LED code as an Int32 to subscribers.
 */
using System;

namespace Brilato.Core {
  public delegate void SyncLedsChangedHandler(Int32 syncLedsCode);
}
