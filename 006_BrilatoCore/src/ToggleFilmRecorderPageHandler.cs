/*
 * Callback carrying whether the film recorder page should be shown or hidden.
 */
using System;

namespace Brilato.Core {
  public delegate void ToggleFilmRecorderPageHandler(Boolean showFilmRecorderPage);
}
