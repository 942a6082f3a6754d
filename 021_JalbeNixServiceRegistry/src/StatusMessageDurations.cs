namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// How long (seconds, IStatusMessageService.SetText) the status line shows a message of a kind.
    /// </summary>
    public static class StatusMessageTypes
    {
        public const int GeneralMachineInformation = 3;
    }

    /// <summary>
    /// How long (seconds, IStatusMessageService.SetText) the status line shows a message of a severity.
    /// </summary>
    public static class StatusMessageSeverity
    {
        public const int Low = 3;
    }
}
