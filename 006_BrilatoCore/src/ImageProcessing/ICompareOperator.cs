/*
 * Generic predicate comparing a value of type T with one of type TS.
 */
namespace Brilato.Core.ImageProcessing {

  public interface ICompareOperator<T, TS> {
    bool Compare(T value, TS valueToCompare);
  }
}
