/*
 * Registers itself as the serial number service and, once initialized, holds a system ID and the
 * serial numbers and models of the attached cameras. Initialize reads the device list through the
 * vision device loader from the service registry. It keeps only cameras whose serial, after one
 * known prefix is removed, parses to a positive number, and then sorts them numerically. Model
 * lookups answer from the stored map, while sensor size is requested from the loader directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using NLog;
using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.Data;
using Brilato.Licensing;
using TubeContracts.Infrastructure;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core.Services.SerialNumbers
{
    public class SerialNumberService : ISerialNumberService
    {
        static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        static IDeviceLoader CameraService => ServiceExtensions.Services[ServiceType.Vision_DeviceLoader] as IDeviceLoader;

        /// <summary>
        /// Maps the full, prefixed serial number to the camera model, and is filled in step with
        /// the serial list below.
        /// </summary>
        private Dictionary<string, string> m_CameraModels = new Dictionary<string, string>();
        private List<string> m_cameraSerialNumbers = new List<string>();

        public SerialNumberService()
        {
            this.Register();
        }

        public string[] CameraSerialNumbers => this.m_cameraSerialNumbers.ToArray();

        public string SystemID { get; private set; }

        public bool Initialized { get; private set; }

        public ServiceType ServiceType => ServiceType.SerialNumbers_SerialNumberService;

        public string TeamViewerID => CrashDiagnostic.TeamViewerID;

        /// <summary>
        /// Without a device loader the method returns early, and Initialized stays false.
        /// </summary>
        public void Initialize()
        {
            if (CameraService == null)
                return;

            SystemID = nqCpuID.SystemID;
            FillCameraSerialNumbers();


            this.Initialized = true;
        }

        private void FillCameraSerialNumbers()
        {
            var cameraInfos = CameraService.GetAttachedDevices().Select(s => new { SerialNumber = s.SerialNumber, Model = s.Model });

            foreach (var camera in cameraInfos)
            {
                string serialNumber = camera.SerialNumber;

                // At most one prefix is stripped, and only for the parse check; the stored entries
                // keep the original text.
                if (serialNumber.StartsWith(CameraSpecific.SerialNumberPrefixes["bluefox"], System.StringComparison.OrdinalIgnoreCase))
                    serialNumber = serialNumber.Replace(CameraSpecific.SerialNumberPrefixes["bluefox"], "");

                else if (serialNumber.StartsWith(CameraSpecific.SerialNumberPrefixes["cougar"], System.StringComparison.OrdinalIgnoreCase))
                    serialNumber = serialNumber.Replace(CameraSpecific.SerialNumberPrefixes["cougar"], "");

                // A stripped serial of 0 or a negative number is logged and skipped, and text such
                // as 12A fails to parse and is also logged. A second camera with the same serial
                // makes Dictionary.Add throw.
                if (long.TryParse(serialNumber, out long longSerialNumber))
                {
                    if (longSerialNumber > 0)
                    {
                        this.m_cameraSerialNumbers.Add(camera.SerialNumber);
                        this.m_CameraModels.Add(camera.SerialNumber, camera.Model);
                    }
                    else
                        logger.Warn("ignored camera with serialnumber <= 0: sn: {0} (model {1})", camera.SerialNumber, camera.Model);

                }
                else
                    logger.Warn("found camera with unparseable serialnumber {0} (model {1}).", camera.SerialNumber, camera.Model);
            }

            // Sorts by numeric value rather than text, so 9 comes before 10; every known prefix is
            // removed before each value is parsed.
            m_cameraSerialNumbers.Sort((x, y) => Int64.Parse(RemoveSerialNumberPrefixes(x)).CompareTo(Int64.Parse(RemoveSerialNumberPrefixes(y))));

        }

        public string GetCameraModel(string serialNumber)
        {
            if (m_CameraModels.ContainsKey(serialNumber))
            {
                return m_CameraModels[serialNumber];
            }

            else
            {
                logger.Warn("query for unknown camera serialnumber {0} returning empty string", serialNumber);
                return "";
            }
        }

        public bool IsStripeCamera(string serialNumber)
        {
            // A camera counts as a stripe camera unless its recorded model is the literal below.
            // An unknown serial yields an empty model and therefore false.
            if (string.IsNullOrWhiteSpace(GetCameraModel(serialNumber)))
            {
                logger.Warn("unknown camera returning 'false'", serialNumber);
                return false;
            }
            else
            {
                return !m_CameraModels[serialNumber].Equals("UI125xLE-C");
            }
        }


        public Size GetSensorDimensions(string serialNumber)
        {
            return CameraService.GetSensorSize(serialNumber);
        }

        internal static string RemoveSerialNumberPrefixes(string s)
        {
            // Every known prefix is replaced wherever it occurs, not only at the start of the
            // string.
            CameraSpecific.SerialNumberPrefixes.Values.ToList().ForEach(x => s = s.Replace(x, ""));
            return s;
        }
    }
}
