/*
 * Reads the saved settings, lets a command-line path replace the workbook, prints usage when no
 * path is known, and otherwise saves the settings and converts.
 */
using System;
using System.IO;

namespace Timecard_Converter
{
    internal static class Program
    {
        // The workbook is the first argument, else the one saved last time.
        static void Main(string[] args)
        {
            Functions.ReadConfigFile(out string filePath, out bool includeTracking, out int trackingLevel, out string departmentName, out string jobName);
            if (args.Length > 0)
                filePath = Path.GetFullPath(args[0]);
            if (filePath == String.Empty)
            {
                Console.WriteLine("Usage: mono Timecard_Converter.exe <timecard workbook>");
                return;
            }

            // Saving first keeps the chosen path for the next run even if the conversion throws.
            Functions.SaveSettings(filePath, includeTracking, trackingLevel.ToString(), departmentName, jobName);
            Functions.ProcessDocument(filePath, includeTracking, trackingLevel, departmentName, jobName);
        }
    }
}
