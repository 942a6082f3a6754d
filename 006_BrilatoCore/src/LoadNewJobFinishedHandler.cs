/*
 * Three callbacks: job load finished with a restart-live-view flag, a name, and a nullable bool.
 */
using System;

namespace Brilato.Core {
  public delegate void LoadNewJobFinishedHandler(Boolean doRestartLiveView);

  public delegate void NamedSenderHandler(String name);

  public delegate void NullableBoolSenderHandler(Boolean? value);
}
