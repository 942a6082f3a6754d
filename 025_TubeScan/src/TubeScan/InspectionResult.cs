using System.Collections.Generic;
using Brilato.Core;
using Native;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Features;

namespace TubeScan
{
    /// <summary>
    /// The result of one inspected repeat as RepeatInspection builds it: the defect types found,
    /// the blobs written into the blob ring buffer, the feature results and the waste states per
    /// lane. The result masks are cut lazily from the inspection service's ring buffers. (The
    /// older generation of this class is Brilato.Core.InspectionResultWithResultMask.)
    /// </summary>
    public class InspectionResult : JalbeNix.ServiceRegistry.InspectionResult
    {
        /// <summary>The blobs of the repeat; a field, so the inspection can fill its parts as out arguments.</summary>
        internal DefectStreamInfo m_BlobData;

        private readonly IRegisteredRepeat m_RegisteredRepeat;
        private InspectionDefectType m_InspectionDefectType;
        private ExclusiveNativeBuffer m_UpsampledResultMask;
        private ExclusiveNativeBuffer m_SubsampledResultMask;

        private static readonly NullLaneImageDefectMatrix s_NullDefectMatrix = new NullLaneImageDefectMatrix();
        private static readonly NullFeatureInspectionResults s_NullFeatures = new NullFeatureInspectionResults();

        private ILaneImageDefectMatrix m_DefectMatrix = s_NullDefectMatrix;
        private IFeatureInspectionResults m_Features = s_NullFeatures;
        private FlagedMasks<nqDefectBlobFlags> m_BlobDefectFlags = FlagedMasks<nqDefectBlobFlags>.Empty;

        /// <summary>
        /// The waste states start as given (RepeatInspection passes the no-waste states of its lanes).
        /// </summary>
        public InspectionResult(IRegisteredRepeat repeat, WasteState[] wasteStates)
        {
            m_RegisteredRepeat = repeat;
            WasteStates = wasteStates;
            DefectSizes = new LaneDefectSizeClassification();
        }

        private static IInspectionServiceExclNB InspectionService => JalbeNix.ServiceRegistry.ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.Inspection] as IInspectionServiceExclNB;

        public override IRegisteredRepeat RegisteredRepeat => m_RegisteredRepeat;

        /// <summary>The steps of the inspections the inspection registry ran, by their defect type.</summary>
        public Dictionary<InspectionDefectType, IInspectionStep> InspectionSteps { get; } = new Dictionary<InspectionDefectType, IInspectionStep>();

        public override IDefectStreamInfo BlobData => m_BlobData;

        /// <summary>
        /// The result mask of the repeat at the inspection's subsampling, a view of the service's
        /// result-mask ring buffer (rows divided by the vertical subsampling).
        /// </summary>
        public ExclusiveNativeBuffer SubSampledResultMask
        {
            get
            {
                if (m_SubsampledResultMask == null)
                {
                    var settings = RegisteredRepeat.RepeatSettings[JalbeNix.ServiceRegistry.SettingsType.InspectionSettings] as IInspectionSettings;
                    m_SubsampledResultMask = InspectionService.ResultMaskRingBuffer.CreateBasedSnapshot(
                        RegisteredRepeat.Snapshot.TopLine / settings.SubsamplingVertical,
                        RegisteredRepeat.Snapshot.Height / settings.SubsamplingVertical);
                }
                return m_SubsampledResultMask;
            }
        }

        /// <summary>
        /// The result mask at snapshot resolution; only built for defective results. Without
        /// subsampling it is the subsampled mask itself.
        /// </summary>
        public ExclusiveNativeBuffer UpsampledResultMask
        {
            get
            {
                if (m_UpsampledResultMask == null && IsDefective)
                {
                    var settings = RegisteredRepeat.RepeatSettings[JalbeNix.ServiceRegistry.SettingsType.InspectionSettings] as IInspectionSettings;
                    if (settings.SubsamplingIsEnabled)
                    {
                        var result = InspectionService.UpsampledResultMaskRingBuffer.CreateBasedSnapshot(
                            RegisteredRepeat.Snapshot.TopLine, RegisteredRepeat.Snapshot.Height);
                        result.UpsampleNN(SubSampledResultMask, 0, settings.SubsamplingHorizontal, settings.SubsamplingVertical);
                        m_UpsampledResultMask = result;
                    }
                    else
                    {
                        m_UpsampledResultMask = SubSampledResultMask;
                    }
                }
                return m_UpsampledResultMask;
            }
        }

        public override bool IsDefective => DefectType != InspectionDefectType.NoError;

        // The contract asks for both; nothing reads them: an error is a defect found, empty is a
        // repeat that was not inspected.
        public override bool HasError => IsDefective;

        public override bool IsEmpty => !Inspected;

        /// <summary>Defect types are flags and add up.</summary>
        public void AddInspectionDefectType(InspectionDefectType type)
        {
            m_InspectionDefectType |= type;
        }

        /// <summary>Blocks until the blob data is completely written.</summary>
        public override void WaitForAsyncOperationsToBeFinsished()
        {
            m_BlobData?.CompletelyWritten.WaitOne();
        }

        /// <summary>
        /// The defect rectangles of the blobs, then of the barcode, number recognition, colour and
        /// measurement results that failed; read anew on each enumeration.
        /// </summary>
        public override IEnumerable<TypedInspectionRect> TypedDefectAreas
        {
            get
            {
                if (m_BlobData?.DefectAreas != null)
                {
                    foreach (var defect in m_BlobData.DefectAreas)
                    {
                        yield return new TypedInspectionRect
                        {
                            Rect = defect.EnhancedRect,
                            DefectType = InspectionDefectType.Blob | (defect.HasData ? InspectionDefectType.NoError : InspectionDefectType.UnavailableData),
                            SubType = (uint)defect.Header.DefectFlags,
                            LaneImageMask = defect.Header.LaneImageMask
                        };
                    }
                }
                if (Features?.Barcode?.Results != null)
                {
                    foreach (var res in Features.Barcode.Results)
                    {
                        if (res.DefectCode != BarcodeDetectionErrorId.NoError)
                        {
                            yield return new TypedInspectionRect { Rect = res.InspectedRect, DefectType = InspectionDefectType.BarcodeError, SubType = (uint)res.DefectCode, LaneImageMask = res.LaneMask };
                        }
                    }
                }
                if (Features?.OCR?.Results != null)
                {
                    foreach (var res in Features.OCR.Results)
                    {
                        if (res.DefectCode != NumberRecognitionErrorId.NoError)
                        {
                            yield return new TypedInspectionRect { Rect = res.InspectedRect, DefectType = InspectionDefectType.NumberRecognitionError, SubType = (uint)res.DefectCode, LaneImageMask = res.LaneMask };
                        }
                    }
                }
                if (Features?.DeltaE?.Results != null)
                {
                    foreach (var res in Features.DeltaE.Results)
                    {
                        if (res.DefectCode != DeltaEDefectType.NoError)
                        {
                            yield return new TypedInspectionRect { Rect = res.InspectedRect, DefectType = InspectionDefectType.DeltaEError, SubType = (uint)res.DefectCode, LaneImageMask = res.LaneMask };
                        }
                    }
                }
                if (Features?.Measurement?.Results != null)
                {
                    foreach (var res in Features.Measurement.Results)
                    {
                        if (res.MeasurementError != MeasurementFailure.NoError)
                        {
                            foreach (var rect in res.InspectedRects)
                            {
                                yield return new TypedInspectionRect { Rect = rect, DefectType = InspectionDefectType.MeasurementError, SubType = (uint)res.MeasurementError, LaneImageMask = res.LaneMask };
                            }
                        }
                    }
                }
            }
        }

        public override ILaneImageDefectMatrix DefectMatrix => m_DefectMatrix;

        /// <summary>Setting the features rebuilds the defect matrix.</summary>
        public override IFeatureInspectionResults Features
        {
            get => m_Features;
            set
            {
                m_Features = value;
                UpdateDefectMatrix();
            }
        }

        public FlagedMasks<nqDefectBlobFlags> BlobDefectFlags
        {
            get => m_BlobDefectFlags;
            set
            {
                m_BlobDefectFlags = value;
                UpdateDefectMatrix();
            }
        }

        /// <summary>The matrix is replaced, not changed, so one read earlier keeps its masks.</summary>
        private void UpdateDefectMatrix()
        {
            m_DefectMatrix = new LaneImageDefectMatrix
            {
                Barcode = m_Features.Barcode?.DefectMask ?? FlagedMasks<BarcodeDetectionErrorId>.Empty,
                DeltaE = m_Features.DeltaE?.DefectMask ?? FlagedMasks<DeltaEDefectType>.Empty,
                Measurement = m_Features.Measurement?.DefectMask ?? FlagedMasks<MeasurementFailure>.Empty,
                NumberRecognition = m_Features.OCR?.DefectMask ?? FlagedMasks<NumberRecognitionErrorId>.Empty,
                Inspection = m_BlobDefectFlags
            };
        }

        /// <summary>The defect types of the features and those the inspection added.</summary>
        public override InspectionDefectType DefectType => m_Features.DefectTypes | m_InspectionDefectType;
    }
}
