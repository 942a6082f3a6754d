/*
 * Generic operator that writes a value of type T through a raw pointer.
 */
namespace Brilato.Core.ImageProcessing {
  public interface IAssignOperator<T> {
    unsafe void Assign(T value, void* target);
  }

}
