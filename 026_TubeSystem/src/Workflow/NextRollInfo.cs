/*
 * Holds a roll's ID, description and inspection machine name as public string fields, which start
 * empty and can be cleared back to empty for reuse.
 */
namespace TubeSystem.Workflow
{
    public class NextRollInfo
    {
        #region Public Fields

        public string RollID;
        public string RollDescription;
        public string InspectionMachineName;

        #endregion Public Fields

        #region Public Constructors

        public NextRollInfo()
        {
            // Calling Reset here means the fields start as string.Empty rather than null.
            Reset();
        }

        #endregion Public Constructors

        #region Public Methods

        public void Reset()
        {
            RollID = RollDescription = InspectionMachineName = string.Empty;
        }

        #endregion Public Methods
    }
}
