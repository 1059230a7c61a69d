namespace ZkTimeEnterprise
{
    /// <summary>
    /// The user the program works as
    /// </summary>
    public static class UserInfo
    {
        /// <summary>
        /// Whether the program works with full rights, as the automated tasks do
        /// </summary>
        public static bool Root { get; set; }
    }
}
