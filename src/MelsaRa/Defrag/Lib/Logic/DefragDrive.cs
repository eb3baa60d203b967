/*
 * Wraps a drive record received from the defrag client so a UI can bind to it. All read-only
 * properties read through the current record, and Update swaps in a newer record and recomputes
 * the CurrentAction and Status texts. Update then raises PropertyChanged for those two texts only.
 * Update and Detach share UpdateLock, so a subscriber removed by Detach gets no later notification
 * from an Update. Identity, equality and ordering rest only on the volume serial number, so one
 * drive matches its newer records even after its letter changes.
 */
using MelsaRa.Defrag.Client;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Drive = MelsaRa.Defrag.Client.Drive;
using SharedResources = MelsaRa.Defrag.Shared.Properties.Resources;

namespace MelsaRa.Defrag.Lib.Logic
{
    public class DefragDrive : INotifyPropertyChanged, IEquatable<DefragDrive>, IComparable<DefragDrive>
    {
        /// <summary>
        /// The record every derived property reads. Update replaces it, so values change when a new
        /// record arrives even though they raise no change event.
        /// </summary>
        public Drive _srcDrive;
        /// <summary>
        /// Taken by Update and Detach, so a record swap with its notifications and the removal of
        /// subscribers never interleave.
        /// </summary>
        public object UpdateLock = new object();
        public DefragDrive(Drive src)
        {
            _srcDrive = src;
        }
        /// <summary>
        /// Cluster count times sectors per cluster times bytes per sector, computed in ulong. For
        /// example, 1000 clusters of 8 sectors of 512 bytes give 4,096,000 bytes.
        /// </summary>
        public ulong CapacityInBytes => TotalNumberOfClusters * SectorsPerCluster * BytesPerSector;
        public ulong FreeInBytes => NumberOfFreeClusters * SectorsPerCluster * BytesPerSector;
        /// <summary>
        /// The client value divided by 100, so 25 becomes 0.25.
        /// </summary>
        public double FragmentationInPercent => _srcDrive.msgRunningInfo.fFileFragmentationPercent / 100.0f;
        public string VolumeName => _srcDrive.msgDrive.VolumeName;
        public string DriveLetter => _srcDrive.msgDrive.cDosDriveLetter.ToString();
        public string FileSystem => _srcDrive.msgDrive.FileSystemName;
        /// <summary>
        /// Formatted text of CapacityInBytes. The 4,096,000-byte example becomes "3.91 MB".
        /// </summary>
        public string Capacity => BeautifySize(CapacityInBytes);
        public string Free => BeautifySize(FreeInBytes);
        public string MediaType => _srcDrive.msgDrive.bIsNonRotational ? "SSD" : "HDD";
        public int DriveIndex => _srcDrive.DriveIndex;
        public uint SerialNumber => _srcDrive.msgDrive.dwVolumeSerialNumber;
        public ulong TotalNumberOfClusters => _srcDrive.msgDrive.ullTotalNumberOfClusters;
        public uint SectorsPerCluster => _srcDrive.msgDrive.dwSectorsPerCluster;
        public uint BytesPerSector => _srcDrive.msgDrive.dwBytesPerSector;
        public ulong NumberOfFreeClusters => _srcDrive.msgDrive.ullNumberOfFreeClusters;
        /// <summary>
        /// The percent value is converted to an unsigned 16-bit number, so the text holds its
        /// decimal digits.
        /// </summary>
        public string PercentDoneText => Convert.ToUInt16(_srcDrive.msgRunningInfo.bPercentDone).ToString();
        public string? CurrentAction { get; set; }
        public string? Status { get; set; }
        /// <summary>
        /// Stores the new record, then derives the texts. For an idle drive both are empty.
        /// Otherwise Status is the percent plus "%", so 42 while analysing gives Status "42%" and
        /// CurrentAction "Analyse". Handlers run while UpdateLock is held.
        /// </summary>
        public void Update(Drive drv)
        {
            lock (UpdateLock)
            {
                _srcDrive = drv;
                if (drv.defragStatus == DefragStatus.DEFRAGSTATUS_Idle)
                {
                    CurrentAction = "";
                    Status = "";
                }
                else
                {
                    // Set before the switch so each action shows progress. Background monitoring
                    // overwrites it with an empty text below.
                    Status = PercentDoneText + "%";
                    switch (drv.defragStatus)
                    {
                        case DefragStatus.DEFRAGSTATUS_Idle:
                            CurrentAction = "";
                            break;
                        case DefragStatus.DEFRAGSTATUS_Analysis:
                            CurrentAction = "Analyse";
                            break;
                        case DefragStatus.DEFRAGSTATUS_BackgroundOptimizing:
                            // Background monitoring has no meaningful percent, so its Status is
                            // cleared after being set above.
                            CurrentAction = "Hintergrundüberwachung aktiv";
                            Status = "";
                            break;
                        case DefragStatus.DEFRAGSTATUS_AOFastOptimizing:
                            CurrentAction = "Automatische Defragmentierung (Schnell)";
                            break;
                        case DefragStatus.DEFRAGSTATUS_AODeepOptimizing:
                            CurrentAction = "Automatische Defragmentierung (Gründlich)";
                            break;
                        case DefragStatus.DEFRAGSTATUS_DefragAccess:
                            CurrentAction = "COMPLETE/Access";
                            break;
                        case DefragStatus.DEFRAGSTATUS_DefragName:
                            CurrentAction = "COMPLETE/Name";
                            break;
                        case DefragStatus.DEFRAGSTATUS_DefragModified:
                            CurrentAction = "COMPLETE/Modified";
                            break;
                        case DefragStatus.DEFRAGSTATUS_Stealth:
                            CurrentAction = "STEALTH";
                            break;
                        case DefragStatus.DEFRAGSTATUS_Consolidation:
                            CurrentAction = "SPACE";
                            break;
                        case DefragStatus.DEFRAGSTATUS_Optimizing:
                            CurrentAction = "OPTIMIZE";
                            break;
                        case DefragStatus.DEFRAGSTATUS_OptimizeQuick:
                            CurrentAction = "OPTIMIZE/Quick";
                            break;
                        case DefragStatus.DEFRAGSTATUS_OptimizeComplete:
                            CurrentAction = "OPTIMIZE/Complete";
                            break;
                        case DefragStatus.DEFRAGSTATUS_APP_ACTION_CHKDSK:
                            CurrentAction = "CHKDSK";
                            break;
                        case DefragStatus.DEFRAGSTATUS_APP_ACTION_TRIM:
                            CurrentAction = "SSD-TRIM";
                            break;
                        case DefragStatus.DEFRAGSTATUS_APP_ACTION_DC:
                            CurrentAction = "DiskCleaner";
                            break;
                        case DefragStatus.DEFRAGSTATUS_Solid_Phase1:
                            CurrentAction = "SOLID/Complete 1/2";
                            break;
                        case DefragStatus.DEFRAGSTATUS_Solid_Phase2:
                            CurrentAction = "SOLID/Complete 2/2";
                            break;
                        case DefragStatus.DEFRAGSTATUS_Solid_Quick:
                            CurrentAction = "SOLID/Quick";
                            break;
                        // Statuses without a case here, such as the general app action or
                        // Scheduled, get an empty action text but keep the percent Status.
                        default:
                            CurrentAction = "";
                            break;
                    }
                }
                // Only these two properties are announced. Bindings to sizes, percent or state
                // refresh only when something else triggers them.
                OnPropertyChanged(nameof(CurrentAction));
                OnPropertyChanged(nameof(Status));
            }
        }
        /// <summary>
        /// Picks the largest binary unit under which the value stays below 1024 and prints two
        /// decimals in the current culture. For example, 1536 gives "1.50 KB". Thresholds from 1024
        /// to the fourth power up use 1024UL, because that product overflows int. Values of 1024 to
        /// the fifth power or more return "Too large".
        /// </summary>
        private string BeautifySize(ulong size)
        {
            if (size < 1024)
                return ((float)size / 1).ToString("F2") + " Byte";
            if (size < 1024 * 1024)
                return ((float)size / 1024).ToString("F2") + " KB";
            if (size < 1024 * 1024 * 1024)
                return ((float)size / 1024 / 1024).ToString("F2") + " MB";
            if (size < 1024UL * 1024 * 1024 * 1024)
                return ((float)size / 1024 / 1024 / 1024).ToString("F2") + " GB";
            if (size < 1024UL * 1024 * 1024 * 1024 * 1024)
                return ((float)size / 1024 / 1024 / 1024 / 1024).ToString("F2") + " TB";
            return "Too large";
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        // The CallerMemberName attribute that is applied to the optional propertyName
        // parameter causes the property name of the caller to be substituted as an argument.
        public virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // With no subscribers, or after Detach, nothing is invoked.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Only serial numbers are compared, so two objects for the same volume are equal whatever
        /// their letter or state.
        /// </summary>
        public bool Equals(DefragDrive? other)
        {
            return other!.SerialNumber == SerialNumber;
        }

        /// <summary>
        /// Orders drives by serial number; 0 for drives with the same serial number.
        /// </summary>
        public int CompareTo(DefragDrive? other)
        {
            // Equal serials return 0 here. The next line would give the same result, so ordering
            // stays consistent with Equals.
            if (other!.Equals(this))
                return 0;
            return SerialNumber.CompareTo(other.SerialNumber);
        }

        /// <summary>
        /// Compares with a client drive record: 0 for the same serial number, else -1.
        /// </summary>
        public int CompareTo(Drive other)
        {
            // Never returns a positive value. The result only tells whether a client record
            // belongs to this drive, not an order.
            return other.msgDrive.dwVolumeSerialNumber == SerialNumber ? 0 : -1;
        }

        /// <summary>
        /// Called when the drive leaves the list: drops every PropertyChanged subscriber.
        /// </summary>
        public void Detach()
        {
            lock (UpdateLock)
            {
                // Setting the event field to null removes all handlers at once. It happens under
                // the lock, so it cannot fall between the two notifications of an Update.
                PropertyChanged = null;
            }
        }

        /// <summary>
        /// True while an action runs on the drive or waits in the agent's queue; a paused action
        /// still counts as running.
        /// </summary>
        public bool IsActionRunning => _srcDrive.driveState.State != DriveState.RunState.Ready;
        /// <summary>
        /// A queued drive is also counted by IsActionRunning, since Queued is not Ready.
        /// </summary>
        public bool IsActionQueued => _srcDrive.driveState.State == DriveState.RunState.Queued;
        /// <summary>
        /// Read separately from the run state, so a paused drive is both running and paused.
        /// </summary>
        public bool IsPaused => _srcDrive.driveState.Paused;
        /// <summary>
        /// True while the agent reports background optimizing, the same status for which Update
        /// clears Status.
        /// </summary>
        public bool IsBackgroundMonitoring => ActionStatus == DefragStatus.DEFRAGSTATUS_BackgroundOptimizing;
        public DefragStatus ActionStatus => _srcDrive.defragStatus;
        /// <summary>
        /// The raw percent value, as a number rather than as the text in PercentDoneText.
        /// </summary>
        public int PercentDone => _srcDrive.msgRunningInfo.bPercentDone;
        /// <summary>
        /// A drive without a DOS letter holds a non-letter character, which makes this false and
        /// leaves the letter out of DisplayName.
        /// </summary>
        public bool HasDriveLetter => char.IsLetter(_srcDrive.msgDrive.cDosDriveLetter);
        public string DriveLetterWithColon => DriveLetter + ":";

        /// <summary>
        /// "System (C:)" for a drive with a letter; a drive without one shows its volume name, or
        /// its serial number when it has no name either.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // The serial is printed as eight upper-case hex digits, so 0x1A2B becomes
                // "00001A2B".
                string name = string.IsNullOrEmpty(VolumeName) ? SerialNumber.ToString("X8") : VolumeName;
                return HasDriveLetter ? $"{name} ({DriveLetterWithColon})" : name;
            }
        }

        /// <summary>
        /// The display text of an agent status, from the shared resources.
        /// </summary>
        public static string ActionName(DefragStatus status)
        {
            // Unlike Update's fixed texts, these come from the shared resources, and Scheduled and
            // the general app action get their own entries. Idle and any status not listed map to
            // the idle text.
            return status switch
            {
                DefragStatus.DEFRAGSTATUS_Analysis => SharedResources.Status_Analysis,
                DefragStatus.DEFRAGSTATUS_BackgroundOptimizing => SharedResources.Status_BackgroundOptimizing,
                DefragStatus.DEFRAGSTATUS_AOFastOptimizing => SharedResources.Status_AOFastOptimizing,
                DefragStatus.DEFRAGSTATUS_AODeepOptimizing => SharedResources.Status_AODeepOptimizing,
                DefragStatus.DEFRAGSTATUS_DefragAccess => SharedResources.DefragMethod_COMPLETE_Access,
                DefragStatus.DEFRAGSTATUS_DefragName => SharedResources.DefragMethod_COMPLETE_Name,
                DefragStatus.DEFRAGSTATUS_DefragModified => SharedResources.DefragMethod_COMPLETE_Modified,
                DefragStatus.DEFRAGSTATUS_Stealth => SharedResources.DefragMethod_STEALTH,
                DefragStatus.DEFRAGSTATUS_Consolidation => SharedResources.DefragMethod_SPACE,
                DefragStatus.DEFRAGSTATUS_Optimizing => SharedResources.DefragMethod_OPTIMIZE,
                DefragStatus.DEFRAGSTATUS_OptimizeQuick => SharedResources.DefragMethod_OPTIMIZE_Quick,
                DefragStatus.DEFRAGSTATUS_OptimizeComplete => SharedResources.DefragMethod_OPTIMIZE_Complete,
                DefragStatus.DEFRAGSTATUS_APP_ACTION => SharedResources.Status_AppAction,
                DefragStatus.DEFRAGSTATUS_APP_ACTION_CHKDSK => SharedResources.Tools_CheckDisk,
                DefragStatus.DEFRAGSTATUS_APP_ACTION_TRIM => SharedResources.Tools_SSDTRIM,
                DefragStatus.DEFRAGSTATUS_APP_ACTION_DC => SharedResources.Tools_DiskCleaner,
                DefragStatus.DEFRAGSTATUS_Solid_Phase1 => SharedResources.DefragMethod_SOLID_Phase1,
                DefragStatus.DEFRAGSTATUS_Solid_Phase2 => SharedResources.DefragMethod_SOLID_Phase2,
                DefragStatus.DEFRAGSTATUS_Solid_Quick => SharedResources.DefragMethod_SOLID_Quick,
                DefragStatus.Scheduled => SharedResources.Status_Scheduled,
                _ => SharedResources.Status_Idle,
            };
        }
    }
}
