/*
 * Example caller of SetupCreatorLib. Its arguments are CreateSetup's parameters in their own order:
 * managerAddress setupPath certifPath tag1..tag5 tagDyna1..tagDyna5 proxyUrl proxyUser proxyPwd
 * outputFolder; a missing or empty one is null. Like Core, it works in the current directory.
 */
using System;
using System.Linq;
using SetupCreatorLib;

namespace SetupCreatorExample
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string[] a = Enumerable.Range(0, 17)
                .Select(i => i < args.Length && args[i] != string.Empty ? args[i] : null).ToArray();
            Core core = new Core();
            if (a[16] != null)
            {
                core.CreateOutPutFolder(a[16]);
            }

            bool error = core.CreateSetup(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7],
                a[8], a[9], a[10], a[11], a[12], a[13], a[14], a[15], a[16]);
            Console.WriteLine(error ? "The setup was not created, see Logs.txt" : "The setup was created");
            core.CleanTempFilesOandFolders();
            return error ? 1 : 0;
        }
    }
}
