namespace AuxiliaryFunctions.CommandLineParser
{
    /// <summary>
    /// The simulation switch <c>/usesim serial [n] [m]</c>: the program runs without its cameras.
    /// </summary>
    public static class UseSimArg
    {
        public static bool UseSimulation
        {
            get { return Arguments.Instance[@"usesim *(\S+) *(\d*) *(\d*)"].IsSet; }
        }
    }
}
