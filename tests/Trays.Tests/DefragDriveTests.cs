/*
 * Tests DefragDrive, the wrapper around a client Drive. They cover identity and sort order by
 * volume serial number, the action flags read from the drive's run state and defrag status, and
 * the fallbacks DisplayName uses. Each test works on a Drive built by NewDrive and changes its
 * fields in place, which DefragDrive then reads.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using MelsaRa.Defrag.Client;
using MelsaRa.Defrag.Lib.Logic;
using Xunit;

namespace Trays.Tests
{
    public class DefragDriveTests
    {
        public DefragDriveTests()
        {
            // xUnit builds a new instance for each test, so the invariant culture is set on the
            // running thread before every test and the compared texts do not depend on the
            // machine's culture.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
        }

        private static Drive NewDrive(uint serial = 7, char letter = 'C')
        {
            Drive drv = new Drive();
            drv.msgDrive.dwVolumeSerialNumber = serial;
            drv.msgDrive.cDosDriveLetter = letter;
            drv.msgDrive.VolumeName = "System";
            return drv;
        }

        [Fact]
        public void Drives_AreTheSameByVolumeSerialNumberAlone_AndSortByIt()
        {
            DefragDrive c = new DefragDrive(NewDrive(serial: 7, letter: 'C'));
            DefragDrive sameVolume = new DefragDrive(NewDrive(serial: 7, letter: 'E'));
            Drive other = NewDrive(serial: 8);

            // The letters differ, but Equals and CompareTo look only at the serial: 7 against 7
            // gives equal and 0.
            Assert.True(c.Equals(sameVolume));
            Assert.Equal(0, c.CompareTo(sameVolume));
            // Serial 7 against serial 8 gives -1.
            Assert.Equal(-1, c.CompareTo(new DefragDrive(other)));
            // CompareTo also takes a bare Drive and compares it by serial in the same way.
            Assert.Equal(0, c.CompareTo(NewDrive(serial: 7, letter: 'F')));
            Assert.Equal(-1, c.CompareTo(other));

            List<DefragDrive> drives = new List<DefragDrive> { new DefragDrive(other), c };
            // Sort uses the same comparison, so serial 7 ends up ahead of serial 8.
            drives.Sort();
            Assert.Equal(new uint[] { 7, 8 }, drives.Select(d => d.SerialNumber));
        }

        [Fact]
        public void ActionState_TellsRunningQueuedAndPaused()
        {
            Drive drv = NewDrive();
            DefragDrive drive = new DefragDrive(drv);
            Assert.False(drive.IsActionRunning);

            // A queued action already counts as running.
            drv.driveState.State = DriveState.RunState.Queued;
            Assert.True(drive.IsActionRunning && drive.IsActionQueued);

            drv.driveState.State = DriveState.RunState.Running;
            // Running with Paused set gives running and paused, and no longer queued.
            drv.driveState.Paused = true;
            Assert.True(drive.IsActionRunning && drive.IsPaused && !drive.IsActionQueued);

            // The background-optimizing status counts as background monitoring, and ActionName
            // maps the statuses to display texts.
            drv.defragStatus = DefragStatus.DEFRAGSTATUS_BackgroundOptimizing;
            Assert.True(drive.IsBackgroundMonitoring);
            Assert.Equal("Background monitoring", DefragDrive.ActionName(drive.ActionStatus));
            Assert.Equal("Stealth defrag", DefragDrive.ActionName(DefragStatus.DEFRAGSTATUS_Stealth));
        }

        [Fact]
        public void DisplayName_UsesTheLetterWhenThereIsOne_ElseTheVolumeNameOrSerial()
        {
            Assert.Equal("System (C:)", new DefragDrive(NewDrive()).DisplayName);
            // '\0' means no drive letter, so the volume name is shown without a letter.
            DefragDrive noLetter = new DefragDrive(NewDrive(serial: 0xBEEF, letter: '\0'));
            Assert.False(noLetter.HasDriveLetter);
            Assert.Equal("System", noLetter.DisplayName);
            // _srcDrive is the Drive the wrapper was built on, so emptying its volume name here
            // changes DisplayName.
            noLetter._srcDrive.msgDrive.VolumeName = "";
            // With neither a letter nor a name, the serial 0xBEEF is shown as eight uppercase hex
            // digits.
            Assert.Equal("0000BEEF", noLetter.DisplayName);
        }
    }
}
