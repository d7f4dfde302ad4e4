/*
 * Splits a folder of HL7 message files into one batch file per sending facility. Main checks that
 * the three folder arguments exist and stores them in static fields. SeprateFileByLabname then
 * reads each source file, strips old file and batch envelope segments and blank lines, appends
 * each message's segments to a "<Lab>.tmp" file in the batch folder, and moves the source into the
 * archive folder. It returns a table of lab names and temp paths sorted by name, which
 * AddHeaderFooterSegment walks to wrap each temp file in new FHS/BHS header and BTS/FTS trailer
 * segments, write it as "Batch_<Lab>.hl7" and delete the temp file. NextAvailableFilename adds a
 * numbered suffix so neither archive moves nor batch outputs replace existing files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace HL7Batcher
{
    class Program
    {
        /// <summary>
        /// The three folder paths are set once from the command line in Main and read by the other
        /// methods, so they must be assigned before SeprateFileByLabname or AddHeaderFooterSegment
        /// runs.
        /// </summary>
        static string messages_folder = "";
        static string batch_folder = "";
        static string archive_folder = "";
        /// <summary>
        /// Format string inserted before the extension when a file name is taken; {0} receives the
        /// index, so "Batch_Acme.hl7" becomes "Batch_Acme (1).hl7", "Batch_Acme (2).hl7" and so on.
        /// </summary>
        static string numberPattern = " ({0})";

        /// <summary>
        /// Expects exactly three arguments: message folder, batch folder and archive folder, in
        /// that order. Every failed check prints a message and waits for input before returning, so
        /// the text stays on screen.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // three parameters must be supplied
                if (args.Length != 3)
                {
                    Console.WriteLine("Invalid parameters. 3 parameters must be supplied." +
                                                "\r\n\t 1. folder_path_to_messages " +
                                                "\r\n\t 2. batch_folder_path " +
                                                "\r\n\t 3. archive_path");
                    //press any key to end to stop the console
                    Console.WriteLine("Press any key to end");
                    Console.ReadLine();
                    return;
                }
                                                
                messages_folder = args[0];
                batch_folder = args[1];
                archive_folder = args[2];

                // All three folders must already exist; none is created, and the first missing one
                // ends the run before any file is read or moved.
                if (!Directory.Exists(messages_folder))
                {
                    Console.WriteLine(messages_folder + " does not exist.");
                    Console.WriteLine("Press any key to end.");
                    Console.ReadLine();
                    return;
                }

                if (!Directory.Exists(batch_folder))
                {
                    Console.WriteLine(batch_folder + " does not exist.");
                    Console.WriteLine("Press any key to end.");
                    Console.ReadLine();
                    return;
                }

                if (!Directory.Exists(archive_folder))
                {
                    Console.WriteLine(archive_folder + " does not exist.");
                    Console.WriteLine("Press any key to end.");
                    Console.ReadLine();
                    return;
                }

                // separate each message in to a seprate file based on lab

                DataTable labNames = new DataTable();
                // The splitting pass must finish first, because it creates the .tmp files and the
                // table of their paths that the header step reads.
                labNames = SeprateFileByLabname(messages_folder);

                // add the hader and footer tag to complete the message
                AddHeaderFooterSegment(labNames);

                Console.WriteLine("Press any key to end.");
                Console.ReadLine();
            }
            catch (Exception ex)
            {
                // Exceptions rethrown by the helpers end here; by then some sources may already be
                // archived and some .tmp or batch files written, and none of that is undone.
                Console.WriteLine(ex.Message);
                return;
            }

       
        }

        /// <summary>
        /// For each lab row, reads the temp file three times to build the batch: the header from
        /// its first MSH, the body, and the trailer using the MSH count gathered while reading the
        /// body.
        /// </summary>
        private static void AddHeaderFooterSegment(DataTable labNames)
        {
            int msgCount = 0;

            try
            {

                StringBuilder outputText;

                foreach (DataRow dr in labNames.Rows)
                {
                    // A new builder per lab keeps text from one batch out of the next.
                    outputText = new StringBuilder();
                    string fileName = dr["FileName"].ToString();
                    // A row whose temp file is already gone, for example deleted while handling an
                    // earlier row with the same FileName, is skipped.
                    if (File.Exists(fileName))
                    {
                        // GetFileContent adds to msgCount through ref rather than setting it, so
                        // it must start at zero for each lab.
                        msgCount = 0;
                        outputText.AppendLine(GetHeaderSection(fileName));
                        outputText.AppendLine("");
                        // Has to run before GetFooterSection, because it fills the msgCount that
                        // the BTS segment reports.
                        outputText.AppendLine(GetFileContent(fileName, ref msgCount));
                        outputText.AppendLine("");
                        outputText.AppendLine(GetFooterSection(fileName, msgCount));

                        // The output name comes from the temp name: "Acme.tmp" gives
                        // "Batch_Acme.hl7" in the batch folder, or "Batch_Acme (1).hl7" if that
                        // already exists, so batches from earlier runs are kept.
                        string newFileName = NextAvailableFilename(Path.Combine(batch_folder, "Batch_" + Path.GetFileNameWithoutExtension(fileName) + ".hl7"));
                        WriteToFile(newFileName, outputText.ToString());
                        // remove the .tmp file 
                        if (File.Exists(fileName))
                        {
                            // The temp file is deleted only after the batch file is written; if
                            // writing throws, the .tmp stays, and a later run appends new segments
                            // to it because WriteToFile opens in append mode.
                            File.Delete(fileName);
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Problem found in AddHeaderFooterSegment " + Environment.NewLine + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the lab's segments with blank lines removed and one blank line before each MSH.
        /// msgCount counts every line that starts with "MSH", and that count feeds the BTS trailer.
        /// </summary>
        static string GetFileContent(string fileName, ref int msgCount)
        {

            String[] content = null;
            StringBuilder outputText = new StringBuilder();

            try
            {
                content = File.ReadAllLines(fileName);

                Console.WriteLine("Reading from " + fileName);

                // remove previous FHS, BHS, FTS and BTS segments
                List<string> strListAll = new List<string>();
                foreach (string item in content)
                {
                    if (!((item.IndexOf("FHS") == 0) ||
                         (item.IndexOf("BHS") == 0) ||
                         (item.IndexOf("FTS") == 0) ||
                         (item.IndexOf("BTS") == 0)))
                    {
                        strListAll.Add(item.ToString());
                    }
                    // MSH lines are counted on the raw lines; the envelope filter above never
                    // removes them, so every MSH in the file is counted.
                    if (item.IndexOf("MSH") == 0)
                    {
                        msgCount += 1;
                    }

                }

                // Removes blank lines, including the empty lines written before each MSH in the
                // temp file, so message spacing is rebuilt from scratch below.
                strListAll = strListAll.Where(x => !string.IsNullOrEmpty(x)).ToList();

                for (int i = 0; i < strListAll.Count; i++)
                {
                    // A blank line goes before every MSH, the first included, so the body starts
                    // with an empty line: "MSH|a", "PID|b", "MSH|c" become "", "MSH|a", "PID|b",
                    // "", "MSH|c".
                    if (strListAll[i].ToString().IndexOf("MSH") == 0)
                    {
                        outputText.AppendLine(""); //one empty line between messages
                        outputText.AppendLine(strListAll[i].ToString());
                    }
                    else
                    {
                        outputText.AppendLine(strListAll[i].ToString());
                    }
                }

                return outputText.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns a copy of the lab table sorted by LabName. Each lab name appears once, paired
        /// with the temp path that was current when that name was first seen.
        /// </summary>
        private static DataTable SeprateFileByLabname(string sourceFolder)
        {
            string[] content = null;
            int fileCount = 0;


            // Get all files from the folder
            string[] messageFilenames = Directory.GetFiles(sourceFolder, "*.*",
                                         SearchOption.TopDirectoryOnly);

            string labName = "";
            string tempFileName = "";
            string sourceFile = "";


            DataTable dt = new DataTable();

            // One row per distinct lab name, holding the temp file that lab's segments are
            // appended to.
            DataTable dtLabs = new DataTable("lablist");
            dtLabs.Columns.Add("FileName");
            dtLabs.Columns.Add("LabName");

            try
            {
                // Open each file 

                foreach (string item in messageFilenames)
                {
                    fileCount += 1;

                    // Rebuilds the path from the source folder and the bare file name, so it
                    // names the same file that is later moved to the archive.
                    sourceFile = Path.Combine(sourceFolder, Path.GetFileName(item));
                    // Each file is read whole into memory, and every file in the folder is treated
                    // as message text, whatever its extension.
                    content = File.ReadAllLines(sourceFile);

                    Console.WriteLine("Reading from " + item);


                    // remove previous FHS, BHS, FTS and BTS segments
                    List<string> strListAll = new List<string>();
                    foreach (string line in content)
                    {
                        // A line is dropped when it starts with any of these tags. Any other line is kept.
                        if ((line.IndexOf("FHS") == 0) ||
                             (line.IndexOf("BHS") == 0) ||
                             (line.IndexOf("FTS") == 0) ||
                             (line.IndexOf("BTS") == 0))
                        {
                            continue;
                        }
                        strListAll.Add(line.ToString());
                    }

                    // labName is reset per source file but tempFileName is not, so segments keep
                    // going to the last chosen temp file until an MSH with a sending facility sets
                    // a new one; lines that come while tempFileName is still empty are not written
                    // anywhere.
                    labName = "";
                    strListAll = strListAll.Where(x => !string.IsNullOrEmpty(x)).ToList();
                    for (int j = 0; j < strListAll.Count; j++)
                    {
                        if (strListAll[j].IndexOf("MSH", 0) == 0)
                        {
                            // Splitting on '|' puts "MSH" at index 0 and the encoding characters
                            // at 1, so index 3 is MSH-4, the sending facility; the line needs at
                            // least four parts for this indexing.
                            string[] pipeField = strListAll[j].Split('|');
                            if (pipeField[3].ToString().Length > 0)
                            {
                                // The lab name is the first component of MSH-4: "ACME
                                // LAB^12345^CLIA" gives "ACME LAB". With no '^', the text before
                                // the first '&' is used, otherwise the whole field.
                                if (pipeField[3].IndexOf("^") >= 0)
                                {
                                    labName = pipeField[3].Substring(0, pipeField[3].IndexOf("^")).Trim();
                                }
                                else if (pipeField[3].IndexOf("&") >= 0)
                                {
                                    labName = pipeField[3].Substring(0, pipeField[3].IndexOf("&")).Trim();
                                }
                                else
                                    labName = pipeField[3].ToString().Trim();

                                // capitalize all the first letters
                                labName = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(labName);

                                // create file
                                if (labName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                                {
                                    // The name becomes a file name as it stands, so any character
                                    // not allowed in file names stops the whole run.
                                    Console.WriteLine("Sending facility is not a valid file name. Program halted");
                                    throw new Exception("Sending facility is not a valid file name. Program halted");
                                }
                                // "Acme Lab" gives "Acme Lab.tmp" in the batch folder, next to
                                // where the final batches are written.
                                tempFileName = Path.Combine(batch_folder, labName + ".tmp");

                            }

                            // Single quotes are doubled so a name such as "O'Neil" stays a valid
                            // literal in the filter expression.
                            DataRow[] result = dtLabs.Select("LabName = '" + labName.Trim().Replace("'", "''") + "'");
                            // Only the first sighting of a name adds a row; later messages from
                            // that lab reuse the row and its temp file.
                            if (result.Length == 0)
                            {
                                dtLabs.Rows.Add(tempFileName, labName.Trim());
                            }
                        }

                        // append file
                        if (tempFileName.Trim() != "")
                        {
                            if (strListAll[j].ToString().IndexOf("MSH") == 0)
                            {
                                // Each MSH is written after two line breaks, leaving blank lines
                                // between messages in the temp file; GetFileContent later removes
                                // these and puts back one.
                                WriteToFile(tempFileName, Environment.NewLine + Environment.NewLine + strListAll[j].ToString());
                            }
                            else
                            {
                                WriteToFile(tempFileName, strListAll[j].ToString());
                            }

                        }

                    }

                    // move file to archive folder
                    string newFileName = NextAvailableFilename(Path.Combine(archive_folder, Path.GetFileName(sourceFile)));
                    // The source is moved only after all its segments are written, taking a
                    // numbered name if the archive already has a file of that name.
                    File.Move(sourceFile, newFileName);
                }


                // Sorting the default view and copying it gives a new table in lab-name order,
                // which sets the order the batch files are produced in.
                dtLabs.DefaultView.Sort = "LabName";
                dt = dtLabs.DefaultView.ToTable();

            }
            catch (Exception ex)
            {
                Console.WriteLine("Problem found in SeprateFileByLabname " + Environment.NewLine + ex.Message);
                throw ex;
            }
            return dt;
        }

        /// <summary>
        /// Builds FHS and BHS from the first MSH in the temp file, copying MSH-2 to MSH-6 into
        /// both. An empty encoding-characters or sending-facility field stops the run, while empty
        /// application and receiving fields become empty fields; the MSH line needs at least seven
        /// '|'-separated parts.
        /// </summary>
        static string GetHeaderSection(string fileName)
        {

            StringBuilder headerFHS = new StringBuilder();
            StringBuilder headerBHS = new StringBuilder();

            try
            {

                List<String> listLines = new List<String>();

                using (StreamReader sr = new StreamReader(fileName))
                {
                    while (sr.Peek() >= 0)
                    {
                        listLines.Add(sr.ReadLine());
                    }
                }


                // Read each line and get the MSH segment and add to the files

                for (int i = 0; i < listLines.Count; i++)
                {
                    // The break at the end of this block means only the first MSH is used; if none
                    // is found the FHS part stays empty and only the BHS tail below is returned.
                    if (listLines[i].IndexOf("MSH", 0) == 0) // should be the first item
                    {
                        string[] pipeField = listLines[i].Split('|');


                        headerFHS.Append("FHS|");
                        headerBHS.Append("BHS|");

                        // encoding charactors
                        if (pipeField[1].ToString().Length > 0)
                        {
                            headerFHS.Append(pipeField[1].ToString() + "|");
                            headerBHS.Append(pipeField[1].ToString() + "|");
                        }
                        else
                        {
                            Console.WriteLine("File encoding characters not found. Program halted");
                            throw new Exception("File encoding characters not found. Program halted");
                        }

                        // send application
                        if (pipeField[2].ToString().Length > 0)
                        {
                            headerFHS.Append(pipeField[2].ToString() + "|");
                            headerBHS.Append(pipeField[2].ToString() + "|");
                        }
                        else
                        {
                            headerFHS.Append("|");
                            headerBHS.Append("|");
                        }

                        // sending facility
                        if (pipeField[3].ToString().Length > 0)
                        {
                            headerFHS.Append(pipeField[3].ToString() + "|");
                            headerBHS.Append(pipeField[3].ToString() + "|");
                        }
                        else
                        {
                            Console.WriteLine("Sending facility not found. Program halted");
                            throw new Exception("Sending facility not found. Program halted");
                        }

                        // receiving application
                        if (pipeField[4].ToString().Length > 0)
                        {
                            headerFHS.Append(pipeField[4].ToString() + "|");
                            headerBHS.Append(pipeField[4].ToString() + "|");
                        }
                        else
                        {
                            headerFHS.Append("|");
                            headerBHS.Append("|");
                        }

                        // receiving facility
                        if (pipeField[5].ToString().Length > 0)
                        {
                            headerFHS.Append(pipeField[5].ToString() + "|");
                            headerBHS.Append(pipeField[5].ToString() + "|");
                        }
                        else
                        {
                            headerFHS.Append("|");
                            headerBHS.Append("|");
                        }

                        // Date time of message
                        if (pipeField[6].ToString().Length > 0)
                        {
                            // When MSH-7 is present, it is followed by the current date in long
                            // format. When MSH-7 is empty, both fields are left empty.
                            headerFHS.Append(pipeField[6].ToString() + "|" + DateTime.Now.ToLongDateString());
                            headerBHS.Append(pipeField[6].ToString() + "|" + DateTime.Now.ToLongDateString());
                        }
                        else
                        {
                            headerFHS.Append("|");
                            headerBHS.Append("|");
                        }

                        // Whether MSH-7 was present or not, the date pair above ends at the same
                        // field position, so this extra empty field and everything after it line
                        // up in both cases.
                        headerFHS.Append("|");
                        headerBHS.Append("|");

                        // Only the FHS gets the message type, the fixed description and a fresh
                        // GUID as control id, so the same input produces a different FHS on each
                        // run.
                        headerFHS.Append("|ORU^R01^ORU_R01");
                        headerFHS.Append("|Combined HL7 messages using DALRIVIK developed Batch Combiner");
                        headerFHS.Append("|" + System.Guid.NewGuid().ToString()); // message control id
                        headerFHS.Append("|");

                        break;
                    }
                }

                // complete BHS
                headerBHS.Append("|");
                // The BHS tail is appended outside the loop, so it is present even when no MSH was
                // found.
                headerBHS.Append("|Combined HL7 messages using DALRIVIK developed Batch Combiner");
                headerBHS.Append("|");
                headerBHS.Append("|");

                // Two lines, FHS first and then BHS, which AddHeaderFooterSegment places above the
                // body.
                return headerFHS.ToString() + Environment.NewLine + headerBHS.ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Problem found in GetHeaderSection " + Environment.NewLine + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// BTS carries the message count zero-padded to five digits, so 3 gives "BTS|00003";
        /// PadLeft never shortens, so 123456 stays six digits. FTS reports a single batch, matching
        /// the one batch written per output file.
        /// </summary>
        static string GetFooterSection(string fileName, int msgCount)
        {
            string footerBTS = "";
            string footerFTS = "";

            try
            {
                footerBTS = "BTS|" + msgCount.ToString().PadLeft(5, '0');
                footerFTS = "FTS|1";

                return footerBTS + Environment.NewLine + footerFTS;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Problem found in GetFooterSection " + Environment.NewLine + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Opens in append mode, creating the file if missing, and closes it on every call, so each
        /// segment line costs one open and close; the content is followed by a line break.
        /// </summary>
        static void WriteToFile(string fileName, string content)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(fileName, true))
                {
                    sw.WriteLine(content);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Problem found in WriteToFile " + Environment.NewLine + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the path unchanged when no file has it; otherwise "archive\msg.hl7" becomes the
        /// pattern "archive\msg ({0}).hl7" and GetNextFilename picks the index.
        /// </summary>
        static string NextAvailableFilename(string path)
        {
            try
            {
                // Short-cut if already available
                if (!File.Exists(path))
                    return path;

                // Braces in the path are doubled so that string.Format keeps them as they are.
                path = path.Replace("{", "{{").Replace("}", "}}");

                // If path has extension then insert the number pattern just before the extension and return next filename
                if (Path.HasExtension(path))
                    return GetNextFilename(path.Insert(path.LastIndexOf(Path.GetExtension(path)), numberPattern));

                // Otherwise just append the pattern to the path and return next filename
                return GetNextFilename(path + numberPattern);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private static string GetNextFilename(string pattern)
        {
            try
            {
                // Formatting with 1 checks for a placeholder: without one the result equals the
                // pattern.
                string tmp = string.Format(pattern, 1);
                if (tmp == pattern)
                    throw new ArgumentException("The pattern must include an index place-holder", "pattern");

                if (!File.Exists(tmp))
                    return tmp; // short-circuit if no matches

                int min = 1, max = 2; // min is inclusive, max is exclusive/untested

                // Doubling finds an index with no file: with (1), (2) and (3) taken, (2) is taken
                // so min becomes 2 and max 4; (4) is free, so the loop stops. min stays on a taken
                // index and max on a free one.
                while (File.Exists(string.Format(pattern, max)))
                {
                    min = max;
                    max *= 2;
                }

                // Halves the gap until the taken and free indexes are adjacent: in the example
                // pivot 3 is taken, min becomes 3, and (4) is returned. The result is free and the
                // index before it is taken; with gaps in the numbering it need not be the lowest
                // free index.
                while (max != min + 1)
                {
                    int pivot = (max + min) / 2;
                    if (File.Exists(string.Format(pattern, pivot)))
                        min = pivot;
                    else
                        max = pivot;
                }

                return string.Format(pattern, max);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }

}
