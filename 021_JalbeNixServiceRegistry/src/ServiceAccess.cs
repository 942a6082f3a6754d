namespace JalbeNix.ServiceRegistry
{
    using JalbeNix.InspectionFeatureLogic;

    /// <summary>
    /// Short way to the feature services in the service registry; each reads null while no service
    /// of that type is registered.
    /// </summary>
    public static class ServiceAccess
    {
        public static InspectionFeatureService DeltaEService => ServiceExtensions.Services[ServiceType.DeltaE] as InspectionFeatureService;

        public static InspectionFeatureService BarcodeService => ServiceExtensions.Services[ServiceType.Barcode] as InspectionFeatureService;

        public static InspectionFeatureService NumberRecognitionService => ServiceExtensions.Services[ServiceType.NumberRecognition] as InspectionFeatureService;
    }
}
