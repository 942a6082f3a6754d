namespace JalbeNix.ServiceRegistry
{
    using System;

    /// <summary>
    /// The store level (job, system, order, roll) a settings class is loaded from and saved to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class StoreInAttribute : Attribute
    {
        public StoreInAttribute(StoreIn storeIn)
        {
            StoreIn = storeIn;
        }

        public StoreIn StoreIn { get; }
    }
}
