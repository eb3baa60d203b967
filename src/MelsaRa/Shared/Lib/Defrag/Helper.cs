using MelsaRa.Defrag.Client;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Defrag
{
    public static class Helper
    {
        /// <summary>
        /// True when running in the Windows preinstallation environment, which marks itself with
        /// the MiniNT key.
        /// </summary>
        public static bool AmIPE()
        {
            try
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT");
                return key != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A partition without a drive letter that holds the system's boot files: a FAT (EFI)
        /// partition, or one named as the system-reserved or recovery partition.
        /// </summary>
        public static bool IsHiddenSystemPartition(MsgDrive drive)
        {
            return drive.cDosDriveLetter == '\0'
                && (drive.FileSystemName.StartsWith("FAT", StringComparison.OrdinalIgnoreCase)
                    || drive.VolumeName.Equals("System Reserved", StringComparison.OrdinalIgnoreCase)
                    || drive.VolumeName.Equals("Recovery", StringComparison.OrdinalIgnoreCase));
        }
    }
}
