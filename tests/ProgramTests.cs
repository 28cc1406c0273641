/*
 * End-to-end tests that launch the built program through dotnet on a fresh temp folder and check
 * its console output and the files it leaves behind. The first test expects each top-level file to
 * be zipped into zipped/ and moved to processed/, with a large file split into parts and
 * subfolders left alone. The second expects a failed save to halt the run with the source file
 * untouched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Xunit;

namespace TestFileZip.Tests
{
    // Runs the built program as a user does, on folders made in a temp directory.
    public class ProgramTests
    {
        static string Run(string strWorkingDir)
        {
            // The working directory is the test output folder so the relative TestFileZip.dll
            // resolves there.
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.ArgumentList.Add("TestFileZip.dll");
            psi.ArgumentList.Add(strWorkingDir);
            using var proc = Process.Start(psi)!;
            // Closing stdin at once means any console read in the program meets end-of-input
            // instead of waiting for a key.
            proc.StandardInput.Close();
            // Output is read to the end before WaitForExit, so a full pipe buffer cannot leave
            // both processes waiting on each other.
            string strOutput = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            return strOutput;
        }

        [Fact]
        public void ZipsEachTopLevelFileAndMovesItToProcessed()
        {
            string strDir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(strDir, "zipped"));
            Directory.CreateDirectory(Path.Combine(strDir, "processed"));
            Directory.CreateDirectory(Path.Combine(strDir, "sub"));
            File.WriteAllText(Path.Combine(strDir, "sub", "keep.bak"), "keep");
            File.WriteAllText(Path.Combine(strDir, "db.bak"), "database backup");
            File.WriteAllText(Path.Combine(strDir, "notes.gz"), "notes");
            // That is 20,580,000 bytes of seeded random data, which barely compresses, so the
            // archive stays large enough that the test expects a second part, big.z01.
            byte[] bytBig = new byte[20480000 + 100000];
            new Random(1).NextBytes(bytBig);
            File.WriteAllBytes(Path.Combine(strDir, "big.bak"), bytBig);

            string strOutput = Run(strDir);

            Assert.Contains("Entire job complete!", strOutput);
            // Substring(17) drops the "Files Processed: " prefix, and Trim removes a trailing
            // carriage return.
            string strList = strOutput.Split('\n').Single(l => l.StartsWith("Files Processed: ")).Trim().Substring(17);
            // The names are sorted because the listed order is not fixed.
            Assert.Equal(new[] { "big.bak", "db.bak", "notes.gz" }, strList.Split(", ").OrderBy(s => s));
            foreach (var (strName, strZip) in new[] { ("db.bak", "db.zip"), ("notes.gz", "notes.zip") })
            {
                using var zip = ZipFile.Read(Path.Combine(strDir, "zipped", strZip));
                Assert.StartsWith("This zip was created at", zip.Comment);
                var ms = new MemoryStream();
                zip.Entries.Single().Extract(ms);
                Assert.Equal(File.ReadAllBytes(Path.Combine(strDir, "processed", strName)), ms.ToArray());
            }
            Assert.True(File.Exists(Path.Combine(strDir, "zipped", "big.zip")));
            Assert.True(File.Exists(Path.Combine(strDir, "zipped", "big.z01")));
            Assert.Equal(bytBig, File.ReadAllBytes(Path.Combine(strDir, "processed", "big.bak")));
            // Only subdirectories may remain at the top level.
            Assert.Empty(Directory.GetFiles(strDir));
            Assert.Equal("keep", File.ReadAllText(Path.Combine(strDir, "sub", "keep.bak")));
            Directory.Delete(strDir, true);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HaltsAndLeavesTheOriginalWhenTheZipCannotBeSaved(bool bolDirInTheWay)
        {
            string strDir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(strDir, "processed"));
            // Without zipped/ the save fails; with a directory standing at zipped/a.zip it fails too.
            if (bolDirInTheWay) { Directory.CreateDirectory(Path.Combine(strDir, "zipped", "a.zip")); }
            File.WriteAllText(Path.Combine(strDir, "a.bak"), "a");

            string strOutput = Run(strDir);

            Assert.Contains("Zipping files in the backup directory failed...halting.", strOutput);
            // The original must neither be reported as done nor moved to processed/.
            Assert.DoesNotContain("Zipping file: a.bak complete.", strOutput);
            Assert.True(File.Exists(Path.Combine(strDir, "a.bak")));
            Assert.False(File.Exists(Path.Combine(strDir, "processed", "a.bak")));
            Directory.Delete(strDir, true);
        }
    }
}
