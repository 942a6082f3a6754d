/*
 * Gives a registered repeat its snapshot buffer, feature map and reference image. TopLine, Length
 * and LastLine are derived from the snapshot's row state, so Snapshot must be assigned before any
 * of them is read. The IRegisteredRepeat members forward to the base class.
 */
using Native;
using JalbeNix.ServiceRegistry;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;

namespace Brilato.Core
{
    public class SnapshotRegisteredRepeat : RegisteredRepeat, IRegisteredRepeat
    {
        public ExclusiveNativeSnapshotBuffer Snapshot;
        public ExclusiveNativeBuffer FeatureMap;

        public IExclusiveNativeBuffer ReferenceImage;

        public override long LastLine
        {
            get
            {
                return this.Line + this.Snapshot.RowsInUse;
            }
        }

        public override long TopLine
        {
            get
            {
                return this.Snapshot.TopLine;
            }
        }

        public override int Length
        {
            get
            {
                // Follows the rows in use, not the allocated height, so it grows as the snapshot
                // fills.
                return this.Snapshot.RowsInUse;
            }
        }

        // The contract reads the fields of the base as properties.
        int IRegisteredRepeat.RepeatIndex => RepeatIndex;
        long IRegisteredRepeat.Line => Line;
        bool IRegisteredRepeat.IsProcessible => IsProcessible;
        bool IRegisteredRepeat.XRegistered => XRegistered;
        bool IRegisteredRepeat.YRegistered => YRegistered;
        double IRegisteredRepeat.Precision => Precision;
        TubeContracts.Structs.sRegistration IRegisteredRepeat.RegistrationInfo => RegistrationInfo;
        /// <summary>
        /// Returns the concrete public fields typed as the contract interfaces.
        /// </summary>
        IExclusiveNativeSnapshotBuffer IRegisteredRepeat.Snapshot => Snapshot;
        IExclusiveNativeBuffer IRegisteredRepeat.FeatureMap => FeatureMap;
    }
}
