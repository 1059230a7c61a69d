namespace CommonData.ErrorCodes
{
    /// <summary>
    /// Error passed up from the database drivers: a code and its description. A value type, so a
    /// driver's error path can fill it in without it ever having been set.
    /// </summary>
    public struct ExtendedError
    {
        /// <summary>
        /// Code of the error, as given by the engine, or "-1"
        /// </summary>
        public string Code;

        /// <summary>
        /// Description of the error
        /// </summary>
        public string Description;
    }
}
