using System.Collections.Generic;

namespace AuxiliaryFunctions.CommandLineParser
{
    /// <summary>
    /// One argument as found on the command line.
    /// </summary>
    public interface IArgument
    {
        bool IsSet { get; }

        /// <summary>
        /// The regex groups of the name first, then the values that follow it.
        /// </summary>
        IList<string> Values { get; }
    }
}
