namespace AdbHelper
{
    using System;

    /// <summary>
    /// Only for readibility, won't do any compile-time checks.
    /// </summary>
    class AssemblyInfoAttribute : Attribute
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public AssemblyInfoAttribute(string str)
        {
        }
    }
}
