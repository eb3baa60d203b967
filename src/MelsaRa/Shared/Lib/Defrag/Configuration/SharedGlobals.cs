namespace MelsaRa.Shared.Lib.Defrag.Configuration
{
    public static class SharedGlobals
    {
        public const string ProductNameLong = "ALRITRA Defrag Professional";
        public const string HomePageURI = "https://www.alritra.com/";
        public const string IntensiveOptimize = "IntensiveOptimize";
        public const string DiskCleaner = "DiskCleaner";
        public const string DriveLED = "DriveLED";
        /// <summary>
        /// This is static readonly, not const, because C# allows no Guid constants.
        /// </summary>
        public static readonly Guid TrayAppSingleInstanceGuid = new Guid("6f1d2c0e-5b8a-4f47-9a53-2d7c3e8b91a4");
    }
}
