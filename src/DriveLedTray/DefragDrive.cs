using OOD.V23_0.DefragSocketClient;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Drive = OOD.V23_0.DefragSocketClient.Drive;

namespace DriveLedTray
{
    /// <summary>
    /// Wraps one service-side drive record for display and reports changes through
    /// INotifyPropertyChanged; two instances count as equal when their volume serial numbers match.
    /// </summary>
    public class DefragDrive : INotifyPropertyChanged, IEquatable<DefragDrive>, IComparable<DefragDrive>
    {
        public Drive _srcDrive;
        public object UpdateLock = new object();
        public DefragDrive(Drive src)
        {
            _srcDrive = src;
        }
        /// <summary>
        /// Capacity is clusters times sectors per cluster times bytes per sector, e.g. 1,000,000 ×
        /// 8 × 512 = 4,096,000,000 bytes, which Capacity shows as "3.81 GB".
        /// </summary>
        public ulong CapacityInBytes => TotalNumberOfClusters * SectorsPerCluster * BytesPerSector;
        public ulong FreeInBytes => NumberOfFreeClusters * SectorsPerCluster * BytesPerSector;
        /// <summary>
        /// The raw value is divided by 100, so a reported 250 becomes 2.5.
        /// </summary>
        public double FragmentationInPercent => _srcDrive.msgRunningInfo.fFileFragmentationPercent / 100.0f;
        public string VolumeName => _srcDrive.msgDrive.VolumeName;
        public string DriveLetter => _srcDrive.msgDrive.cDosDriveLetter.ToString();
        public string FileSystem => _srcDrive.msgDrive.FileSystemName;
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
        /// The byte is widened before formatting, so the text is plain digits such as "42".
        /// </summary>
        public string PercentDoneText => Convert.ToUInt16(_srcDrive.msgRunningInfo.bPercentDone).ToString();
        public string? CurrentAction { get; set; }
        public string? Status { get; set; }
        /// <summary>
        /// Swaps in the newest record and recomputes the two text fields under UpdateLock, so
        /// readers taking the same lock never see a new record with old texts.
        /// </summary>
        public void Update(Drive drv)
        {
            lock (UpdateLock)
            {
                _srcDrive = drv;
                // A finished job clears both texts, so the display shows nothing for idle drives.
                if (drv.defragStatus == DefragStatus.COMPLETE)
                {
                    CurrentAction = "";
                    Status = "";
                }
                else
                {
                    // Status is set before the switch so that individual cases can override it.
                    Status = PercentDoneText + "%";
                    switch (drv.defragStatus)
                    {
                        case DefragStatus.COMPLETE:
                            CurrentAction = "";
                            break;
                        case DefragStatus.ANALYSE:
                            CurrentAction = "Analyse";
                            break;
                        case DefragStatus.MANUAL:
                            CurrentAction = "Manuelle Defragmentierung";
                            break;
                        case DefragStatus.MONITOR:
                            CurrentAction = "Hintergrundüberwachung aktiv";
                            // Background monitoring has no meaningful progress, so its percentage
                            // is blanked.
                            Status = "";
                            break;
                        case DefragStatus.FAST:
                            CurrentAction = "Automatische Defragmentierung (Schnell)";
                            break;
                        case DefragStatus.THOROUGH:
                            CurrentAction = "Automatische Defragmentierung (Gründlich)";
                            break;
                        case DefragStatus.COMPLETE_A:
                            CurrentAction = "COMPLETE/Access";
                            break;
                        case DefragStatus.COMPLETE_N:
                            CurrentAction = "COMPLETE/Name";
                            break;
                        case DefragStatus.COMPLETE_W:
                            CurrentAction = "COMPLETE/Modified";
                            break;
                        case DefragStatus.STEALTH:
                            CurrentAction = "STEALTH";
                            break;
                        case DefragStatus.SPACE:
                            CurrentAction = "SPACE";
                            break;
                        case DefragStatus.OPTIMIZE:
                            CurrentAction = "OPTIMIZE";
                            break;
                        case DefragStatus.OPTIMIZE_SPACE:
                            CurrentAction = "OPTIMIZE/Quick";
                            break;
                        case DefragStatus.OPTIMIZE_COMPLETE:
                            CurrentAction = "OPTIMIZE/Complete";
                            break;
                        case DefragStatus.CHKDSK:
                            CurrentAction = "CHKDSK";
                            break;
                        case DefragStatus.TRIM:
                            CurrentAction = "SSD-TRIM";
                            break;
                        case DefragStatus.FREESPACE_CONSOLIDATION:
                            CurrentAction = "Freespace";
                            break;
                        case DefragStatus.THIN_PROVISIONING:
                            CurrentAction = "Thin Provisioning";
                            break;
                        case DefragStatus.DiskCleaner:
                            CurrentAction = "DiskCleaner";
                            break;
                        case DefragStatus.SOLID_COMPLETE_1:
                            CurrentAction = "SOLID/Complete 1/2";
                            break;
                        case DefragStatus.SOLID_COMPLETE_2:
                            CurrentAction = "SOLID/Complete 1/2";
                            break;
                        case DefragStatus.SOLID_SPACE:
                            CurrentAction = "SOLID/Quick";
                            break;
                        default:
                            CurrentAction = "";
                            break;
                    }
                }
                // Only these two properties are raised; bindings to the record-derived values such
                // as Free or FragmentationInPercent get no notification from Update. The events
                // fire while UpdateLock is held, so handlers run inside the lock.
                OnPropertyChanged(nameof(CurrentAction));
                OnPropertyChanged(nameof(Status));
            }
        }
        /// <summary>
        /// Picks the largest binary unit (1024 based) that keeps the value below 1024 and prints
        /// two decimals in the current culture.
        /// </summary>
        private string BeautifySize(ulong size)
        {
            // Values under 1 KB still get two decimals, e.g. 512 becomes "512.00 Byte".
            if (size < 1024)
                return ((float)size / 1).ToString("F2") + " Byte";
            if (size < 1024 * 1024)
                return ((float)size / 1024).ToString("F2") + " KB";
            if (size < 1024 * 1024 * 1024)
                return ((float)size / 1024 / 1024).ToString("F2") + " MB";
            // The UL suffix keeps the multiplication in 64-bit; with plain int literals the
            // product would overflow.
            if (size < 1024UL * 1024 * 1024 * 1024)
                return ((float)size / 1024 / 1024 / 1024).ToString("F2") + " GB";
            if (size < 1024UL * 1024 * 1024 * 1024 * 1024)
                return ((float)size / 1024 / 1024 / 1024 / 1024).ToString("F2") + " TB";
            // Reached for sizes of 1024 TB and above.
            return "Too large";
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        // The CallerMemberName attribute that is applied to the optional propertyName
        // parameter causes the property name of the caller to be substituted as an argument.
        public virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Identity is the volume serial number alone; drive letter and index are not compared.
        /// </summary>
        public bool Equals(DefragDrive? other)
        {
            return other!.SerialNumber == SerialNumber;
        }

        /// <summary>
        /// Returns 0 for drives with the same serial number and -1 for every other pair.
        /// </summary>
        public int CompareTo(DefragDrive? other)
        {
            if (other!.Equals(this))
                return 0;
            return -1;
        }
    }
}
