/*
 * Runs one cleanup of the archive folder named by the first argument, with switches read from the
 * rest of the arguments. It builds a FilesCleaner, prints each of its three events to the console,
 * calls Execute and then prints any error text the cleaner kept.
 */
namespace Evveto.A2Go.SupportFilesCleaner.Example
{
    #region References
    using System;
    using System.Linq;
    #endregion

    /// <summary>
    /// Cleans the support files of the archive folder given as first argument
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            // Without a folder there is nothing to clean, so only the usage line is shown.
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: <archive folder> [--logs] [--histories] [--append-log]");
                return;
            }

            // The switches are matched anywhere in args by exact text, so their order does not
            // matter.
            FilesCleaner cleaner = new FilesCleaner(args[0], args.Contains("--logs"), args.Contains("--histories"), false,
                args.Contains("--append-log"), string.Empty, null, null);

            cleaner.BeginProcess += (sender, e) => Console.WriteLine("Cleanup started.");
            cleaner.ItemProcess += (sender, e) => Console.WriteLine(e.Message);
            cleaner.EndProcess += (sender, e) => Console.WriteLine("{0} (review required: {1})", e.Message, e.ReviewRequired);

            cleaner.Execute();

            if (!string.IsNullOrEmpty(cleaner.ErrorMessage))
                Console.WriteLine(cleaner.ErrorMessage);
        }
    }
}
