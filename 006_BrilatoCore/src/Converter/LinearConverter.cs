/*
 * Adds a settable resolution that linear converters use as their scale factor.
 */
namespace Brilato.Core.Converter
{
    public abstract class LinearConverter<TI, TS, T> : ConverterBase<TI,TS,T>
        where TI : new()
    {
        public abstract IResolution Resolution { get; set; }
    }
}
