/*
 * Entry point that hands the command-line arguments straight to AppUpdater.ApplyUpdate.
 */
namespace ProcessUpdate
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            AppUpdater.ApplyUpdate(args);
        }
    }
}
