/*
 * Exposes the live-view zoom factor and centre, a strobe rectangle, and an event raised when the
 * zoom changes.
 */
namespace TubeContracts.Configuration
{
  using System;
  using System.Windows;

  public interface IZoomConfig
  {
    event Action ZoomChanged;

    double LiveViewZoom { get; }

    double LiveViewZoomCenterX { get; }

    double LiveViewZoomCenterY { get; }

    Rect StrobeRect { get; set; }

    void Assign(object other);
  }
}
