/*
 * Zips each top-level file in a working directory into its own archive under a "zipped" subfolder,
 * then moves the original into a "processed" subfolder. Main takes the working directory from the
 * first argument or a default and passes the derived folders to ProcessBackupDir. ProcessBackupDir
 * lists file names through GetFiles, saves each archive with SaveProgress printing progress, and
 * moves the file. Static fields hold the output switch, the start and end times and the list of
 * finished names, which Main prints only on success. The first failure stops the run, and files
 * already moved stay where they are.
 */
using System.IO;
using Ionic;
using System.Collections;
using Ionic.Zip;

namespace TestFileZip
{
    class Program
    {
        /// <summary>
        /// Gates every status line in Main and ProcessBackupDir and the final wait for Enter, while
        /// SaveProgress prints regardless of it.
        /// </summary>
        static bool bolConsoleOutput = true;
        /// <summary>
        /// strOFileList grows as a comma-separated list, e.g. "a.bak, b.bak", one name per file
        /// that was both zipped and moved.
        /// </summary>
        static string strOTimeStart = "", strOTimeEnd = "", strOFileList = "";

        static void Main(string[] args)
        {
            strOTimeStart = System.DateTime.Now.ToString();            

            string strRootWorkingDir = args.Length > 0 ? args[0] : @"C:\ziptest";
            string strZipDir = Path.Combine(strRootWorkingDir, "zipped");

            string strProcessedDir = Path.Combine(strRootWorkingDir, "processed");
            if (bolConsoleOutput) { System.Console.WriteLine("Starting to process the backup directory..."); }
            // False means processing stopped at some file, so that file and the ones after it may
            // still sit in the working directory.
            if (ProcessBackupDir(strRootWorkingDir, strZipDir, strProcessedDir))
            {
                strOTimeEnd = System.DateTime.Now.ToString();
                if (bolConsoleOutput) { System.Console.WriteLine("Zipping files in the backup directory complete..."); }
                if (bolConsoleOutput) 
                { 
                    System.Console.WriteLine("Entire job complete!");
                    System.Console.WriteLine("Started: " + strOTimeStart);
                    System.Console.WriteLine("Finished: " + strOTimeEnd);
                    System.Console.WriteLine("Files Processed: " + strOFileList);
                }
            }
            else
            {
                if (bolConsoleOutput) { System.Console.WriteLine("Zipping files in the backup directory failed...halting."); }
            }
            // ReadLine holds the console window open until Enter is pressed.
            if (bolConsoleOutput) { System.Console.WriteLine("complete..."); System.Console.ReadLine(); }
        }

        /// <summary>
        /// Appends only bare file names, not paths, of the files directly in di, so subfolders are
        /// ignored and callers must rejoin each name with the directory.
        /// </summary>
        static void GetFiles(DirectoryInfo di, string searchPattern, ref ArrayList alDirFileList)
        {
            FileInfo finf;
            FileInfo[] fia = di.GetFiles(searchPattern);
            for (int x = 0; x < fia.Length; x++)
            {
                finf = fia[x];
                alDirFileList.Add(finf.Name);
            }
        }

        /// <summary>
        /// Handles DotNetZip save events, writing a line per archive and per entry and an in-place
        /// byte counter that justHadByteUpdate keeps from mixing with other lines.
        /// </summary>
        public static void SaveProgress(object sender, SaveProgressEventArgs e)
        {
            if (e.EventType == ZipProgressEventType.Saving_Started)
                System.Console.WriteLine("Saving: {0}", e.ArchiveName);
            else if (e.EventType == ZipProgressEventType.Saving_Completed)
            {
                justHadByteUpdate = false;
                System.Console.WriteLine();
                System.Console.WriteLine("Done: {0}", e.ArchiveName);
            }
            else if (e.EventType == ZipProgressEventType.Saving_BeforeWriteEntry)
            {
                // A byte counter line ends without a newline, so one is written first to keep
                // "Writing" on its own line.
                if (justHadByteUpdate)
                    System.Console.WriteLine();
                System.Console.WriteLine("  Writing: {0} ({1}/{2})",
                                          e.CurrentEntry.FileName, e.EntriesSaved, e.EntriesTotal);
                justHadByteUpdate = false;
            }
            else if (e.EventType == ZipProgressEventType.Saving_EntryBytesRead)
            {
                if (justHadByteUpdate)
                    System.Console.SetCursorPosition(0, System.Console.CursorTop);
                System.Console.Write("     {0}/{1} ({2:N0}%)",
                                          e.BytesTransferred, e.TotalBytesToTransfer,
                                          e.BytesTransferred / (0.01 * e.TotalBytesToTransfer));
                justHadByteUpdate = true;
            }
        }


        /// <summary>
        /// Shared across SaveProgress calls, it stays true only while the last console output is an
        /// unfinished counter line.
        /// </summary>
        static bool justHadByteUpdate = false;

        /// <summary>
        /// Returns true only when every listed file was zipped and moved, and false at the first
        /// ZipException or other exception.
        /// </summary>
        static bool ProcessBackupDir(string strDBBackupDir, string strZipDir, string strProcessedDir)
        {
            bool bolSuccess = true;

            try
            {
                ArrayList alDirFileList = new ArrayList();
                DirectoryInfo di = new DirectoryInfo(strDBBackupDir);

                if (bolConsoleOutput) { System.Console.WriteLine("Getting " + strDBBackupDir + " file list..."); }
                // "*.*" matches every file, including names without an extension.
                GetFiles(di, "*.*", ref alDirFileList);
                if (bolConsoleOutput) { System.Console.WriteLine("Processing files..."); }

                foreach (string strFileName in alDirFileList)
                {
                    if (bolConsoleOutput) { System.Console.WriteLine("Processing: " + strFileName + " ..."); }

                    string strFullyQualifiedFileName = Path.Combine(strDBBackupDir, strFileName);
                    FileInfo finfFile = new FileInfo(strFullyQualifiedFileName);
                    if (bolConsoleOutput) { System.Console.WriteLine("Zipping file: " + strFileName + " ..."); }

                    // A fresh ZipFile per source file gives each file its own archive, disposed
                    // right after saving.
                    using (ZipFile zip = new ZipFile())
                    {
                      try
                        {
                            zip.AddFile(strFullyQualifiedFileName);
                            zip.Comment = "This zip was created at " + System.DateTime.Now.ToString("G");
                            // Archives above 20,480,000 bytes are written as a split set of
                            // numbered segments instead of one file.
                            zip.MaxOutputSegmentSize = 20480000;
                            // Drops the extension so ".zip" can be appended, e.g. "db.bak" gives
                            // "db" and then "db.zip", "a.gz" gives "a.zip" and "README" "README.zip".
                            string strFileNoExt = Path.GetFileNameWithoutExtension(finfFile.Name);
                            zip.SaveProgress += SaveProgress;
                            // Files differing only by extension, such as "db.bak" and "db.log",
                            // both target the same "db.zip".
                            zip.Save(Path.Combine(strZipDir, strFileNoExt + ".zip"));
                        }
                        catch (ZipException)
                        {
                            // Returns at once, so neither this file nor any later file is moved.
                            bolSuccess = false;
                            if (bolConsoleOutput) { System.Console.WriteLine("An error occured when trying to zip files, please look into it. Execution stopping..."); }
                            return bolSuccess;
                        }
                    }

                    if (bolConsoleOutput) { System.Console.WriteLine("Zipping file: " + strFileName + " complete."); }
                    if (bolConsoleOutput) { System.Console.WriteLine("Moving file: " + strFileName + " to " + strProcessedDir + " ..."); }
                    // The move throws if a file of the same name already exists in the processed folder.
                    finfFile.MoveTo(Path.Combine(strProcessedDir, strFileName));
                    if (bolConsoleOutput) { System.Console.WriteLine("Moved file: " + strFileName + " to " + strProcessedDir); }
                    // Added only after the move succeeded, so a failed move leaves the name out of
                    // the list.
                    strOFileList += (strOFileList.Length > 0 ? ", " : "") + strFileName;
                }
            }
            catch (System.Exception)
            {
                // Any other failure, such as a missing folder or a name clash when moving, lands
                // here and ends the loop.
                bolSuccess = false;
                if (bolConsoleOutput) { System.Console.WriteLine("An error occured when trying to zip files, please look into it. Execution stopping..."); }
            }

            return bolSuccess;
        }
    }
}
