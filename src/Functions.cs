using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.IO;
using System.Reflection;

namespace Timecard_Converter
{
    public static class Functions
    {
        /// <summary>
        /// These are 1-based Excel column numbers within UsedRange. Employee rows read columns 1, 3
        /// and 7.
        /// </summary>
        public const int NewEmployeeCell = 0x0001;
        public const int EmployeeNameCell = 0x0003;
        public const int TrackingNameCell = 0x0007;

        /// <summary>
        /// Punch columns for date rows: date in 1, then in, lunch out, lunch back and out in 4, 6,
        /// 9 and 11.
        /// </summary>
        public const int CurrentDateCell = 0x0001;      // for the current punch        
        public const int ClockInCell = 0x0004;
        public const int LunchLeaveCell = 0x0006;
        public const int LunchReturnCell = 0x0009;
        public const int ClockOutCell = 0x000B;

        /// <summary>
        /// Non-numeric tracking levels are stored as 0, so ReadConfigFile's int.Parse always gets a
        /// number from files written here.
        /// </summary>
        public static void SaveSettings(string filePath, bool includeTracking, string trackingLevel, string departmentName, string jobName)
        {
            string fileName = GetConfigFileName();
            // Validate tracking level
            if (!int.TryParse(trackingLevel, out int tl))
            {
                tl = 0; // Default to 0 if invalid
            }

            // Write the "config" file...
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                // Values are written as they are. A value containing '=' or a line break cannot be
                // read back, because ReadConfigFile keeps only lines with exactly one '='.
                writer.WriteLine("FilePath=" + filePath);
                writer.WriteLine($"IncludeTracking={includeTracking}");
                writer.WriteLine($"TrackingLevel={tl}");
                writer.WriteLine("DepartmentName=" + departmentName);
                writer.WriteLine("JobName=" + jobName);

            }
        }

        // Reads the config file if it exists..
        // If it does not, it returns defaults for everything.
        public static void ReadConfigFile(
            out string filePath,
            out bool includeTracking,
            out int trackingLevel,
            out string departmentName,
            out string jobName)
        {
            // When the file is missing, it is created with these defaults, so the next run reads
            // it back.
            string fileName = GetConfigFileName();
            // Set the field defaults...
            filePath = String.Empty;
            includeTracking = false;
            trackingLevel = 0;
            departmentName = String.Empty;
            jobName = String.Empty;

            // Does the file exist?
            if (!File.Exists(fileName))
            {
                // Write it:
                Functions.SaveSettings(filePath, includeTracking, trackingLevel.ToString(), departmentName, jobName);
            }
            else
            {
                // Read the file
                string[] lines = File.ReadAllLines(fileName);
                // Unknown keys are ignored. For a repeated key, the last line wins.
                foreach (string line in lines)
                {
                    // A line with more than one '=' splits into three or more parts and is skipped
                    // entirely, leaving that setting at its default.
                    string[] parts = line.Split('=');
                    if (parts.Length == 2)
                    {
                        string key = parts[0].Trim();
                        string value = parts[1].Trim();

                        // Assign values to the corresponding fields
                        switch (key)
                        {
                            case "FilePath":
                                filePath = value;
                                break;
                            case "IncludeTracking":
                                // bool.Parse and int.Parse throw on malformed text, and the
                                // exception reaches the caller of ReadConfigFile.
                                includeTracking = bool.Parse(value);
                                break;
                            case "TrackingLevel":
                                trackingLevel = int.Parse(value);
                                break;
                            case "DepartmentName":
                                departmentName = value;
                                break;
                            case "JobName":
                                jobName = value;
                                break;
                        }
                    }
                }
            }
        }

        public static void ProcessDocument(string filePath, bool includeTracking = false, int TrackingLevel = 0, string departmentName = "", string jobName = "")
        {
            // Output file path
            string outputPath = Path.GetDirectoryName(filePath).TrimEnd('\\');
            // The output goes beside the input workbook. The name holds month, day and a 12-hour
            // clock with no AM/PM, so runs twelve hours apart on the same day produce the same
            // name and the later one overwrites.
            string outputFile = outputPath + '\\' + $"ToImport ({DateTime.Now:MM-dd hh_mm_ss}).csv";

            // The CSV is opened before Excel starts. If the workbook fails to open, the file is
            // still left holding the header line.
            using (StreamWriter writer = new StreamWriter(outputFile))
            {
                // Write header to CSV file...
                WriteHeader(writer, includeTracking, TrackingLevel);

                Excel.Application excelApp = new Excel.Application();
                Excel.Workbook excelWorkbook = null;
                Excel.Worksheet excelWorksheet = null;
          
                // variables used to track timecard punches...
                string fullName = string.Empty;
                string employeeId = string.Empty;
                DateTime timeStamp = DateTime.MinValue; // time the document processes a punch
                DateTime lastDate = DateTime.MinValue;   // date of the row being processed
                DateTime savedDate = DateTime.MinValue;  // last date read from a date row, reused by repeating rows
                DateTime currentDate = DateTime.MinValue;    // current punch
                DateTime previousDate = DateTime.MinValue;    // copied from currentDate as punches are done...
                string timecardTrackingItem = "";

                // Any failure is written to the console and thrown on to the caller. Rows already
                // written stay in the CSV.
                try
                {
                    // Open the Excel document
                    excelWorkbook = excelApp.Workbooks.Open(filePath);
                    // Sheets is 1-based, so this is the first sheet.
                    excelWorksheet = excelWorkbook.Sheets[1]; // Access the first worksheet

                    // Access a range of cells...
                    Excel.Range range = excelWorksheet.UsedRange;

                    string reportTitle = range.Cells[1, 1].Value2?.ToString();
                    string dataDate = range.Cells[2, 2].Value2?.ToString();

                    Console.WriteLine("A1: " + reportTitle);
                    Console.WriteLine("B2: " + dataDate);

                    int rowCount = range.Rows.Count;

                    // This reads the entire spreadsheet
                    for (int i = 1; i <= rowCount; i++)
                    {
                        // A blank cell yields null, not an empty string. Null skips the empty-row
                        // branch and fails both IsDate and IsRepeat, so the row writes nothing.
                        var cellContent = range.Cells[i, 1].Value2?.ToString().Trim();

                        // Is this empty, or do we have info?
                        if (cellContent == string.Empty)
                        {
                            // empty row. means new employee all data in col 1
                            lastDate = DateTime.MinValue;
                        }
                        else {
                            // new employee or actual date here!
                            if (cellContent == "Employee:")
                            {
                                // Row is an employee name
                                var cellEmployee = range.Cells[i, EmployeeNameCell].Value2?.ToString();
                                var employee = SetEmployee(cellEmployee);
                                employeeId = employee.employeeId;
                                fullName = employee.fullName;

                                // reset state variables for this employee...
                                lastDate = DateTime.MinValue;
                                // Clearing previousDate stops the rollover test from comparing a
                                // new employee's first punch with the previous employee's last
                                // one.
                                previousDate = DateTime.MinValue;
                                timeStamp = DateTime.MinValue;
                                timecardTrackingItem = "";

                                // The tracking item comes from the employee row only and applies
                                // to every punch until the next "Employee:" row.
                                if (includeTracking)
                                {
                                    // update the current tracking item for this employee..
                                    timecardTrackingItem = range.Cells[i, TrackingNameCell].Value2?.ToString();
                                }
                            }
                            else
                            {
                                // Maybe write the first line of entries....
                                if (IsDate(cellContent, out lastDate))
                                {
                                    // Kept so that later ellipsis rows can reuse this date.
                                    savedDate = lastDate;
                                    DateTime clockTime = DateTime.MinValue;

                                    // Get the clock-in date...
                                    if (IsTime(range.Cells[i, Functions.ClockInCell].Value2?.ToString(), out clockTime))
                                    {
                                        // clock in..
                                        currentDate = lastDate.Add(clockTime.TimeOfDay);
                                        // Each punch is placed on the row's date, then moved one
                                        // day forward if it would fall before the punch just
                                        // written. Example: in 22:00 on 3/1, out 06:00 becomes 3/2
                                        // 06:00. Only one day is ever added, so a shift longer
                                        // than 24 hours cannot be shown.
                                        if (currentDate < previousDate)      // punch out time was less than punch in time - we went across midnight.
                                            currentDate = currentDate.AddDays(1);
                                        // here: write punch-in entry
                                        WriteDataLine(writer, employeeId, fullName, currentDate, includeTracking, timecardTrackingItem, departmentName.Trim(), jobName.Trim());

                                        // and update...
                                        timeStamp = currentDate;
                                        previousDate = currentDate;
                                    }

                                    //... function for adding time
                                    if (IsTime(range.Cells[i, Functions.LunchLeaveCell].Value2?.ToString(), out clockTime))
                                    {
                                        // lunch leave
                                        currentDate = lastDate.Add(clockTime.TimeOfDay);
                                        if (currentDate < previousDate)      // punch out time was less than punch in time - we went across midnight.
                                            currentDate = currentDate.AddDays(1);
                                        // here: write lunch-leave entry
                                        WriteDataLine(writer, employeeId, fullName, currentDate, includeTracking, timecardTrackingItem, departmentName.Trim(), jobName.Trim());

                                        // and update...
                                        previousDate = currentDate;
                                    }

                                    //... function for adding time
                                    if (IsTime(range.Cells[i, Functions.LunchReturnCell].Value2?.ToString(), out clockTime))
                                    {
                                        // lunch return
                                        currentDate = lastDate.Add(clockTime.TimeOfDay);
                                        if (currentDate < previousDate)      // punch out time was less than punch in time - we went across midnight.
                                            currentDate = currentDate.AddDays(1);
                                        // here: write lunch-return entry
                                        WriteDataLine(writer, employeeId, fullName, currentDate, includeTracking, timecardTrackingItem, departmentName.Trim(), jobName.Trim());

                                        // and update...
                                        previousDate = currentDate;
                                    }

                                    //... function for adding time
                                    if (IsTime(range.Cells[i, Functions.ClockOutCell].Value2?.ToString(), out clockTime))
                                    {
                                        // clock out
                                        currentDate = lastDate.Add(clockTime.TimeOfDay);
                                        if (currentDate < previousDate)      // punch out time was less than punch in time - we went across midnight.
                                            currentDate = currentDate.AddDays(1);
                                        // here: write clock-out entry
                                        WriteDataLine(writer, employeeId, fullName, currentDate, includeTracking, timecardTrackingItem, departmentName.Trim(), jobName.Trim());

                                        // and update...
                                        previousDate = currentDate;
                                    }
                                }
                                else
                                {
                                    // is this a repeat?
                                    if (IsRepeat(cellContent, savedDate, lastDate, out lastDate))
                                    {
                                        DateTime clockTime = DateTime.MinValue;
                                        // Repeat rows compare against timeStamp, the clock-in of
                                        // the most recent dated row, rather than the previous
                                        // row's last punch. Midnight rollover on a repeat row is
                                        // judged from that day's start. Example: the dated row has
                                        // 22:00 in and 06:00 out, and the repeat row has 21:00 in.
                                        // 21:00 is earlier than the 22:00 timeStamp, so it moves
                                        // to the next day.
                                        previousDate = timeStamp;
                                        // Get the clock-in date...
                                        if (IsTime(range.Cells[i, Functions.ClockInCell].Value2?.ToString(), out clockTime))
                                        {
                                            // clock in..
                                            currentDate = lastDate.Add(clockTime.TimeOfDay);
                                            if (currentDate < previousDate)      // punch out time was less than punch in time - we went across midnight.
                                                currentDate = currentDate.AddDays(1);
                                            // here: write punch-in entry
                                            WriteDataLine(writer, employeeId, fullName, currentDate, includeTracking, timecardTrackingItem, departmentName.Trim(), jobName.Trim());

                                            // and update...
                                            previousDate = currentDate;
                                        }

                                        //... function for adding time
                                        if (IsTime(range.Cells[i, Functions.LunchLeaveCell].Value2?.ToString(), out clockTime))
                                        {
                                            // lunch leave
                                            currentDate = lastDate.Add(clockTime.TimeOfDay);
                                            if (currentDate < previousDate)      // punch out time was less than punch in time - we went across midnight.
                                                currentDate = currentDate.AddDays(1);
                                            // here: write lunch-leave entry
                                            WriteDataLine(writer, employeeId, fullName, currentDate, includeTracking, timecardTrackingItem, departmentName.Trim(), jobName.Trim());

                                            // and update...
                                            previousDate = currentDate;
                                        }

                                        //... function for adding time
                                        if (IsTime(range.Cells[i, Functions.LunchReturnCell].Value2?.ToString(), out clockTime))
                                        {
                                            // lunch return
                                            currentDate = lastDate.Add(clockTime.TimeOfDay);
                                            if (currentDate < previousDate)      // punch out time was less than punch in time - we went across midnight.
                                                currentDate = currentDate.AddDays(1);
                                            // here: write lunch-return entry
                                            WriteDataLine(writer, employeeId, fullName, currentDate, includeTracking, timecardTrackingItem, departmentName.Trim(), jobName.Trim());

                                            // and update...
                                            previousDate = currentDate;
                                        }

                                        //... function for adding time
                                        if (IsTime(range.Cells[i, Functions.ClockOutCell].Value2?.ToString(), out clockTime))
                                        {
                                            // clock out
                                            currentDate = lastDate.Add(clockTime.TimeOfDay);
                                            if (currentDate < previousDate)      // punch out time was less than punch in time - we went across midnight.
                                                currentDate = currentDate.AddDays(1);
                                            // here: write clock-out entry
                                            WriteDataLine(writer, employeeId, fullName, currentDate, includeTracking, timecardTrackingItem, departmentName.Trim(), jobName.Trim());

                                            // and update...
                                            previousDate = currentDate;
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                    throw;
                }
                finally
                {
                    // Release resources
                    if (excelWorkbook != null)
                        excelWorkbook.Close(false);

                    // The workbook is closed without saving before its COM object is released.
                    // Quit and the final release let the Excel process end.
                    if (excelWorksheet != null && System.Runtime.InteropServices.Marshal.IsComObject(excelWorksheet))
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWorksheet);
                    if (excelWorkbook != null && System.Runtime.InteropServices.Marshal.IsComObject(excelWorkbook))
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(excelWorkbook);
                    excelApp.Quit();
                    if (System.Runtime.InteropServices.Marshal.IsComObject(excelApp))
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                }           // end: finally
            }           
        }

        private static void WriteDataLine(StreamWriter writer, string employeeId, string fullName, DateTime timeStamp, bool includeTracking, string trackingItem, string departmentName, string jobName)
        {
            // CSV header line...
            // !PUNCH,EmployeeId,FullName,PunchType,Timestamp,TrackingLevel.Department,TrackingLevel.Job Title,PayRate

            if (!includeTracking)
            {
                // The timestamp uses the current culture's default format. Only the name is
                // quoted, so a comma in the ID, department or job would shift the columns. The
                // trailing comma leaves PayRate empty.
                writer.WriteLine($"PUNCH,{employeeId},\"{fullName}\",AUTO,{timeStamp},{departmentName.Trim()},{jobName.Trim()},");
            }
            else
            {
                // This has one more field, the tracking item, placed before the empty PayRate. It
                // must match the extra header column.
                writer.WriteLine($"PUNCH,{employeeId},\"{fullName}\",AUTO,{timeStamp},{departmentName.Trim()},{jobName.Trim()},{trackingItem},");
                //                 !PUNCH  , EmployeeId   , "FullName"    ,  PunchType , Timestamp          ,                TrackingLevel.Department  , TrackingLevel.Job Title , TrackingLevel, PayRate
            }

        }

        private static bool IsDate(string input, out DateTime parsedDate)
        {
            // Uses the current culture, so day/month order in text dates depends on the machine's
            // settings.
            return DateTime.TryParse(input, out parsedDate);
        }

        /// <summary>
        /// Returns true only for the three ellipsis forms. In that case the out value becomes
        /// savedDate, the last real date. Otherwise the out value is lastDate, so the caller's
        /// lastDate stays as it was.
        /// </summary>
        private static bool IsRepeat(string input, DateTime savedDate, DateTime lastDate, out DateTime rowDate)
        {
            rowDate = lastDate;

            // Matches three dots, the single ellipsis character, or U+0085, which some code pages
            // map the ellipsis byte to.
            if (input == "..." || input == "…" || input == "\u0085")       // currently there is no junky data in the file, but here's another test point.
            {
                rowDate = savedDate;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Excel time cells read through Value2 are usually day fractions, not text. Only values
        /// that DateTime.TryParse accepts as text count as a time.
        /// </summary>
        private static bool IsTime(string input, out DateTime clockTime)
        {            
            if (DateTime.TryParse(input, out DateTime parsedTime))
            {
                // Input is a valid DateTime
                clockTime = DateTime.Parse(parsedTime.ToString("HH:mm:ss"));
                return true;
            }
            else
            {
                // Input is not a valid DateTime
                clockTime = DateTime.MinValue;
                return false;
            }
        }

        /// <summary>
        /// An empty or blank cell gives two empty strings; a cell with no '-' gives its text as the
        /// ID and an empty name. Callers pass the text of the employee-name column.
        /// </summary>
        private static (string employeeId, string fullName) SetEmployee(string employeeCell)
        {
            if (!String.IsNullOrEmpty(employeeCell))
            {
                // The split happens at the first '-' only, so hyphens inside the name are kept.
                // Example: "1042 - Ann Lee-Ross" gives ("1042", "Ann Lee-Ross").
                string[] parts = employeeCell.Split(new[] { '-' }, 2);
                string emp = parts[0].Trim();
                string name = parts.Length > 1 ? parts[1].Trim() : String.Empty;

                return (emp, name);
            }
            else return (String.Empty, String.Empty);
        }

        private static void WriteHeader(StreamWriter writer, bool includeTracking, int trackingLevel )
        {            
            if (!includeTracking)
            {
                // The column count and order must match WriteDataLine for the same includeTracking
                // value.
                writer.WriteLine("!PUNCH,EmployeeId,FullName,PunchType,Timestamp,TrackingLevel.Department,TrackingLevel.Job Title,PayRate");
            }
            else
            {
                // The tracking column name carries the level number, e.g. level 2 gives
                // "TrackingLevel2".
                writer.WriteLine($"!PUNCH,EmployeeId,FullName,PunchType,Timestamp,TrackingLevel.Department,TrackingLevel.Job Title,TrackingLevel{trackingLevel},PayRate");
            }            
        }

        // Returns config file name (always the utility executable name with .cfg extension).
        private static string GetConfigFileName()
        {
            // Only the bare file name is returned, so the config file is resolved against the
            // current working directory, not the executable's folder.
            var assemblyPath = Assembly.GetExecutingAssembly().Location;

            // Get the base file name without the path & extension
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(assemblyPath);
                        
            string fileName = fileNameWithoutExtension + ".cfg";

            return fileName;
        }
    }


}
