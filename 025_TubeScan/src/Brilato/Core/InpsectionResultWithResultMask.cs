/*
 * Wraps an inspection result with a native result mask and blob stream data, and reports the blob
 * defects and failed feature checks as typed rectangles. Assigning Features or BlobDefectFlags
 * rebuilds the lane/image defect matrix from the feature defect masks and the blob flags. The
 * matrix therefore matches whichever of the two was set last. DefectType merges the features' own
 * defect types with the types added through AddInspectionDefectType. Features and the matrix start
 * as shared null-object instances until real values are assigned.
 */
using System.Collections.Generic;
using System.Drawing;
using Native;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Features;
using TubeContracts.Inspection.Features.Barcode;
using TubeContracts.Inspection.Features.DeltaE;
using TubeContracts.Inspection.Features.Measurement;
using TubeContracts.Inspection.Features.OCR;
using TubeRecorder;
using TubeUtilities;

namespace Brilato.Core
{
    public class InpsectionResultWithResultMask :InspectionResult
    {
        public ExclusiveNativeBuffer ResultMask;
        public  DefectStreamInfo BlobData;
        /// <summary>
        /// Extra defect type flags that are merged into DefectType; zero means none have been added
        /// yet.
        /// </summary>
        private InspectionDefectType m_inspectionDefectType =0;
        /// <summary>
        /// Starts as the shared null matrix and is replaced by UpdateDefectMatrix whenever Features
        /// or BlobDefectFlags is assigned.
        /// </summary>
        private ILaneImageDefectMatrix m_DefectMatrix = s_NullDefectMatrix;
        private IFeatureInspectionResults m_Features = s_NullFeatures;
        private FlagedMasks<nqDefectBlobFlags> m_BlobDefectFlags =FlagedMasks<nqDefectBlobFlags>.Empty;
        public InpsectionResultWithResultMask()
        {

        }

        /// <summary>
        /// Flags are OR'd in, so calls accumulate, and adding a flag that is already present
        /// changes nothing.
        /// </summary>
        public void AddInspectionDefectType(InspectionDefectType type)
        {
            m_inspectionDefectType |= type;
        }
        /// <summary>
        /// Blocks with no timeout until the blob stream signals that it has been completely
        /// written, and returns at once when there is no BlobData.
        /// </summary>
        public override void WaitForAsyncOperationsToBeFinsished()
        {
           BlobData?.CompletelyWritten.WaitOne();
        }

        /// <summary>
        /// A lazy iterator that reads BlobData and Features again on each enumeration. It yields
        /// blob areas first, then barcode, OCR, DeltaE and measurement failures, in that order.
        /// </summary>
        public override IEnumerable<TypedInspectionRect> TypedDefectAreas
        {
            get
            {
                if (BlobData?.DefectAreas != null)
                {
                    foreach (DefectArea defect in BlobData.DefectAreas)
                    {
                        // Every blob area is yielded, not only the failing ones. It is tagged
                        // StrobeCam, plus MissingData when the area has no data, and its raw
                        // defect flags become the subtype.
                        yield return 
                            new TypedInspectionRect
                            {
                                Rect = defect.EnhancedRect,
                                DefectType = InspectionDefectType.StrobeCam | (defect.HasData ? 0 : InspectionDefectType.MissingData),
                                SubType = (uint) defect.Header.DefectFlags,
                                LaneImageMask = defect.Header.LaneImageMask
                            };
                    }
                }
                // Feature results are yielded only when their defect code is not Ok, and the code
                // is cast to uint as the subtype.
                if (Features?.Barcode?.Results != null)
                {
                    foreach (IBarcodeInspectionResult result in Features.Barcode.Results)
                    {
                        if (result.DefectCode != TubeContracts.Enums.BarcodeDetectionErrorId.Ok)
                        {
                            yield return
                                new TypedInspectionRect
                                {
                                    Rect = result.InspectedRect,
                                    DefectType = InspectionDefectType.Barcode,
                                    SubType = (uint) result.DefectCode,
                                    LaneImageMask = result.LaneMask
                                };
                        }
                    }
                }
                if (Features?.OCR?.Results != null)
                {
                    foreach (INumberRecognitionResult result in Features.OCR.Results)
                    {
                        if (result.DefectCode != TubeContracts.Enums.NumberRecognitionErrorId.Ok)
                        {
                            yield return
                                new TypedInspectionRect
                                {
                                    Rect = result.InspectedRect,
                                    DefectType = InspectionDefectType.NumberRecognition,
                                    SubType = (uint) result.DefectCode,
                                    LaneImageMask = result.LaneMask
                                };
                        }
                    }
                }
                if (Features?.DeltaE?.Results != null)
                {
                    foreach (IDeltaEInspectionResult result in Features.DeltaE.Results)
                    {
                        if (result.DefectCode != TubeContracts.Enums.DeltaEDefectType.Ok)
                        {
                            yield return
                                new TypedInspectionRect
                                {
                                    Rect = result.InspectedRect,
                                    DefectType = InspectionDefectType.Color,
                                    SubType = (uint) result.DefectCode,
                                    LaneImageMask = result.LaneMask
                                };
                        }
                    }
                }
                // A failed measurement yields one rectangle per inspected rect, all with the same
                // error subtype. A failure that has no rects yields nothing.
                if (Features?.Measurement?.Results != null)
                {
                    foreach (IMeasurementResult result in Features.Measurement.Results)
                    {
                        if (result.MeasurementError!= TubeContracts.Enums.MeasurementFailure.none)
                        {
                            foreach (Rectangle rect in result.InspectedRects)
                            {
                                yield return
                                    new TypedInspectionRect
                                    {
                                        Rect = rect,
                                        DefectType = InspectionDefectType.Measurement,
                                        SubType = (uint) result.MeasurementError,
                                        LaneImageMask = result.LaneMask
                                    };
                            }
                        }
                    }
                }
            }
        }
        public override ILaneImageDefectMatrix DefectMatrix { get { return m_DefectMatrix; } }
        /// <summary>
        /// The setter rebuilds the matrix so that DefectMatrix reflects the new feature masks
        /// straight away.
        /// </summary>
        public override IFeatureInspectionResults Features
        {
            get { return m_Features; }
            set
            {
                m_Features = value;
                UpdateDefectMatrix();
            }
        }
        /// <summary>
        /// Like Features, assigning this rebuilds the matrix, here with the new blob flags as its
        /// Inspection part.
        /// </summary>
        public FlagedMasks<nqDefectBlobFlags> BlobDefectFlags
        {
            get { return m_BlobDefectFlags; }
            set
            {
                m_BlobDefectFlags = value;
                UpdateDefectMatrix();
            }
        }
        private void UpdateDefectMatrix()
        {
            // A new matrix object is built each time instead of changing the old one. A reference
            // that DefectMatrix returned earlier keeps the old masks.
            m_DefectMatrix = new LaneImageDefectMatrix
            {
                Barcode = m_Features.Barcode.DefectMask,
                DeltaE = m_Features.DeltaE.DefectMask,
                Measurement = m_Features.Measurement.DefectMask,
                NumberRecognition = m_Features.OCR.DefectMask,
                Inspection = m_BlobDefectFlags,
            };

        }
        /// <summary>
        /// Combines the flags reported by the features with the locally accumulated ones, for
        /// example Barcode from the features plus MissingData added here.
        /// </summary>
        public override InspectionDefectType DefectType
        {
            get { return Features.DefectTypes | m_inspectionDefectType; }
        }
        #region static stuff
        /// <summary>
        /// These static instances are shared by every result that has not yet been given its own
        /// matrix or features.
        /// </summary>
        private static readonly NullLaneImageDefectMatrix s_NullDefectMatrix = new NullLaneImageDefectMatrix();
        private static readonly NullFeatureInspectionResults s_NullFeatures = new NullFeatureInspectionResults();
        #endregion
    }
}
