/*
 * Callback carrying whether inspection ran on the last repeat and that repeat's number.
 */
namespace Brilato.Core {
  public delegate void InspectionHasRunOnLastRepeatChangedEventHandler(bool inspectionHasRunOnLastRepeat, ulong repeatNumber);
}
