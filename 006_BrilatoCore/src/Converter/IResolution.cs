/*
 * Exposes one read-only double, Value, as the contract for a resolution.
 */
namespace Brilato.Core.Converter {
  public interface IResolution {

    double Value { get; }
  }
}
