/*
 * Tests run the HL7Batcher program end to end by invoking its entry point with three folder
 * arguments and checking the files it leaves behind. Each test builds its own messages, batch and
 * archive folders under a temporary root. Dispose restores the working directory, which a test may
 * change, and then removes that root. Run swaps console output and input so refusal messages can
 * be asserted and any read from input gets an empty reader.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace HL7Batcher.Tests
{
    // Program keeps its folders in static fields, so every test stays in this one class.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new class instance per test, so each test gets its own uniquely named
        /// temporary root.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory("hl7batcher").FullName;
        readonly string startFolder = Directory.GetCurrentDirectory();

        public void Dispose()
        {
            // The first test sets the current directory inside root, so it is restored before root
            // is deleted.
            Directory.SetCurrentDirectory(startFolder);
            Directory.Delete(root, true);
        }

        // Fresh messages, batch and archive folders under the test's root.
        (string In, string Batch, string Arch) Folders(string name)
        {
            string dir = Path.Combine(root, name);
            var folders = (Path.Combine(dir, "in"), Path.Combine(dir, "batch"), Path.Combine(dir, "arch"));
            Directory.CreateDirectory(folders.Item1);
            Directory.CreateDirectory(folders.Item2);
            Directory.CreateDirectory(folders.Item3);
            return folders;
        }

        /// <summary>
        /// The id is used three times: as the last digit of MSH-7, as the control id and as the PID
        /// id. For example, id "2" gives MSH-7 "20260102".
        /// </summary>
        static string Msh(string facility, string id) =>
            "MSH|^~\\&|APP|" + facility + "|RAPP|RFAC|2026010" + id + "||ORU^R01|" + id + "|P|2.3\nPID|1||" + id + "\n";

        static string Run(params string[] args)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(""));
            // The args array is wrapped as the entry point's single parameter, and output is
            // captured because SetOut ran first.
            Assembly.Load("HL7Batcher").EntryPoint.Invoke(null, new object[] { args });
            return output.ToString();
        }

        [Fact]
        public void BatchesMessagesByLabAndArchivesSources()
        {
            var (inDir, batch, arch) = Folders("run");
            string north1 = Msh("north lab^12^X", "1"), north2 = Msh("North Lab", "3");
            // A facility name may hold the letters of a header tag, and MSH-7 may be empty.
            string south = Msh("BHS south lab&9", "2").Replace("|20260102|", "||");
            File.WriteAllText(Path.Combine(inDir, "a.hl7"), "");
            File.WriteAllText(Path.Combine(inDir, "b.hl7"), "");
            // The program reads the files in the order the folder lists them, and the old batch is read second.
            string[] listed = Directory.GetFiles(inDir);
            // Content is written after listing, so listed[0] holds two fresh messages and
            // listed[1] holds an old batch wrapping north2, whatever the folder order.
            File.WriteAllText(listed[0], north1 + south);
            File.WriteAllText(listed[1], "FHS|^~\\&|OLDAPP|North Lab\nBHS|^~\\&|OLDAPP|North Lab\n" + north2 + "BTS|1\nFTS|1\n");
            // A .tmp file left over from an earlier run is appended to; the old trailer in it is dropped too.
            File.WriteAllText(Path.Combine(batch, "North Lab.tmp"), "BTS|1\nFTS|1\n");

            // The folder arguments are relative to this parent of the messages folder.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(inDir));
            Run("in", "batch", "arch");

            // Per the expected file names, "north lab^12^X" and "North Lab" share one batch, and
            // the count is zero-padded to five digits.
            AssertBatch(Path.Combine(batch, "Batch_North Lab.hl7"), new[] { north1, north2 }, "BTS|00002");
            AssertBatch(Path.Combine(batch, "Batch_BHS South Lab.hl7"), new[] { south }, "BTS|00001");
            Assert.Empty(Directory.GetFiles(batch, "*.tmp"));
            // Every source file is moved out of the messages folder and archived under its own
            // name.
            Assert.Empty(Directory.GetFiles(inDir));
            Assert.Equal(new[] { "a.hl7", "b.hl7" }, Directory.GetFiles(arch).Select(Path.GetFileName).OrderBy(n => n));
        }

        // FHS and BHS carry MSH-2 to MSH-7 of the first message, each in 13 fields with or without MSH-7;
        // the messages follow, then BTS and FTS.
        static void AssertBatch(string path, string[] messages, string bts)
        {
            string[] lines = File.ReadAllLines(path).Where(l => l != "").ToArray();
            // Fields 1 to 6 are MSH-2 through MSH-7. For north1 these are "^~\&|APP|north
            // lab^12^X|RAPP|RFAC|20260101|".
            string header = string.Join("|", messages[0].Split('|')[1..7]) + "|";
            Assert.StartsWith("FHS|" + header, lines[0]);
            Assert.StartsWith("BHS|" + header, lines[1]);
            // Thirteen pieces means twelve fields after the tag, even when MSH-7 is empty.
            Assert.All(lines[..2], line => Assert.Equal(13, line.Split('|').Length));
            Assert.Equal(string.Concat(messages).Split('\n', StringSplitOptions.RemoveEmptyEntries).Append(bts).Append("FTS|1"), lines.Skip(2));
        }

        [Fact]
        public void TakenNamesGetTheNextFreeNumber()
        {
            var (inDir, batch, arch) = Folders("clash");
            string message = Msh("Lab", "1");
            File.WriteAllText(Path.Combine(inDir, "a.hl7"), message);
            // a.hl7 through "a (3).hl7" are taken, so the new archive copy must be "a (4).hl7".
            foreach (string name in new[] { "a.hl7", "a (1).hl7", "a (2).hl7", "a (3).hl7" })
                File.WriteAllText(Path.Combine(arch, name), "old " + name);
            File.WriteAllText(Path.Combine(batch, "Batch_Lab.hl7"), "old batch");

            Run(inDir, batch, arch);

            Assert.Equal(message, File.ReadAllText(Path.Combine(arch, "a (4).hl7")));
            Assert.Contains(message.Split('\n')[0], File.ReadAllText(Path.Combine(batch, "Batch_Lab (1).hl7")));
            // Existing files keep their old content and are not overwritten.
            Assert.Equal("old a (3).hl7", File.ReadAllText(Path.Combine(arch, "a (3).hl7")));
            Assert.Equal("old batch", File.ReadAllText(Path.Combine(batch, "Batch_Lab.hl7")));
        }

        [Fact]
        public void RefusalsPrintTheirMessage()
        {
            // Any argument count other than three is refused.
            Assert.Contains("3 parameters must be supplied", Run("only one"));

            var (inDir, batch, arch) = Folders("missing");
            File.WriteAllText(Path.Combine(inDir, "a.hl7"), Msh("Lab", "1"));
            string missing = Path.Combine(root, "nowhere");
            Assert.Contains(missing + " does not exist.", Run(inDir, missing, arch));
            // After a refusal the source file stays in the messages folder.
            Assert.True(File.Exists(Path.Combine(inDir, "a.hl7")));

            (inDir, batch, arch) = Folders("invalid");
            // The "/" makes the facility unusable as a file name.
            File.WriteAllText(Path.Combine(inDir, "a.hl7"), Msh("North/South", "1"));
            Assert.Contains("Sending facility is not a valid file name", Run(inDir, batch, arch));
            Assert.True(File.Exists(Path.Combine(inDir, "a.hl7")));

            (inDir, batch, arch) = Folders("encoding");
            // "MSH||" leaves MSH-2 empty, so no encoding characters follow the tag.
            File.WriteAllText(Path.Combine(inDir, "a.hl7"), "MSH||APP|Lab|RAPP|RFAC|20260101||ORU^R01|1|P|2.3\n");
            Assert.Contains("File encoding characters not found", Run(inDir, batch, arch));
        }
    }
}
