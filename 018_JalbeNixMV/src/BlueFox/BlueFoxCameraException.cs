/*
 * Builds exception messages from driver results. A raw error code, request result or device state
 * is turned into readable text that names the camera's serial number, and a caller message can be
 * appended on a new line.
 */
#region

using System;
using mv.impact.acquire;

#endregion

namespace JalbeNix.MV.BlueFox
{
    public class BlueFoxCameraException : Exception
    {
        public BlueFoxCameraException(string message, Exception innerException = null) : base(message, innerException)
        {
        }

        public BlueFoxCameraException(int errorCode, string serialNumber, string message) : base(
            GetErrorText(errorCode, serialNumber) + "\n" + message)
        {
        }

        public BlueFoxCameraException(TRequestResult requestResult, string serialNumber, string message) : base(
            GetErrorText(requestResult, serialNumber) + "\n" + message)
        {
        }

        public BlueFoxCameraException(TRequestResult requestResult, string serialNumber) : base(
            GetErrorText(requestResult, serialNumber))
        {
        }

        /// <summary>
        /// If neither driver enum knows the code, the message shows only the number; otherwise the
        /// enum member name follows in parentheses.
        /// </summary>
        public static string GetErrorText(int errorCode, string serialNumber)
        {
            var errorText = ErrorTextFromCode(errorCode);
            return string.IsNullOrEmpty(errorText)
                ? $"Received error code {errorCode} from camera '{serialNumber}'!)"
                : $"Received error code {errorCode} ({errorText}) from camera '{serialNumber}'!)";
        }

        public static string GetErrorText(TRequestResult requestResult, string serialNumber) =>
            $"Received error code {(int)requestResult} ({requestResult}) from camera '{serialNumber}'!)";

        public static string GetErrorText(TDeviceState deviceState, string serialNumber) =>
            $"Received device status error {(int)deviceState} ({deviceState}) for camera '{serialNumber}'!)";

        /// <summary>
        /// Checks TDMR_ERROR first and then TPROPHANDLING_ERROR, so a value defined in both gets
        /// its TDMR_ERROR name. It returns an empty string when neither enum defines the code.
        /// </summary>
        private static string ErrorTextFromCode(int errorCode)
        {
            if (Enum.IsDefined(typeof(TDMR_ERROR), errorCode))
            {
                return ((TDMR_ERROR)errorCode).ToString();
            }

            if (Enum.IsDefined(typeof(TPROPHANDLING_ERROR), errorCode))
            {
                return ((TPROPHANDLING_ERROR)errorCode).ToString();
            }

            return string.Empty;
        }
    }
}
