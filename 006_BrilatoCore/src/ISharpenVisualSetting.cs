/*
 * Holds two editable sharpening parameters, amount and width, as doubles.
 */
namespace Brilato.Core {
  public interface ISharpenVisualSetting {
    double Amount { get; set; }
    double Width { get; set; }
  }
}
