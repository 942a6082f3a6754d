/*
 * Bit values for storing a member as system or as user, with zero for neither.
 */
namespace TubeContracts.Serialization
{
    public enum MemberSerializationOptions
    {
        DontCare = 0,

        MemberStoreAsSystem = 1 << 0,

        MemberStoreAsUser = 1 << 1
    }
}
