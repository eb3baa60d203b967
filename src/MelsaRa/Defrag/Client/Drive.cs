using System.Collections.Generic;

namespace MelsaRa.Defrag.Client
{
    /// <summary>
    /// What the agent is doing on a drive.
    /// </summary>
    public enum DefragStatus
    {
        DEFRAGSTATUS_Idle,
        DEFRAGSTATUS_Analysis,
        DEFRAGSTATUS_BackgroundOptimizing,
        DEFRAGSTATUS_AOFastOptimizing,
        DEFRAGSTATUS_AODeepOptimizing,
        DEFRAGSTATUS_DefragAccess,
        DEFRAGSTATUS_DefragName,
        DEFRAGSTATUS_DefragModified,
        DEFRAGSTATUS_Stealth,
        DEFRAGSTATUS_Consolidation,
        DEFRAGSTATUS_Optimizing,
        DEFRAGSTATUS_OptimizeQuick,
        DEFRAGSTATUS_OptimizeComplete,
        DEFRAGSTATUS_APP_ACTION,
        DEFRAGSTATUS_APP_ACTION_CHKDSK,
        DEFRAGSTATUS_APP_ACTION_TRIM,
        DEFRAGSTATUS_APP_ACTION_DC,
        DEFRAGSTATUS_Solid_Phase1,
        DEFRAGSTATUS_Solid_Phase2,
        DEFRAGSTATUS_Solid_Quick,
        Scheduled,
    }

    /// <summary>
    /// The defrag methods a tray can start on a drive.
    /// </summary>
    public enum DefragAction
    {
        ACTIONSTART_COMPLETE_DEFRAG_STEALTH,
        ACTIONSTART_COMPLETE_DEFRAG_SPACE,
        ACTIONSTART_COMPLETE_DEFRAG_SOLID_QUICK,
        ACTIONSTART_COMPLETE_DEFRAG_SOLID,
        ACTIONSTART_COMPLETE_DEFRAG,
        ACTIONSTART_COMPLETE_DEFRAG_MODIFIED,
        ACTIONSTART_COMPLETE_DEFRAG_ACCESS,
    }

    /// <summary>
    /// The volume as the agent describes it.
    /// </summary>
    public class MsgDrive
    {
        public char cDosDriveLetter;
        public string VolumeName = "";
        public string FileSystemName = "";
        public bool bIsNonRotational;
        public bool bIsRecurringDefragmentationEnabled;
        public uint dwVolumeSerialNumber;
        public ulong ullTotalNumberOfClusters;
        public ulong ullNumberOfFreeClusters;
        public uint dwSectorsPerCluster;
        public uint dwBytesPerSector;
    }

    /// <summary>
    /// Progress of the drive's current action.
    /// </summary>
    public class MsgRunningInfo
    {
        public byte bPercentDone;
        public float fFileFragmentationPercent;
    }

    public class DriveState
    {
        public enum RunState
        {
            Ready,
            Running,
            Queued,
        }

        public bool Paused;
        public RunState State;
    }

    /// <summary>
    /// One drive of the agent; the client keeps one object per drive and updates it in place.
    /// </summary>
    public class Drive
    {
        public int DriveIndex;
        public MsgDrive msgDrive = new MsgDrive();
        public MsgRunningInfo msgRunningInfo = new MsgRunningInfo();
        public DefragStatus defragStatus;
        public DriveState driveState = new DriveState();
    }

    public class DriveList
    {
        private readonly List<Drive> drives;

        public DriveList(List<Drive> drives)
        {
            this.drives = drives;
        }

        public int Count => drives.Count;

        /// <summary>
        /// The drive at a position of the list, null outside it.
        /// </summary>
        public Drive? GetDriveByIndex(int index)
        {
            return index >= 0 && index < drives.Count ? drives[index] : null;
        }

        internal Drive? Find(int driveIndex)
        {
            return drives.Find(d => d.DriveIndex == driveIndex);
        }

        internal IEnumerable<Drive> All => drives;
    }

    /// <summary>
    /// Reports lines from the agent that the client cannot read; such a line is skipped.
    /// </summary>
    public static class ProtocolDiagnostics
    {
        public static event Action<string>? ProtocolError;

        internal static void Report(string message)
        {
            ProtocolError?.Invoke(message);
        }
    }
}
