/*
 * Tests drive rows. ForceDrive finds or creates a drive by name and by volume, drives and folders
 * lead to their files, device-watcher calls and reopening a library change connection state, and
 * network drives are checked again on request. Most checks run inside one Invoke that only
 * collects values into an array, and the whole array is asserted on the test thread. Here is the
 * only real drive every test can rely on. DeviceChanged handlers push "name on/off" strings into a
 * BlockingCollection, which Next reads with a timeout.
 */
namespace Ellemex.Framework.MediaLibrary.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Threading;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts;
    using Xunit;

    public class DriveTests
    {
        // Volumes no drive of this machine matches: a network share and a local disk.
        private const string Remote = "NMDS.Vid.DriveType=drv_remote&NMDS.Vid.RootPath=%2F%2Fserver%2Fshare%2F";
        private const string Unknown = "NMDS.Vid.DriveType=drv_fixed&NMDS.Vid.Format=none&NMDS.Vid.Size=1&NMDS.Vid.VolumeLabel=x";

        // The drive name of the volume holding the test folders ("" for Linux's root file system).
        private static readonly string Here = LibraryPathHelper.GetLocalDriveNamePart(System.IO.Path.GetTempPath());

        [Fact]
        public void ForceDriveFindsByNameThenByVolumeAndRenamesTheDrive()
        {
            var adapter = new TestAdapter(TestHost.NewFolder(), ImportTests.Features);
            try
            {
                var checks = adapter.Invoke(library =>
                {
                    // A second call with the same name returns this same row.
                    var here = library.ForceDrive(Here, true);
                    var results = new object[]
                    {
                        here.IsConnected,
                        library.ForceDrive(Here, true) == here,
                        // The same volume under another name is the same drive, renamed; its
                        // connection state is left as it is.
                        library.ForceDrive("Q:", VolumeDescriptor.TryFromDriveName(Here)) == here && here.DriveName == "Q:" && here.IsConnected,
                        library.FindConnectedDrive("Q:") == here && library.FindConnectedDrive(Here) == null,
                    };
                    // Disconnected and saved while still named Q:. The next ForceDrive(Here, true)
                    // must therefore find it by volume and reconnect it.
                    here.IsConnected = false;
                    library.Save();
                    // Unknown matches no volume here, so R: becomes a second row, and it is
                    // disconnected.
                    var unknown = library.ForceDrive("R:", VolumeDescriptor.Deserialize(Unknown));
                    var drives = library.Entities.Drive.ToList();
                    return results.Concat(new object[]
                    {
                        // Found by its volume, renamed back and connected.
                        library.ForceDrive(Here, true) == here && here.DriveName == Here && here.IsConnected,
                        unknown != here && !unknown.IsConnected,
                        Drive.BestMatch(drives, VolumeDescriptor.Deserialize(Unknown)) == unknown,
                        Drive.BestMatch(drives, VolumeDescriptor.Deserialize(Remote)) == null,
                        library.ForceDrive("Z:", true) == null,
                        library.Entities.Drive.Count(),
                    }).ToArray();
                });
                // Nine checks are true, and the final count is 2 drives: Here and R:.
                Assert.Equal(new object[] { true, true, true, true, true, true, true, true, true, 2 }, checks);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void DrivesFindTheirFoldersAndFoldersTheirFiles()
        {
            var parent = TestHost.NewFolder();
            var child = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(parent, "sub")).FullName;
            var a = TestHost.NewFile(parent, "a.jpg");
            var b = TestHost.NewFile(child, "b.jpg");
            var adapter = new TestAdapter(TestHost.NewFolder(), ImportTests.Features);
            try
            {
                var found = adapter.Invoke(library =>
                {
                    // The two keys are expected in input order, so keys[0] is a and keys[1] is b.
                    var keys = library.AddFiles(new[] { new TestMediaItem(a), new TestMediaItem(b) }).Select(f => f.PKFile).ToList();
                    var drive = library.FindConnectedDrive(Here);
                    var folder = drive.GetFolder(LibraryPathHelper.GetLocalFolderNamePart(parent));
                    return new object[]
                    {
                        folder.GetFile(new Uri(a)).PKFile == keys[0],
                        folder.GetFile(new Uri(b)) == null,
                        drive.GetFolder(LibraryPathHelper.GetLocalFolderNamePart(child)).GetFile(new Uri(b)).PKFile == keys[1],
                        drive.GetFoldersRecursive(folder.FolderName).Count(),
                        drive.GetFolder("/none/") == null,
                    };
                });
                Assert.Equal(new object[] { true, true, true, 2, true }, found);
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void DeviceWatcherEventsDisconnectAndReconnectTheDriveByItsVolume()
        {
            var adapter = new TestAdapter(TestHost.NewFolder(), ImportTests.Features);
            var changes = new BlockingCollection<string>();
            adapter.DeviceChanged += (s, e) => changes.Add(e.Drive.DriveName + (e.Drive.IsConnected ? " on" : " off"));
            try
            {
                // Creates the row for Here before any device change.
                adapter.Invoke(library => library.ForceDrive(Here, true).PKDrive);

                // A name no connected drive has changes nothing and reports nothing.
                adapter.Invoke(library => { library.OnDeviceWatcherDeviceChanged("Q:", true); return true; });
                // Here with true is reported off. Next waits up to its default 15000 ms.
                adapter.Invoke(library => { library.OnDeviceWatcherDeviceChanged(Here, true); return true; });
                Assert.Equal(Here + " off", Next(changes));

                // Back online under its name, the drive is found by its volume even after it was
                // renamed meanwhile.
                adapter.Invoke(library =>
                {
                    // Renamed and saved, so a lookup by the name Here can no longer find the row.
                    library.Entities.Drive.Single().DriveName = "Q:";
                    library.Save();
                    // With false, the row named Q: is found through Here's volume and reported on
                    // under the name Here.
                    library.OnDeviceWatcherDeviceChanged(Here, false);
                    return true;
                });
                Assert.Equal(Here + " on", Next(changes));
                Assert.True(adapter.Invoke(library => library.FindConnectedDrive(Here) != null));
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void OpeningRefreshesDriveStatesOnlyWithDriveManagement()
        {
            var folder = TestHost.NewFolder();
            var adapter = new TestAdapter(folder, ImportTests.Features);
            try
            {
                adapter.Invoke(library =>
                {
                    // This volume, disconnected under another name; an unknown one, connected; and
                    // another unknown fixed one under this volume's name.
                    library.ForceDrive("Q:", VolumeDescriptor.TryFromDriveName(Here)).IsConnected = false;
                    library.ForceDrive("R:", VolumeDescriptor.Deserialize(Unknown)).IsConnected = true;
                    library.ForceDrive(Here, VolumeDescriptor.Deserialize(Unknown.Replace("Size=1", "Size=2")));
                    library.Save();
                    return true;
                });
            }
            finally
            {
                adapter.Close();
            }

            // Reopening the same folder with drive management makes the library refresh the saved
            // drive states.
            adapter = new TestAdapter(folder, ImportTests.Features);
            var updated = new ManualResetEvent(false);
            adapter.DriveStateUpdated += (s, e) => updated.Set();
            try
            {
                // The drive of this volume is found by it, renamed and connected; the unknown one
                // is disconnected; the fixed drive named like this volume takes its volume id.
                Assert.True(adapter.IsLibraryAvailable);
                // The event is awaited first. The states are then polled for up to 10000 ms, and
                // the last read is asserted so a timeout shows the actual states.
                Assert.True(updated.WaitOne(10000));
                Assert.True(adapter.Invoke(library => library.IsDriveStateUpdated));
                string states = null;
                // In key order: Q: renamed to Here and connected, R: disconnected, and the third
                // row, named Here, connected.
                var expected = Here + "True,R:False," + Here + "True";
                SpinWait.SpinUntil(() => (states = adapter.Invoke(library => string.Join(",", library.Entities.Drive.OrderBy(d => d.PKDrive).ToList().Select(d => d.DriveName + d.IsConnected)))) == expected, 10000);
                Assert.Equal(expected, states);
                // The newest row, the fixed drive named like Here, now carries Here's serialised
                // volume.
                Assert.Equal(VolumeDescriptor.TryFromDriveName(Here).Serialize(), adapter.Invoke(library => library.Entities.Drive.OrderByDescending(d => d.PKDrive).First().VolumeId));
            }
            finally
            {
                adapter.Close();
            }

            // Without drive management every drive counts as disconnected. The state is final at
            // once, so it may be reported before a listener is attached: the flag tells.
            adapter = new TestAdapter(folder, LibraryFeatures.FileScanner);
            try
            {
                // SpinUntil's own result is asserted, since no event is awaited here.
                Assert.True(SpinWait.SpinUntil(() => adapter.Invoke(library => library.IsDriveStateUpdated), 10000));
                Assert.Equal(0, adapter.Invoke(library => library.Entities.Drive.Count(d => d.IsConnected)));
            }
            finally
            {
                adapter.Close();
            }
        }

        [Fact]
        public void NetworkDrivesAreCheckedAgainOnUpdate()
        {
            var adapter = new TestAdapter(TestHost.NewFolder(), ImportTests.Features);
            var changes = new BlockingCollection<string>();
            adapter.DeviceChanged += (s, e) => changes.Add(e.Drive.DriveName + (e.Drive.IsConnected ? " on" : " off"));
            try
            {
                // share is a row from the library's context, and it is only changed again inside
                // Invoke.
                var share = adapter.Invoke(library => library.ForceDrive("R:", VolumeDescriptor.Deserialize(Remote)));

                // Each update checks the share again, well before the timer's next round.
                for (int i = 0; i < 3; i++)
                {
                    adapter.Invoke(library =>
                    {
                        share.IsConnected = true;
                        library.Save();
                        return true;
                    });
                    // Started from the test thread. Each round must report R: off within 5000 ms,
                    // less than Next's default.
                    adapter.BeginUpdateNetworkDrives();
                    Assert.Equal("R: off", Next(changes, 5000));
                }
            }
            finally
            {
                adapter.Close();
            }
        }

        /// <summary>
        /// Waits up to the given milliseconds for one change. On timeout it returns "(none)", so a
        /// failed assertion shows a value instead of throwing.
        /// </summary>
        private static string Next(BlockingCollection<string> changes, int milliseconds = 15000)
        {
            string change;
            return changes.TryTake(out change, milliseconds) ? change : "(none)";
        }
    }
}
