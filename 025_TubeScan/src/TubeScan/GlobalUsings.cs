// Names that stand in both JalbeNix.ServiceRegistry (021) and TubeContracts (023): one copy is built,
// and these aliases point every caller at it (PLAN §3).
global using ServiceType = JalbeNix.ServiceRegistry.ServiceType;
global using IService = JalbeNix.ServiceRegistry.IService;
global using IInitializableService = JalbeNix.ServiceRegistry.IInitializableService;
global using SettingsType = JalbeNix.ServiceRegistry.SettingsType;
global using StoreIn = TubeContracts.IO.StoreIn;
global using SerializationState = TubeContracts.IO.SerializationState;
global using IStorage = TubeContracts.IO.IStorage;
global using IStorageEventArgs = TubeContracts.IO.IStorageEventArgs;
global using IArticleStorageEventArgs = TubeContracts.IO.IArticleStorageEventArgs;
global using IStorageService = TubeContracts.IO.IStorageService;
global using InspectionResult = JalbeNix.ServiceRegistry.InspectionResult;
global using IRollTicketInfo = TubeContracts.Inspection.IRollTicketInfo;
global using sRegistration = TubeContracts.Structs.sRegistration;
global using StoreAsUserAttribute = TubeContracts.Serialization.Attributes.StoreAsUserAttribute;
global using VDPAddResult = Brilato.Core.VDPValidation.VDPAddResult;
global using IRollTicketSourceInfoService = JalbeNix.ServiceRegistry.IQLinkRollTicketSourceService;
global using CommandLineParser = AuxiliaryFunctions.CommandLineParser; // callers write CommandLineParser.Arguments under "using AuxiliaryFunctions;"
