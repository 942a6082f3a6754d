/*
 * Callback carrying a job name and whether the job counts as modified.
 */
using System;

namespace Brilato.Core {
  public delegate void JobNameChangedEventHandler(String jobName, bool modified);
}
