namespace AuxiliaryFunctions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Copies the public properties of source that target can write (Reflection.AssignFromOther).
        /// </summary>
        public static void AssignFromOther(this object source, object target)
        {
            Reflection.AssignFromOther(source, target);
        }
    }
}
