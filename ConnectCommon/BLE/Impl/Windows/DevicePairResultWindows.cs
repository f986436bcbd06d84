/*
 * Adapts a Windows DevicePairingResult to IDevicePairResult, treating a null result as a pairing
 * attempt that timed out. Status reduces the Windows status to Success, Failure or Timeout, and
 * Reason turns it into a readable message.
 */
using Windows.Devices.Enumeration;
using ConnectCommon.BLE.Interface;

namespace ConnectCommon.BLE.Impl.Windows
{
    class DevicePairResultWindows : IDevicePairResult
    {
        /// <summary>
        /// May be null; both properties read a null here as a timeout, not as a failure.
        /// </summary>
        DevicePairingResult pairingResult;

        public DevicePairResultWindows(DevicePairingResult pairingResult)
        {
            this.pairingResult = pairingResult;
        }

        public PairStatus Status
        {
            get
            {
                // Paired and AlreadyPaired both count as Success, and a null result counts as
                // Timeout. Any other status, for example ConnectionRejected, gives Failure. The
                // null checks must run before the Failure branch, because pairingResult?.Status on
                // a null result is null and would otherwise match neither success status.
                return (pairingResult?.Status == DevicePairingResultStatus.Paired || pairingResult?.Status == DevicePairingResultStatus.AlreadyPaired) ?
                    PairStatus.Success : pairingResult == null ? PairStatus.Timeout : PairStatus.Failure;
            }
        }

        public string Reason
        {
            get {
                if(pairingResult == null) // This implies it timed out
                {
                    return "Pairing process timed out.";
                }
                // Each listed failure status maps to its own message. Statuses not named here,
                // which include Paired and AlreadyPaired, leave the switch and reach the final
                // return.
                switch (pairingResult.Status)
                {
                    case DevicePairingResultStatus.AccessDenied:
                        return "Application does not have the appropriate permissions level to pair.";
                    case DevicePairingResultStatus.AuthenticationFailure:
                        return "Authentication failed.";
                    case DevicePairingResultStatus.AuthenticationNotAllowed:
                        return "Authentication protocol is not supported.";
                    case DevicePairingResultStatus.AuthenticationTimeout:
                        return "Authentication process timed out before completion.";
                    case DevicePairingResultStatus.ConnectionRejected:
                        return "The device rejected the connection.";
                    case DevicePairingResultStatus.Failed:
                        return "Unknown pair failure.";
                    case DevicePairingResultStatus.HardwareFailure:
                        return "Device hardware failure.";
                    case DevicePairingResultStatus.InvalidCeremonyData:
                        return "Ceremony data was incorrect.";
                    case DevicePairingResultStatus.NoSupportedProfiles:
                        return "No network profiles for this device to use.";
                    case DevicePairingResultStatus.NotPaired:
                        return "Device not paired.";
                    case DevicePairingResultStatus.NotReadyToPair:
                        return "Device not ready to be paired.";
                    case DevicePairingResultStatus.OperationAlreadyInProgress:
                        return "Device already attempting to pair or unpair.";
                    case DevicePairingResultStatus.PairingCanceled:
                        return "The pairing action was canceled before completion.";
                    case DevicePairingResultStatus.ProtectionLevelCouldNotBeMet:
                        return "The minimum level of protection is not suporrted by the device or object.";
                    case DevicePairingResultStatus.RejectedByHandler:
                        return "The application handler rejected the pairing.";
                    case DevicePairingResultStatus.RemoteDeviceHasAssociation:
                        return "The remote device already has an association.";
                    case DevicePairingResultStatus.RequiredHandlerNotRegistered:
                        return "The event handler wasn't registered or DevicePairingKinds was not supported.";
                    case DevicePairingResultStatus.TooManyConnections:
                        return "The device indicated it cannot accept any more incoming connections.";
                }
                // Reached for Paired, AlreadyPaired and any status the switch does not list, so a
                // Failure status outside the list would still read "Paired.".
                return "Paired.";
            }
        }
    }
}
