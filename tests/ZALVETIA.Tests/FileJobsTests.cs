/*
 * Checks file helpers that report success as 1 and failure as 0 instead of throwing: copy, move
 * and delete, folder creation and checks, file size and dates, and Base64 conversion both ways.
 * Every file lives under the shared TempDir root.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Xunit;

namespace ZALVETIA.Tests
{
    public class FileJobsTests : IClassFixture<TempDir>
    {
        private readonly TempDir dir;

        public FileJobsTests(TempDir dir) { this.dir = dir; }

        [Fact]
        public void CopyMoveDeleteAndDirectories()
        {
            string source = dir.File("a.txt", "abc");
            string copy = Path.Combine(dir.Root, "sub", "b.txt");
            // The target folder "sub" does not exist yet, so Copy has to create it.
            Assert.Equal(1, FileTools.Copy(source, copy));
            Assert.Equal("abc", File.ReadAllText(copy));

            string moved = Path.Combine(dir.Root, "moved", "c.txt");
            Assert.Equal(1, FileTools.Move(copy, moved));
            Assert.False(File.Exists(copy));
            Assert.True(File.Exists(moved));
            // Moving again after the source is gone gives 0.
            Assert.Equal(0, FileTools.Move(copy, moved));

            Assert.Equal(1, FileTools.Delete(moved));
            Assert.False(File.Exists(moved));
            // Deleting a file that is already missing still gives 1.
            Assert.Equal(1, FileTools.Delete(moved));
            // An empty source path gives 0.
            Assert.Equal(0, FileTools.Copy("", copy));

            string created = Path.Combine(dir.Root, "new", "deep");
            // Kreiraj is given a file path and creates only its folder, not a folder named
            // "file.pdf".
            Assert.Equal(1, KreiranjeDirektorija.Kreiraj(Path.Combine(created, "file.pdf")));
            Assert.True(Directory.Exists(created));
            Assert.False(Directory.Exists(Path.Combine(created, "file.pdf")));
            Assert.Equal(1, FileTools.DirectoryExists(created));
            // A missing "missing.txt" inside an existing folder gives 1, while a missing "missing"
            // gives 0.
            Assert.Equal(1, FileTools.DirectoryExists(Path.Combine(created, "missing.txt")));
            Assert.Equal(0, FileTools.DirectoryExists(Path.Combine(created, "missing")));
            Assert.Equal(0, FileTools.DirectoryExists(""));
            Assert.Equal(0, KreiranjeDirektorija.Kreiraj(" "));
        }

        [Fact]
        public void CheckFileGivesSizeAndClarionDates()
        {
            string file = dir.File("size.bin", new string('x', 1000));
            var stamp = new DateTime(2024, 3, 1, 12, 0, 0);
            File.SetLastWriteTime(file, stamp);
            // Dates come back as day numbers counted from 1800-12-28, so the modified date equals
            // the days from that base to 2024-03-01.
            Assert.Equal(1, FileTools.cs_check_file(file, out int size, out int onDisk, out int created, out int modified));
            Assert.Equal(1000, size);
            Assert.True(onDisk >= size);
            Assert.Equal((stamp.Date - new DateTime(1800, 12, 28)).Days, modified);
            // Day 80000 falls in January 2020, so a file created on the day of the run passes.
            Assert.True(created > 80000);
            // A missing file gives 0 and zero sizes.
            Assert.Equal(0, FileTools.cs_check_file(dir.File("none.bin"), out size, out onDisk, out created, out modified));
            Assert.Equal(0, size);
        }

        [Fact]
        public void Base64RoundTripAndInvalidInput()
        {
            byte[] data = new byte[300];
            // A fixed seed gives the same 300 bytes on every run, and 300 is a multiple of 3, so
            // the Base64 text has no padding.
            new Random(5).NextBytes(data);
            string input = dir.File("data.bin");
            File.WriteAllBytes(input, data);
            string b64 = dir.File("data.b64"), back = dir.File("back.bin");
            Assert.Equal(1, FileToBase64.ConvertFileToBase64(input, b64));
            // The Base64 file holds a single line with no line breaks.
            Assert.Equal(Convert.ToBase64String(data), File.ReadAllText(b64));
            Assert.Equal(1, Base64ToFile.ConvertBase64ToFile(b64, back));
            Assert.Equal(data, File.ReadAllBytes(back));

            // Invalid Base64 gives 0 and leaves no output file.
            Assert.Equal(0, Base64ToFile.ConvertBase64ToFile(dir.File("bad.b64", "not*base64"), dir.File("bad.bin")));
            Assert.False(File.Exists(dir.File("bad.bin")));
            Assert.Equal(0, FileToBase64.ConvertFileToBase64(dir.File("none"), b64));
        }
    }
}
