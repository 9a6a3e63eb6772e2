/*
 * Waits for a named client process to exit, then applies an update staged in an "upd" folder
 * beside this executable, and restarts the client. The client name comes from the first argument.
 * A route file in "upd" lists zip archives, and each archive is extracted into the folder that the
 * same relative path has under the base directory. Every archive path and entry path goes through
 * IsInsideFolder first. After extraction, a staged UpdaterApp.exe replaces the current one, "upd"
 * is deleted and the client is launched.
 */
using Ionic.Zip;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ProcessUpdate
{
    internal class AppUpdater
    {
        internal static void ApplyUpdate(string[] args)
        {
            // With no arguments there is no client name to wait for, so the method shows an error,
            // waits for a key and returns without touching any files.
            if (args == null || args.Length == 0)
            {
                Console.Clear();
                Console.ForegroundColor = ConsoleColor.DarkRed;
                Console.WriteLine("(!!) ошибка , попробуй запустить с помощью основного клиента");
                Console.ReadKey();
                return;
            }
            string clientName = args[0];
            string directoryPath = AppDomain.CurrentDomain.BaseDirectory;
            // The loop polls every two seconds with no timeout. GetProcessesByName expects the
            // name without ".exe", which is why the argument is used bare here and ".exe" is
            // appended only when building paths.
            Thread.Sleep(TimeSpan.FromSeconds(2));
            while (Process.GetProcessesByName(clientName).Any())
            {
                Console.Clear();
                Console.ForegroundColor = ConsoleColor.DarkRed;
                Console.WriteLine($"{clientName}.exe еще запущен");
                Console.ForegroundColor = ConsoleColor.DarkYellow;
                Console.WriteLine($"ожидаем когда {clientName} закроется,что бы я мог обновиться");
                Thread.Sleep(TimeSpan.FromSeconds(2));
            }
            Console.Clear();
            Console.ForegroundColor = ConsoleColor.White;
            string updatePath = Path.Combine(directoryPath, "upd", "UpdaterApp.exe");
            if (File.Exists(Path.Combine(directoryPath, "upd", "updateRoute.txt")))
            {
                string[] routeLines = File.ReadAllLines(Path.Combine(directoryPath, "upd", "updateRoute.txt"), Encoding.UTF8);
                foreach (var item in routeLines)
                {
                    // Each route line must resolve inside "upd" as an archive and inside the base
                    // directory as a target, so a line such as "../x.zip" is skipped rather than
                    // read.
                    if (!IsInsideFolder(Path.Combine(directoryPath, "upd"), Path.Combine(directoryPath, "upd", item))
                        || !IsInsideFolder(directoryPath, Path.Combine(directoryPath, item)))
                    {
                        continue;
                    }
                    using (ZipFile updZip = ZipFile.Read(Path.Combine(directoryPath, "upd", item)))
                    {
                        Console.WriteLine(@"
-=-=-=-=-=- обновление ---=-=-=-=-=-=-=-=-=-=");

                        // For the route line "lib/pack.zip", the archive upd/lib/pack.zip is
                        // extracted into base/lib.
                        string extractPath = Directory.GetParent(Path.Combine(directoryPath, item)).FullName;
                        foreach (ZipEntry updatedInfo in updZip)
                        {
                            // Entries whose names climb out of extractPath are skipped, and the
                            // rest overwrite existing files without prompting.
                            if (!IsInsideFolder(extractPath, Path.Combine(extractPath, updatedInfo.FileName)))
                            {
                                continue;
                            }
                            updatedInfo.Extract(extractPath, ExtractExistingFileAction.OverwriteSilently);
                            Console.WriteLine("обновлен файл -> {0}", updatedInfo);
                        }
                    }
                }
            }
            // The running executable cannot replace itself in place, so the old copy is deleted
            // first, and only when a new one is there; File.Move throws if the target still exists.
            if (File.Exists(updatePath) && File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdaterApp.exe")))
            {
                File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdaterApp.exe"));
            }
            if (File.Exists(updatePath))
            {
                File.Move(updatePath, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdaterApp.exe"));
            }
            Console.ForegroundColor = ConsoleColor.DarkGreen;
            Console.WriteLine("[*********] Обновление успешно завершено [*************]");
            Console.ForegroundColor = ConsoleColor.DarkBlue;
            Console.WriteLine("---=--------=--------=--------=--------=--------=-------=-------==");
            // The recursive delete removes the archives and the route file, so a later run finds
            // nothing staged.
            if (Directory.Exists(Path.Combine(directoryPath, "upd")))
            {
                Directory.Delete(Path.Combine(directoryPath, "upd"), true);
            }
            Thread.Sleep(2000);
            // The client is only restarted if its executable exists in the base directory.
            if (File.Exists(Path.Combine(directoryPath, $"{clientName}.exe")))
            {
                Console.ForegroundColor = ConsoleColor.DarkYellow;
                Console.WriteLine("запускаем клиент => " + clientName);
                Thread.Sleep(3000);
                Process.Start(Path.Combine(directoryPath, $"{clientName}.exe"));
            }

        }

        /// <summary>
        /// Both paths are normalised with GetFullPath, and the root gets a trailing separator so
        /// that "C:\app" does not match "C:\app2\x". The prefix test ignores case. A path equal to
        /// the folder itself has no trailing separator and returns false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string root = Path.GetFullPath(folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
