/*
 * Callback passing the new registration area as a single rectangle to subscribers.
 */
using System.Drawing;

namespace Brilato.Core {
  public delegate void RegistrationAreaChangedHandler(Rectangle registrationArea);
}
