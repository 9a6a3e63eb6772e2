/*
 * Exercises AppUpdater.ApplyUpdate end to end on the real test output folder. Each test builds an
 * upd/ folder of zip archives and an updateRoute.txt that lists them, calls ApplyUpdate with a
 * client name, and then inspects the install folder. The tests share that folder, upd/ and the
 * process's current directory, so parallel test runs are turned off for the assembly. A shell
 * script client, Unix file modes and /bin/sleep tie the tests to a Unix host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProcessUpdate.Tests
{
    // ApplyUpdate works on its own folder, the test output folder, so every test lays out upd/ there.
    public class AppUpdaterTests
    {
        private static readonly string Install = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Upd = Path.Combine(Install, "upd");
        // Files left by an earlier run stay in the folder, so each run writes content of its own.
        private static readonly string Run = Guid.NewGuid().ToString();

        private static void WriteZip(string path, params string[] entryNames)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // ZipArchiveMode.Create opens the file with FileMode.CreateNew, so an archive left
            // from an earlier run would make the open throw.
            File.Delete(path);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (string name in entryNames)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    {
                        // Prefixing with Run gives every entry content unique to this run and this
                        // entry.
                        writer.Write(Run + name);
                    }
                }
            }
        }

        [Fact]
        public void UnpacksRoutedArchivesReplacesUpdaterAndStartsClient()
        {
            WriteZip(Path.Combine(Upd, "core.zip"), "core.txt");
            // The archive sits in upd/maps, and its entry is expected under the install folder's
            // maps/, so unpacking keeps the archive's subfolder.
            WriteZip(Path.Combine(Upd, "maps", "m.zip"), "m1.txt");
            File.WriteAllLines(Path.Combine(Upd, "updateRoute.txt"), new[] { "core.zip", "maps/m.zip" });
            File.WriteAllText(Path.Combine(Upd, "UpdaterApp.exe"), Run);
            // A different old content lets the assertion below prove that the file was replaced.
            File.WriteAllText(Path.Combine(Install, "UpdaterApp.exe"), "old updater");
            string client = Path.Combine(Install, "TestClient.exe");
            string started = Path.Combine(Install, "client-started.txt");
            File.Delete(started);
            File.WriteAllText(client, "#!/bin/sh\ntouch \"$(dirname \"$0\")/client-started.txt\"\n");
            File.SetUnixFileMode(client, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            // Started from another folder, as a client may start it: the client is found by the install folder.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            AppUpdater.ApplyUpdate(new[] { "TestClient" });

            Assert.Equal(Run + "core.txt", File.ReadAllText(Path.Combine(Install, "core.txt")));
            Assert.Equal(Run + "m1.txt", File.ReadAllText(Path.Combine(Install, "maps", "m1.txt")));
            Assert.Equal(Run, File.ReadAllText(Path.Combine(Install, "UpdaterApp.exe")));
            Assert.False(Directory.Exists(Upd));
            // The client starts asynchronously, so the test polls for up to 50 × 100 ms = 5 s.
            for (int i = 0; i < 50 && !File.Exists(started); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(started));
        }

        [Fact]
        public void SkipsRouteLinesAndEntriesThatLeaveTheirFolder()
        {
            // BaseDirectory ends with a separator. Without the trim, GetParent of "/a/bin/" would
            // return "/a/bin" itself instead of "/a".
            string outside = Directory.GetParent(Path.GetFullPath(Install).TrimEnd(Path.DirectorySeparatorChar)).FullName;
            WriteZip(Path.Combine(Install, "x.zip"), "x.txt");
            WriteZip(Path.Combine(Upd, "evil.zip"), "../evil.txt", "good.txt");
            File.WriteAllLines(Path.Combine(Upd, "updateRoute.txt"), new[] { "../x.zip", "evil.zip" });
            // This update ships no new UpdaterApp.exe, so the one in place must stay.
            File.WriteAllText(Path.Combine(Install, "UpdaterApp.exe"), Run);
            // Without the upd copy of UpdaterApp.exe there is nothing to replace it with. Clearing
            // the other files makes the asserts depend only on this run.
            foreach (string leftover in new[] { Path.Combine(Upd, "UpdaterApp.exe"), Path.Combine(Install, "good.txt"), Path.Combine(Install, "evil.txt"), Path.Combine(outside, "evil.txt"), Path.Combine(outside, "x.txt") })
            {
                File.Delete(leftover);
            }

            // No executable has this name, so the update must still complete with no client to
            // start.
            AppUpdater.ApplyUpdate(new[] { "NoSuchClient" });

            Assert.True(File.Exists(Path.Combine(Install, "good.txt")));
            Assert.False(File.Exists(Path.Combine(Install, "evil.txt")));
            Assert.False(File.Exists(Path.Combine(outside, "evil.txt")));
            Assert.False(File.Exists(Path.Combine(outside, "x.txt")));
            Assert.Equal(Run, File.ReadAllText(Path.Combine(Install, "UpdaterApp.exe")));
        }

        [Fact]
        public void WaitsWhileTheNamedProcessRuns()
        {
            string runner = Path.Combine(Install, "puwaittest");
            // The copy carries the name that ApplyUpdate waits on.
            File.Copy("/bin/sleep", runner, true);
            Process running = Process.Start(runner, "60");
            Thread update = new Thread(() => AppUpdater.ApplyUpdate(new[] { "puwaittest" })) { IsBackground = true };
            update.Start();
            // A false result means ApplyUpdate was still blocked after 5 s.
            bool returnedWhileRunning = update.Join(TimeSpan.FromSeconds(5));
            // The process is killed before asserting, so a failed assert leaves no sleeper
            // running. The second Join then checks that the update finishes once the process is
            // gone.
            running.Kill();
            Assert.False(returnedWhileRunning);
            Assert.True(update.Join(TimeSpan.FromSeconds(15)));
        }
    }
}
