/*
 * Callback carrying whether the workflow debug page should be shown or hidden.
 */
using System;

namespace Brilato.Core {
  public delegate void ToggleWorkflowDebugPageHandler(Boolean showWorkflowDebugPage);
}
