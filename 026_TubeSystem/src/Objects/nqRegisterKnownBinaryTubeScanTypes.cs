/*
 * Lazily registers the tube scan data types with the shared BinaryTypeDef, pairing each with its
 * own number from 1 to 20, and hands that instance out. Registration runs on the first read of
 * Instance, and runs again only if mInstance is set back to null.
 */
using TubeStorage.Binary;
using TubeSystem.Objects.Bookmarks;

namespace TubeSystem.Objects
{
    public class nqRegisterKnownBinaryTubeScanTypes
    {
        public static BinaryTypeDef mInstance = null;

        public static BinaryTypeDef Instance
        {
            get { mInstance = mInstance ?? GetInstance(); return mInstance; }
        }

        static BinaryTypeDef GetInstance()
        {
            // The registry is the shared BinaryTypeDef.Instance, so mInstance ends up pointing to
            // that same object with these types added.
            BinaryTypeDef btd = BinaryTypeDef.Instance;
            // Element types and their list and array forms each get separate numbers, for example
            // nqListLaneError 12 and nqListLaneError[] 13.
            btd.RegisterType(typeof(DefectsData), 1);
            btd.RegisterType(typeof(nqLaneDisabledStartStop), 2);
            btd.RegisterType(typeof(nqListLaneDisabled), 3);
            btd.RegisterType(typeof(nqListLaneDisabled[]), 4);
            btd.RegisterType(typeof(nqWasteStartStop), 5);
            btd.RegisterType(typeof(nqListLaneWaste), 6);
            btd.RegisterType(typeof(nqListLaneWaste[]), 7);
            btd.RegisterType(typeof(nqDefectBookmarksData), 8);
            btd.RegisterType(typeof(nqOffOn), 9);
            btd.RegisterType(typeof(nqListOffOn), 10);
            btd.RegisterType(typeof(LaneError), 11);
            btd.RegisterType(typeof(nqListLaneError), 12);
            btd.RegisterType(typeof(nqListLaneError[]), 13);
            btd.RegisterType(typeof(DefectWorkflowData), 14);
            btd.RegisterType(typeof(nqListUserWasteZone), 15);
            btd.RegisterType(typeof(nqUserWasteZone), 16);
            btd.RegisterType(typeof(Workflow.NetCounters.LaneNetCountersSupport), 17);
            btd.RegisterType(typeof(Workflow.NetCounters.WebNetCountersSupport), 18);
            btd.RegisterType(typeof(Orders.RollTicket), 19);
            btd.RegisterType(typeof(CustomizableBookmarkList), 20);
            return btd;
        }
    }
}
