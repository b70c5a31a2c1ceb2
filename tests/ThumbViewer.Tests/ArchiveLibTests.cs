/*
 * Tests the archive helpers of Function and ArchiveLib against a small zip built in a fresh
 * temporary folder. xUnit creates a new class instance for every test, so each test gets its own
 * zip holding "img/x.txt", the folder entry "img/sub/" and "top.txt". Dispose deletes the folder
 * with everything the test added.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Common;
using Xunit;

namespace ThumbViewer.Tests
{
    public class ArchiveLibTests : IDisposable
    {
        /// <summary>
        /// A random name, so tests running at the same time never share a folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string zip;

        public ArchiveLibTests()
        {
            Directory.CreateDirectory(dir);
            zip = Path.Combine(dir, "a.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                Write(archive.CreateEntry("img/x.txt"), "x");
                // The trailing slash makes this a folder entry without data, while "img" exists
                // only as the prefix of other entries.
                archive.CreateEntry("img/sub/");
                Write(archive.CreateEntry("top.txt"), "top");
            }
        }

        public void Dispose()
        {
            // Recursive, so files and folders created by a test go too.
            Directory.Delete(dir, true);
        }

        private static void Write(ZipArchiveEntry entry, string text)
        {
            using (var s = entry.Open())
            {
                s.Write(Encoding.UTF8.GetBytes(text));
            }
        }

        private static string Read(Stream s)
        {
            // Disposing the reader also closes the stream it was given.
            using (var reader = new StreamReader(s))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void SubFilesInsideAZip()
        {
            // Paths inside the archive start with the archive's own path, as the tree builds them.
            var x = zip + @"\img\x.txt";
            // Not in the zip at first: it is created, read and removed by the test.
            var thumb = zip + @"\img\thumbs.db";
            Assert.Equal("x", Read(Function.OpenSubFile(zip, x)));
            Assert.Equal("top", Read(Function.OpenStream(zip + @"\top.txt", zip)));
            // A missing entry gives null, not an exception.
            Assert.Null(Function.OpenSubFile(zip, thumb));
            Assert.True(Function.SubFileExists(zip, x));
            Assert.False(Function.SubFileExists(zip, thumb));

            // Written twice: the second write replaces the entry. It is committed with the archive.
            for (int i = 1; i <= 2; i++)
            {
                // With an archive, the stream writes into an entry and the archive comes out; it
                // has to be disposed for the entry to reach the zip file.
                using (var s = Function.CreateSubFile(zip, thumb, true, out var archive))
                {
                    s.Write(Encoding.UTF8.GetBytes("thumb" + i));
                    // The entry stream is closed before the archive that owns it.
                    s.Dispose();
                    archive.Dispose();
                }
            }
            Assert.Equal("thumb2", Read(Function.OpenSubFile(zip, thumb)));
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Two writes still leave one entry, so the second replaced the first.
                Assert.Single(archive.Entries, e => e.FullName == "img/thumbs.db");
            }

            Function.RemoveSubItem(zip, thumb);
            Assert.False(Function.SubFileExists(zip, thumb));
            // Removing one entry leaves its neighbours.
            Assert.True(Function.SubFileExists(zip, x));
        }

        [Fact]
        public void SubFilesWithoutArchiveAreFiles()
        {
            var path = Path.Combine(dir, "thumbs.db");
            // With no archive, the path is a plain file, and a missing file gives null.
            Assert.Null(Function.OpenSubFile(null, path));
            // An empty archive path is handled like null.
            Assert.False(Function.SubFileExists(string.Empty, path));

            // Longer than the new text, so a write that only overwrote the first bytes would leave
            // old text behind.
            File.WriteAllText(path, "a longer old content");
            using (var s = Function.CreateSubFile(null, path, false, out var archive))
            {
                // No archive is opened for a plain file, so there is nothing extra to dispose.
                Assert.Null(archive);
                s.Write(Encoding.UTF8.GetBytes("new"));
            }
            Assert.Equal("new", Read(Function.OpenSubFile(null, path)));
            Assert.True(Function.SubFileExists(null, path));

            Function.RemoveSubItem(null, path);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void ArchiveTests()
        {
            Assert.True(ArchiveLib.IsArchive(zip));
            Assert.False(ArchiveLib.IsArchive(Path.Combine(dir, "none.zip")));
            Directory.CreateDirectory(Path.Combine(dir, "folder.zip"));
            // A folder with an archive's name is not an archive.
            Assert.False(ArchiveLib.IsArchive(Path.Combine(dir, "folder.zip")));

            // "img" exists only through its entries at the root; "img/sub/" is an entry of its own.
            Assert.True(ArchiveLib.HasSubFolder(zip, zip));
            Assert.True(ArchiveLib.HasSubFolder(zip, zip + @"\img"));
            // "img/sub/" has no entries below it.
            Assert.False(ArchiveLib.HasSubFolder(zip, zip + @"\img\sub"));
        }

        [Fact]
        public void AddFilesToArchiveKeepsTheFolderTree()
        {
            var src = Path.Combine(dir, "src");
            Directory.CreateDirectory(Path.Combine(src, "empty"));
            File.WriteAllText(Path.Combine(src, "f.txt"), "f");
            var single = Path.Combine(dir, "g.txt");
            File.WriteAllText(single, "g");

            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
            {
                // The prefix uses a backslash, yet the entries come out with forward slashes. A
                // folder brings its whole tree, including its empty subfolder, while a single file
                // lands directly under the prefix.
                ArchiveLib.AddFilesToArchive(archive, @"img\", new[] { src, single });
            }
            using (var archive = ZipFile.OpenRead(zip))
            {
                var names = archive.Entries.Select(e => e.FullName).ToArray();
                // Asserts that the expected names are among all names, which also hold the entries
                // from the constructor.
                Assert.Subset(names.ToHashSet(), new[] { "img/src/", "img/src/empty/", "img/src/f.txt", "img/g.txt" }.ToHashSet());
                Assert.Equal("f", Read(archive.GetEntry("img/src/f.txt").Open()));
            }
        }
    }
}
