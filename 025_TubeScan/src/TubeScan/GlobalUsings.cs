// Names that stand in both JalbeNix.ServiceRegistry (021) and TubeContracts (023): one copy is built,
// and these aliases point every caller at it.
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
global using VDPAddResult = TubeContracts.Inspection.VDPAddResult;
global using IRollTicketSourceInfoService = JalbeNix.ServiceRegistry.IQLinkRollTicketSourceService;
global using RegisteredRepeat = JalbeNix.ServiceRegistry.RegisteredRepeat;
global using AutoMatrixState = JalbeNix.ServiceRegistry.AutoMatrixState;
global using IDefect = TubeContracts.Inspection.IDefect;
global using IInspectionService = TubeContracts.Inspection.IInspectionService;
global using ReferenceImageInfo = TubeContracts.Inspection.ReferenceImageInfo;
global using ILicenseService = Brilato.Licensing.ILicenseService;
global using Licenses = Brilato.Licensing.Licenses;
global using LicenseType = Brilato.Licensing.LicenseType;
global using IRollCounterReadService = TubeContracts.Inspection.RollCounter.IRollCounterReadService;
global using IRollCounterWriteService = TubeContracts.Inspection.RollCounter.IRollCounterWriteService;
// Feature contracts that callers look for both in TubeContracts.Inspection and in its Features namespaces.
global using IShapeData = TubeContracts.Inspection.Features.Measurement.IShapeData;
global using IMeasurementData = TubeContracts.Inspection.Features.Measurement.IMeasurementData;
global using IReticleData = TubeContracts.Inspection.Features.Measurement.IReticleData;
global using IMetaData = TubeContracts.Inspection.Features.Measurement.IMetaData;
global using IIconBasedMeasurementResult = TubeContracts.Inspection.Features.Measurement.IIconBasedMeasurementResult;
global using IDeltaEZoneData = TubeContracts.Inspection.Features.DeltaE.IDeltaEZoneData;
global using IBarcodeZoneData = TubeContracts.Inspection.Features.Barcode.IBarcodeZoneData;
global using INumberRecognitionZoneData = TubeContracts.Inspection.Features.OCR.INumberRecognitionZoneData;
global using IRepeatSettings = JalbeNix.ServiceRegistry.IRepeatSettings;
// The lanes: one contract in JalbeNix.ServiceRegistry (021); the lane part (009) looks for it in TubeContracts.Inspection.
global using ILane = JalbeNix.ServiceRegistry.ILane;
global using IWebLane = JalbeNix.ServiceRegistry.IWebLane;
global using DefectPixelCounts = JalbeNix.Lanes.DefectPixelCounts;
// One licence contract, in Brilato.Licensing (011); most callers name only JalbeNix.ServiceRegistry.
global using Brilato.Licensing.Extensions;
global using CommandLineParser = AuxiliaryFunctions.CommandLineParser;
// TubeStorage.Binary (007) holds the binary base; the same interface in TubeContracts.IO has no user of its own.
global using IBinaryBase = TubeStorage.Binary.IBinaryBase;
// The roll-ticket source contract stands in JalbeNix.ServiceRegistry (021); 026 looks for it in TubeContracts.Configuration.
global using IRollTicketSourceInfo = JalbeNix.ServiceRegistry.IRollTicketSourceInfo;
// The blob flags of the defect file stand in TubeRecorder (024); the contracts use them by the simple name.
global using nqDefectBlobFlags = TubeRecorder.DefectFile.nqDefectBlobFlags;
// The QLink settings contract is built from 023 (the fuller copy); callers look for it in TubeContracts.Configuration too.
global using IQLinkSettings = Brilato.Core.SystemSettings.QLink.IQLinkSettings;
// The roll-map records of TubeSystem.Objects (026) carry an nq prefix; the QLink rewinder names them without.
global using OffOn = TubeSystem.Objects.nqOffOn;
global using UserWasteZone = TubeSystem.Objects.nqUserWasteZone;
global using WasteStartStop = TubeSystem.Objects.nqWasteStartStop;
global using LaneState = TubeSystem.Objects.nqLaneState;
// Settings contracts: one ISettings, in JalbeNix.ServiceRegistry (021); callers look for it in TubeContracts.Configuration too.
global using ISettings = JalbeNix.ServiceRegistry.ISettings;
// The roll input of the QLink settings stands in Brilato.Core.SystemSettings.QLink (006); callers look for it in TubeSystem.Workflow.
global using RollInfoInput = Brilato.Core.SystemSettings.QLink.RollInfoInput;
// The defect-area record of the defect file (024) is the third generation; callers name it DefectAreaHeaderV3.
global using DefectAreaHeaderV3 = TubeRecorder.DefectFile.DefectAreaHeader;
// One roll-ticket usage, in TubeSystem.Objects.Orders (026), where the ticket signs it; the QLink contracts name it too.
global using RollTicketUsage = TubeSystem.Objects.Orders.RollTicketUsage;
// The result of a repeat is JalbeNix.ServiceRegistry.IInspectionResult; TubeContracts.Inspection.IInspectionResult is
// the base of the per-zone feature results, which the files of that namespace find first.
global using IInspectionResult = JalbeNix.ServiceRegistry.IInspectionResult;
// The inspection zones stand in JalbeNix.AuxiliaryInspection (006, beside the fine inspection that reads them);
// the 025 repeat pipeline names them without a using.
global using InspectionZonesInfo = JalbeNix.AuxiliaryInspection.InspectionZonesInfo;
