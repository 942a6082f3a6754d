/*
 * Holds the result of inspecting one registered repeat. It lazily builds subsampled and upsampled
 * result-mask buffers from ring buffers of a shared inspection service. It merges feature defect
 * types with flags added by hand. It lists defect rectangles from the blob data and from each
 * feature's results. Setting Features or BlobDefectFlags rebuilds the defect matrix from both.
 * UpsampledResultMask reads SubSampledResultMask, and both size themselves from the repeat's
 * inspection settings and snapshot position.
 */
using System.Collections.Generic;
using Native;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Features;
using TubeRecorder;

namespace Brilato.Core
{
    public class InspectionResultWithResultMask : InspectionResult
    {
        /// <summary>
        /// Public and may stay null; both TypedDefectAreas and WaitForAsyncOperationsToBeFinsished
        /// then skip it.
        /// </summary>
        public DefectStreamInfo BlobData;

        public readonly SnapshotRegisteredRepeat RegisteredRepeat;

        /// <summary>
        /// Flags OR-ed in by AddInspectionDefectType and merged with the feature defect types in
        /// DefectType.
        /// </summary>
        InspectionDefectType m_inspectionDefectType;

        /// <summary>
        /// Cached per instance; it stays null until UpsampledResultMask is read while the result is
        /// defective.
        /// </summary>
        ExclusiveNativeBuffer  m_UpsampledResultMask = null;
        ExclusiveNativeBuffer m_SubsampledResultMask = null;
        /// <summary>
        /// Static and not readonly: the first constructor call fills it and every later instance
        /// reuses it.
        /// </summary>
        static InspectionService s_InspectionService;

        /// <summary>
        /// Shared null objects keep Features and DefectMatrix non-null before anything is assigned,
        /// so DefectType and UpdateDefectMatrix can dereference them directly.
        /// </summary>
        static readonly NullLaneImageDefectMatrix s_NullDefectMatrix = new NullLaneImageDefectMatrix();
        static readonly NullFeatureInspectionResults s_NullFeatures = new NullFeatureInspectionResults();

        ILaneImageDefectMatrix m_DefectMatrix = s_NullDefectMatrix;
        IFeatureInspectionResults m_Features = s_NullFeatures;
        FlagedMasks<nqDefectBlobFlags> m_BlobDefectFlags = FlagedMasks<nqDefectBlobFlags>.Empty;

        public InspectionResultWithResultMask(SnapshotRegisteredRepeat repeat)
        {
            // If the registry entry is not an InspectionService, the cast yields null and the next
            // construction looks it up again.
            if(s_InspectionService == null)
            {
                s_InspectionService = ServiceExtensions.Services[ServiceType.Inspection] as InspectionService;
            }

            RegisteredRepeat = repeat;
        }

        #region ResultMask

        public ExclusiveNativeBuffer SubSampledResultMask
        {
            get
            {
                // Built once per instance in subsampled rows, using integer division by
                // SubsamplingVertical. For example, TopLine 1000, Height 400 and factor 4 give a
                // buffer based at row 250 with 100 rows.
                if (m_SubsampledResultMask == null)
                {
                    var settings = RegisteredRepeat.RepeatSettings[SettingsType.InspectionSettings] as IInspectionSettings;

                    this.m_SubsampledResultMask = s_InspectionService.ResultMaskRingBuffer
                        .CreateBasedSnapshot(
                            RegisteredRepeat.Snapshot.TopLine/ settings.SubsamplingVertical,
                            RegisteredRepeat.Snapshot.Height / settings.SubsamplingVertical);
                }

                return m_SubsampledResultMask;
            }
            
        }
        #endregion
        public ExclusiveNativeBuffer UpsampledResultMask
        {
            get
            {
                // A result that is not defective gets no buffer, and null is returned on every
                // read.
                if (m_UpsampledResultMask == null && IsDefective)
                {
                    var settings = RegisteredRepeat.RepeatSettings[SettingsType.InspectionSettings] as IInspectionSettings;

                    // With subsampling on, a full-resolution buffer at the undivided TopLine and
                    // Height is filled from the subsampled mask using both subsampling factors.
                    if (settings.SubsamplingIsEnabled)
                    {
                        var result = s_InspectionService.UpsampledResultMaskRingBuffer
                            .CreateBasedSnapshot(
                                RegisteredRepeat.Snapshot.TopLine,
                                RegisteredRepeat.Snapshot.Height);

                        result.UpsampleNN(SubSampledResultMask, 0, 
                            settings.SubsamplingHorizontal,
                            settings.SubsamplingVertical);

                        m_UpsampledResultMask = result;
                    }
                    else
                    {
                        // Without subsampling, both properties return the same buffer object.
                        m_UpsampledResultMask = SubSampledResultMask;
                    }
                }
                
                return m_UpsampledResultMask;
            }
        }
        #region InspectionResult Members

        public override bool IsDefective
        {
            get
            {
                // Goes through DefectType, so flags from the features and flags added by hand both
                // count.
                return DefectType != InspectionDefectType.NoError;
            }
        }

        public void AddInspectionDefectType(InspectionDefectType type)
        {
            // A bitwise OR accumulates the flags; adding a type twice changes nothing, and there
            // is no way to clear one.
            this.m_inspectionDefectType = this.m_inspectionDefectType |type;
        }
        public override void WaitForAsyncOperationsToBeFinsished()
        {
            if (BlobData != null)
            {
                BlobData.CompletelyWritten.WaitOne();
            }
        }

        public override IEnumerable<TypedInspectionRect> TypedDefectAreas
        {
            get
            {
                // Each blob area is typed Blob, with UnavailableData added when it has no data;
                // its blob defect flags are carried as the SubType.
                if (BlobData?.DefectAreas != null)
                {
                    foreach (var defect in BlobData.DefectAreas)
                    {
                        yield return new TypedInspectionRect()
                        {
                            Rect = defect.EnhancedRect,
                            DefectType = InspectionDefectType.Blob | (defect.HasData ?InspectionDefectType.NoError: InspectionDefectType.UnavailableData),
                            SubType = (uint) defect.Header.DefectFlags,
                            LaneImageMask = defect.Header.LaneImageMask
                        };
                    }
                }
                // The iterator is lazy, so it reads BlobData and Features only when enumerated. It
                // yields blobs first, then barcode, OCR, DeltaE and measurement results, and skips
                // any result whose code is NoError.
                if (Features?.Barcode?.Results != null)
                {
                    foreach (var res in Features.Barcode.Results)
                    {
                        if (res.DefectCode != BarcodeDetectionErrorId.NoError)
                        {
                            yield return new TypedInspectionRect()
                            {
                                Rect = res.InspectedRect,
                                DefectType = InspectionDefectType.BarcodeError,
                                SubType = (uint)res.DefectCode,
                                LaneImageMask = res.LaneMask
                            };
                        }
                    }
                }
                if (Features?.OCR?.Results != null)
                {
                    foreach (var res in Features.OCR.Results)
                    {
                        if (res.DefectCode != NumberRecognitionErrorId.NoError)
                        {
                            yield return new TypedInspectionRect()
                            {
                                Rect = res.InspectedRect,
                                DefectType = InspectionDefectType.NumberRecognitionError,
                                SubType = (uint)res.DefectCode,
                                LaneImageMask = res.LaneMask
                            };
                        }
                    }
                }
                if (Features?.DeltaE?.Results != null)
                {
                    foreach (var res in Features.DeltaE.Results)
                    {
                        if (res.DefectCode != DeltaEDefectType.NoError)
                        {
                            yield return new TypedInspectionRect()
                            {
                                Rect = res.InspectedRect,
                                DefectType = InspectionDefectType.DeltaEError,
                                SubType = (uint)res.DefectCode,
                                LaneImageMask = res.LaneMask
                            };
                        }
                    }
                }
                if (Features?.Measurement?.Results != null)
                {
                    foreach (var res in Features.Measurement.Results)
                    {
                        // A failed measurement yields one rectangle per inspected rect, all with
                        // the same error code and lane mask.
                        if (res.MeasurementError != MeasurementFailure.NoError)
                        {
                            foreach (var rect in res.InspectedRects)
                            {
                                yield return new TypedInspectionRect()
                                {
                                    Rect = rect,
                                    DefectType = InspectionDefectType.MeasurementError,
                                    SubType = (uint)res.MeasurementError,
                                    LaneImageMask = res.LaneMask
                                };
                            }
                        }
                    }
                }
            }
        }

        public override ILaneImageDefectMatrix DefectMatrix
        {
            get { return m_DefectMatrix; }
        }

        public override IFeatureInspectionResults Features
        {
            get { return m_Features; }
            set
            {
                // The matrix is rebuilt from the new features and the current blob flags. Barcode,
                // DeltaE, Measurement and OCR are all dereferenced there, so each must be
                // non-null.
                m_Features = value; UpdateDefectMatrix();
            }
        }

        public FlagedMasks<nqDefectBlobFlags> BlobDefectFlags
        {
            get { return m_BlobDefectFlags; }
            set { m_BlobDefectFlags = value; UpdateDefectMatrix(); }
        }

        /// <summary>
        /// Creates a new matrix object on every call, so a matrix read earlier keeps the old masks.
        /// </summary>
        void UpdateDefectMatrix()
        {
            m_DefectMatrix = new LaneImageDefectMatrix()
            {
                Barcode = m_Features.Barcode.DefectMask,
                DeltaE = m_Features.DeltaE.DefectMask,
                Measurement = m_Features.Measurement.DefectMask,
                NumberRecognition = m_Features.OCR.DefectMask,
                Inspection = m_BlobDefectFlags
            };
        }

        #endregion


        public override InspectionDefectType DefectType
        {
            get 
            {
                // Until Features is set, the null-features object supplies the feature part of
                // this OR.
                return Features.DefectTypes | m_inspectionDefectType; 
            }
        }
    }
}
