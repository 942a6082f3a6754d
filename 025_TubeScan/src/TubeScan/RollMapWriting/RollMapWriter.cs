using System;
using System.Collections.Generic;
using System.IO;
using AuxiliaryFunctions.IO;
using Native;
using JalbeNix.ServiceRegistry;
using PerformanceMonitoring;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.Inspection.ReferenceImage;
using TubeRecorder;
using TubeRecorder.DefectFile;

namespace TubeScan.RollMapWriting
{
    class RollMapWriter
    {
        /// <summary>
        /// Writes one repeat into the defect file; Flush and the timing stop run for every repeat,
        /// also when fine inspection is off.
        /// </summary>
        public void AppendRollMap(IRegisteredRepeat registeredRepeat,
                                  IInspectionResult inspectionResults, int notInspectedRepeats)
        {
            m_RollmapProcessing.StartMeasure();

            var defectType = inspectionResults.DefectType;

            var inspectionSettings = registeredRepeat.RepeatSettings[SettingsType.Inspection] as IInspectionSettings;
            var autoWasteSettings = registeredRepeat.RepeatSettings[SettingsType.AutoWaste] as IAutoWasteSettings;
            var defectViewEnhancementSettings = registeredRepeat.RepeatSettings[SettingsType.DefectViewEnhancement] as IDefectViewEnhancementSettings;


            // Writes one PNG per defect area, numbered from 1, with the rectangle in the file
            // name, for example "12.AdditionalRectangle.1.10,20,30,40.png".
            void WriteDebugImages(IRegisteredRepeat repeat, IInspectionResult result)
            {
                if (defectViewEnhancementSettings.GenerateDebugDefectAreaImages && result.Features.DefectAreas != null)
                {
                    var debugImageIndex = 1;

                    foreach (var defectArea in GetDefectAreas(result.Features.DefectAreas))
                    {
                        var rectangle = defectArea.Rect;

                        // The buffer matches the rectangle exactly, so GetRectangle fills it with
                        // no padding columns or rows.
                        var buffer = new ExclusiveNativeBuffer("WriteDebugImages", rectangle.Width, rectangle.Height)
                        {
                            ColumnsInUse = rectangle.Width,
                            RowsInUse = rectangle.Height
                        };

                        repeat.Snapshot.GetRectangle(rectangle, buffer.MemoryPtr);

                        var bitmap = buffer.ToBitmap(false);

                        bitmap.Save(Path.Combine(Directories.PathDebugDefectAreas,
                            $"{repeat.RepeatIndex}.AdditionalRectangle.{debugImageIndex}.{rectangle.Left},{rectangle.Top},{rectangle.Width},{rectangle.Height}.png"));

                        debugImageIndex++;
                    }
                }
            }

            // Normal processing is performed also for repeats without defect, 
            // because otherwise auto waste could fail, because WasteStates is not allocated in such cases.
            if (inspectionSettings.UseFineInspection)
            {
                // Write reference which is used for whole roll
                WriteReference(registeredRepeat);

                if (defectType != InspectionDefectType.None)
                {
                    // The registration flags are added onto precision: +2 if X is unregistered, +4
                    // if Y is unregistered, for example precision 1 with neither registered gives
                    // 7.
                    double laserYenc = (registeredRepeat.Precision);
                    if (!registeredRepeat.XRegistered)
                        laserYenc += 2;
                    if (!registeredRepeat.YRegistered)
                        laserYenc += 4;

                    // Must finish before the debug images and the inspection entry read the result
                    // data.
                    inspectionResults.WaitForAsyncOperationsToBeFinsished();

                    WriteDebugImages(registeredRepeat, inspectionResults);

                    // The inspection entry is written first, so the lane defects and web waste
                    // that follow belong to this repeat.
                    m_DefectFileService.AddInspectionEntry((ulong)registeredRepeat.Line,
                                                           (ulong) registeredRepeat.RepeatIndex,
                                                           notInspectedRepeats,
                                                           registeredRepeat.RegistrationInfo.RegX,
                                                           registeredRepeat.RegistrationInfo.RegY,
                                                           laserYenc,
                                                           registeredRepeat.Snapshot,
                                                           inspectionResults.DefectSizes,
                                                           GetDefectAreas(inspectionResults.Features.DefectAreas),
                                                           defectType,
                                                           inspectionResults.BlobData,
                                                           inspectionResults,
                                                           inspectionResults.DefectMatrix);

                    /*
                     * the bookmarks are used by the Java tube inspection application
                     * to automatically scroll to the next defect in ascending order.
                     * When the waste state is not TodBottom, TodTop, IsExternal or Web
                     * or if at least one bit is not set (the not set bits have no
                     * defect area in _defectAreaHeaders), an exception on reading the
                     * defect file will occur  
                     */
                    m_RollmapBookmarkProcessing.StartMeasure();

                    // Writes x, y and db values of each individual defect into defect file (.dfct) for each defective lane.
                    if ((defectType & InspectionDefectType.Lane) == InspectionDefectType.Lane)
                    {
                        // Lane indices here are the lane's own Index values, used directly to
                        // index WasteStates and defect sizes.
                        foreach (var lane in registeredRepeat.RepeatSettings.Lanes)
                        {
                            var index = lane.Index;
                            // If no defect is detected just take site as waste state. For instance site will be waste because of an acceptable web defect.
                            bool laneToWaste = inspectionResults.BlobData.DefectiveImages.IsSetLane(index);
                            LaneDefectSize lds = inspectionResults.DefectSizes.GetLaneDefectSize(index);
                            WasteState wasteState = inspectionResults.WasteStates[index];

                            // Waste mode WEB for lanes
                            if (autoWasteSettings.AutoWasteMode.IsWebMode())
                            {
                                // In web mode the per lane state is replaced by the one web waste
                                // state for all lanes.
                                wasteState = inspectionResults.WebWasteState;
                                // Web-Waste (IsWebWaste) is an acceptable waste type (gray area in RollMap reported to LDS),
                                // so no waste is selected when only an acceptable web defect was found.
                                // Therefore use else geometric defects which are assigned to individual lanes.
                                // Positions of web defects are written in "CheckAddWebDefectArea" to defect file after lanes were evaluated.
                                laneToWaste |= ((wasteState & WasteState.IsWebWaste) != 0);
                            }

                            if (laneToWaste)
                            {
                                if (autoWasteSettings.AutoWasteEnabled == false)
                                {
                                    // Just use fixed side for documentation of defects, if AW is disabled
                                    m_DefectFileService.AddInspectionDefect(index, WasteState.TodBottom, lds, inspectionResults.DefectMatrix, true);
                                }
                                else
                                {
                                    // if AW enabled just use site information
                                    if ((wasteState & WasteState.IsExternal) != 0)
                                        m_DefectFileService.AddInspectionDefect(index, wasteState, lds, inspectionResults.DefectMatrix);
                                }
                            }
                            else
                            {
                                // e.g., if web waste is reported and web waste mode enabled and heating spot lane is release     
                                if ((wasteState & WasteState.IsRelease) != 0)
                                    m_DefectFileService.AddInspectionDefect(index, wasteState, lds, inspectionResults.DefectMatrix);
                            }
                        }
                    }

                    // Web waste is written for every defective repeat, after the lanes.
                    m_DefectFileService.AddWebWaste(inspectionResults.WebWasteState);

                    // At the moment this is needed to make the java viewer work correctly
                    // Currently is no flag for external marked, because the java program internally
                    // did a cast for inspectionDefectType to WasteTypes.
                    if ((defectType & InspectionDefectType.NotLane) != InspectionDefectType.None)
                    {
                        // Features not tied to a lane are added at the current position only when
                        // such defect bits are set.
                        m_DefectFileService.AddFeatureDefectsOnCurrentPosition(defectType, inspectionResults.DefectMatrix);
                    }

                    m_RollmapBookmarkProcessing.StopMeasure();
                }
                else
                {
                    // No defects were detected, but the roll map should writen because reference is needed
                    if (autoWasteSettings.AutoWasteEnabled)
                    {
                        foreach (var lane in registeredRepeat.RepeatSettings.Lanes)
                        {
                            // Same lane Index as in the defective branch; the name says it starts
                            // at 1.
                            int lane1BasedIndex = lane.Index;
                            WasteState wasteState = inspectionResults.WasteStates[lane1BasedIndex];

                            if (autoWasteSettings.AutoWasteMode.IsWebMode())
                            {
                                wasteState = inspectionResults.WebWasteState;
                            }

                            // Position of web defects are part of defect file for each repeat
                            // even for non web waste (repeats without defects) they should be set
                            if ((wasteState & WasteState.IsRelease) != 0)
                            {
                                LaneDefectSize lds = inspectionResults.DefectSizes.GetLaneDefectSize(lane1BasedIndex);
                                m_DefectFileService.AddInspectionDefect(lane1BasedIndex,
                                    wasteState, lds, inspectionResults.DefectMatrix);
                            }
                        }
                        // Web waste is written here too, so defect free repeats still carry it.
                        m_DefectFileService.AddWebWaste(inspectionResults.WebWasteState);
                    }
                }
            }

            // Runs for every repeat, including ones with fine inspection off.
            m_DefectFileService.Flush();

            m_RollmapProcessing.StopMeasure();
        }

        private void WriteReference(IRegisteredRepeat registeredRepeat)
        {
            IReferenceRepeatInfo referenceRepeatInfo = registeredRepeat.RepeatSettings.ReferenceImageInfo;
            // The reference is written only once per defect file, and only when reference info is
            // present.
            if (!m_DefectFileService.HasReferenceImage && !referenceRepeatInfo.IsEmpty)
            {
                m_DefectFileService.AddReferenceEntry((ulong)registeredRepeat.Line,
                                                      (ulong)registeredRepeat.RepeatIndex,
                                                      referenceRepeatInfo.FineRegistrationPrecision,
                                                      referenceRepeatInfo.CurrentSelection,
                                                      (ulong)referenceRepeatInfo.LineNumberOfReferenceImage +
                                                      (ulong)referenceRepeatInfo.CameraRepeatY,
                                                      (ulong)referenceRepeatInfo.RepeatNumber,
                                                      (uint)referenceRepeatInfo.ColumnsInUse);
            }
        }

        /// <summary>
        /// Null gives an empty sequence; each item is cast and throws if it is not a
        /// DefectAreaHeaderV3.
        /// </summary>
        private IEnumerable<DefectAreaHeaderV3> GetDefectAreas(System.Collections.IEnumerable defectAreas)
        {
            if (defectAreas != null)
            {
                foreach (var head in defectAreas)
                {
                    yield return (DefectAreaHeaderV3) head;
                }
            }
        }

        static private IPerformanceMonitoringService PerfMonService
        {
            get
            {
                return ServiceExtensions.Services[ServiceType.PerformanceMonitoring] as
                       IPerformanceMonitoringService;
            }
        }


        // Services
        DefectFileService m_DefectFileService = ServiceExtensions.Services[ServiceType.DefectFile] as DefectFileService;
        IReferenceImageProvider m_ReferenceImageService = ServiceExtensions.Services[ServiceType.ReferenceImageProvider] as IReferenceImageProvider;

        // Performance monitoring tools
        private IMeasure m_RollmapBookmarkProcessing = PerfMonService.GetMeasure(MeasureType.CyclesOfCurrentMachine, "Rollmap Bookmark Processing", "µs", 1000000.0, null, "Rollmap Processing");
        /// <summary>
        /// Both measures count machine cycles scaled by 1,000,000 for µs; the bookmark measure
        /// nests under this one, which nests under repeat processing.
        /// </summary>
        private IMeasure m_RollmapProcessing = PerfMonService.GetMeasure(MeasureType.CyclesOfCurrentMachine, "Rollmap Processing", "µs", 1000000.0, null, "Repeat Processing");
    }
}
