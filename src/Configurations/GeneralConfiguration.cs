namespace BusinessLayer.Configurations
{
    /// <summary>
    /// Settings of the program that hosts the library.
    /// </summary>
    public static class GeneralConfiguration
    {
        /// <summary>
        /// True when the host captures for the SysTracer, which keeps the snapshot files.
        /// </summary>
        public static bool IsSysTracer { get; set; }

        /// <summary>
        /// The profile .inf file that a snapshot may leave; removed with the snapshots.
        /// </summary>
        public static string InfFileLocation { get; set; }
    }
}
