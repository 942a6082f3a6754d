/*
 * IRecorder that appends each image's raw pixel bytes to one file opened in StandBy. Stop deletes
 * the file if nothing was written. Otherwise it sets every fourth byte to 0xff and replaces the
 * temp marker in the name with a metadata string built from sizes, counts and settings. The
 * distortion service then saves calibration data for the renamed file.
 */
using System;
using System.Drawing;
using System.IO;
using AuxiliaryFunctions.IO;
using AuxiliaryFunctions.Simulation;
using Microsoft.Win32.SafeHandles;
using Brilato.Core.ImageProcessing;
using Brilato.Core.InspectionConfig;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeInterop;
using TubeSystem.Workflow;
using Image = Brilato.Core.ImageProcessing.Image;

namespace Brilato.Core.Film
{
    internal class RawFilmRecorder : IRecorder
    {
        private const string tempMarker = "_temp_";

        static IRollSettings RollSettings => ServiceExtensions.Settings[SettingsType.Tube] as IRollSettings;
        // Read through its contract: the settings class cannot be built under Mono (its set subscribes through WPF's WeakEventManager).
        static IScanModeInspectionSetting ScanModeInspectionSettings => ServiceExtensions.Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting;
        static IOrderService OrderService => ServiceExtensions.Services[ServiceType.OrderService] as IOrderService;
        static IDistortionService DistortionService => ServiceExtensions.Services[ServiceType.Distortion] as IDistortionService;

        /// <summary>
        /// The ID is ArticleID_OrderID, else ArticleID, else the display job name. Without any ID,
        /// the name has no prefix.
        /// </summary>
        private static string FileName
        {
            get
            {
                string id = StorageService.CurrentDisplayJobName;
                var rollTicket = OrderService.CurrentRollTicket;

                if (rollTicket?.ArticleID is string article && (!String.IsNullOrWhiteSpace(article)))
                {
                    if (!string.IsNullOrWhiteSpace(rollTicket.OrderID))
                    {
                        id = $"{rollTicket.ArticleID}_{rollTicket.OrderID}";
                    }
                    else
                    {
                        id = $"{rollTicket.ArticleID}";
                    }
                }

                if (String.IsNullOrWhiteSpace(id))
                {
                    // if no name available the jobname is "RawFilm"
                    // then we get: "RawFilm(_temp_)_2019-04-15_11-30-00.raw"
                    return Path.Combine(Directories.PathRecordings, $"RawFilm({tempMarker})_{FilmMaker.TimeStamp}.raw");
                }

                return Path.Combine(Directories.PathRecordings, $"{id}_RawFilm({tempMarker})_{FilmMaker.TimeStamp}.raw");
            }
        }


        static IStorageService StorageService => ServiceExtensions.Services[ServiceType.StorageService] as IStorageService;
        /// <summary>
        /// Resolved once when the type initializes, unlike the properties above, which look up the
        /// setting on each access.
        /// </summary>
        static IStripeCameraSettings StripeCameraSettings = ServiceExtensions.Settings[SettingsType.StripeCamera] as IStripeCameraSettings;

        private SafeFileHandle m_fileHandle;
        private string m_currentFileName;
        private int m_counter;
        private int m_filmRows;
        private Size m_imageSize;

        /// <summary>
        /// Writes rows × columns × bytes per pixel, e.g. 1000 × 2048 × 4 = 8,192,000 bytes. Row
        /// totals go into the metadata height.
        /// </summary>
        public void Record(Image image)
        {
            m_filmRows += image.Height;
            var buffer = image.ToBuffer();
            // What the WriteToStream extension of nqExclusiveNativeBufferFileExtension (not in the build) writes.
            Kernel32.WriteFile(m_fileHandle.DangerousGetHandle(), buffer.MemoryPtr, (uint)(buffer.RowsInUse * buffer.ColumnsInUse * buffer.BytesPerPixel), out _, IntPtr.Zero);
            buffer.Dispose();
            m_counter++;
        }

        public void StandBy(Size imageSize)
        {
            m_filmRows = 0;
            m_imageSize = imageSize;
            m_currentFileName = FileName;

            // CreateAlways truncates a file of the same name. Share mode 0 keeps it exclusive
            // while open.
            m_fileHandle = Kernel32.CreateFile(m_currentFileName,
                                               Kernel32.EFileAccess.GenericWrite,
                                               0,
                                               IntPtr.Zero,
                                               Kernel32.ECreationDisposition.CreateAlways,
                                               Kernel32.EFileAttributes.Normal,
                                               IntPtr.Zero);
        }

        public void Stop()
        {
            // Closed first, since the exclusive handle would block the delete, read and rename
            // below.
            m_fileHandle.Dispose();

            if (m_counter < 1)
            {
                if (File.Exists(m_currentFileName))
                {
                    File.Delete(m_currentFileName);
                }
            }
            else
            {
                WriteAlphaToRawFile(m_currentFileName);

                var metaDataString = FileNameParser.BuildMetaDataString(new MetaData
                {
                    Width = m_imageSize.Width,
                    TotalHeight = m_filmRows,
                    Height = m_imageSize.Height,
                    Count = m_counter,
                    NumberOfUsedPixel = ScanModeInspectionSettings.StripeWidthTotalNumberOfUsedPixels,
                    RepeatLength = RollSettings.PhysicalRepeatHeight_mm,
                    CameraResolution = ScanModeInspectionSettings.StripeCameraResolution_mm,
                    HeightCompensation = ScanModeInspectionSettings.HeightCompensationFactor
                });

                // For example "Job_RawFilm(_temp_)_…" becomes "Job_RawFilm(<metadata>)_…", so the
                // file's metadata can be read back from its name.
                string name = m_currentFileName.Replace(tempMarker, metaDataString);

                File.Move(m_currentFileName, name);

                DistortionService.SaveFilmCalibrationData(name);
            }

            // Counter is reset here; the row total is reset in StandBy.
            m_currentFileName = "";
            m_counter = 0;
        }

        /// <summary>
        /// Treats the file as 4-byte pixels and overwrites the fourth byte of each, starting at
        /// index 3. The whole file is held in memory.
        /// </summary>
        private static void WriteAlphaToRawFile(string rawFile, byte alpha = 0xff)
        {
            var bytes = File.ReadAllBytes(rawFile);

            for (int i = 3; i < bytes.Length; i += 4)
            {
                bytes[i] = alpha;
            }

            File.WriteAllBytes(rawFile, bytes);
        }
    }
}
