/*
 * Runs the main window on real files in a fresh temporary folder and checks what the list shows
 * and what the Set and Refresh buttons write to disk. Each test builds files with MakeFile, opens
 * the form with Open, finds controls by type and caption with Find, and clicks buttons through
 * PerformClick. The image tests rely on sample pictures named original.jpg, digitized.jpg and
 * unset.jpg in the working directory; other names become small text files. Dispose disposes the
 * form and deletes the folder after each test.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FFFileTime
{
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// A random name under the temp path gives every test instance its own folder.
        /// </summary>
        private string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private MainForm _form;

        public MainFormTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            if (_form != null)
            {
                _form.Dispose();
            }
            // The form is disposed first, and the recursive delete then removes every file the
            // test made.
            Directory.Delete(_dir, true);
        }

        // A file in the temp folder: a copy of a test image, or else a small text file.
        private string MakeFile(string name, DateTime modified)
        {
            string path = Path.Combine(_dir, name);
            // The name is looked up relative to the working directory, so a sample image there is
            // copied. Otherwise the file's text is its own name, which the a.txt content check
            // relies on.
            if (File.Exists(name))
            {
                File.Copy(name, path);
            }
            else
            {
                File.WriteAllText(path, name);
            }
            // This is set last so the given time replaces whatever time the copy or write left.
            File.SetLastWriteTime(path, modified);
            return path;
        }

        // Opens the main window as Program does and returns its list.
        private ListView Open(params string[] files)
        {
            // The form is kept in a field so Dispose can close it.
            _form = new MainForm(files);
            _form.Show();
            return Find<ListView>(_form, null);
        }

        private T Find<T>(Control parent, string text) where T : Control
        {
            // The search is depth-first and returns the first control of type T, in Controls
            // order, whose caption matches. A null text matches any caption, and the result is
            // null if nothing matches.
            foreach (Control control in parent.Controls)
            {
                if (control is T && (text == null || control.Text == text))
                {
                    return (T)control;
                }
                T found = Find<T>(control, text);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        [Fact]
        public void ListsTheFilesNamedAtStart()
        {
            ListView list = Open(MakeFile("a.txt", new DateTime(2001, 2, 3, 4, 5, 6)), MakeFile("original.jpg", new DateTime(2002, 1, 1)));

            Assert.Equal(2, list.Items.Count);
            Assert.Equal("a.txt", list.Items[0].Text);
            // Column 1 is the modified time in yyyy.MM.dd HH:mm:ss, so a midnight time still shows
            // 00:00:00.
            Assert.Equal("2001.02.03 04:05:06", list.Items[0].SubItems[1].Text);
            Assert.Equal("original.jpg", list.Items[1].Text);
            Assert.Equal("2002.01.01 00:00:00", list.Items[1].SubItems[1].Text);
        }

        [Fact]
        public void CapturedColumnComesFromTheExifDate()
        {
            string noExif = Path.Combine(_dir, "plain.jpg");
            using (Bitmap bitmap = new Bitmap(8, 8))
            {
                // This JPEG is expected to have no capture date, so its row has only four
                // subitems, like the text file named text.jpg.
                bitmap.Save(noExif, ImageFormat.Jpeg);
            }

            Assert.Equal("2015.06.01 14:30:00", new FileItem(MakeFile("original.jpg", DateTime.Now)).SubItems[4].Text);
            Assert.Equal("2016.07.02 10:00:00", new FileItem(MakeFile("digitized.jpg", DateTime.Now)).SubItems[4].Text);
            // Each sample gives its own captured text. Index 4 exists only when a capture date is
            // read.
            Assert.Equal("1800.01.01 00:00:00", new FileItem(MakeFile("unset.jpg", DateTime.Now)).SubItems[4].Text);
            Assert.Equal(4, new FileItem(noExif).SubItems.Count);
            Assert.Equal(4, new FileItem(MakeFile("text.jpg", DateTime.Now)).SubItems.Count);
        }

        [Fact]
        public void SetModifiedChangesTheSelectedFiles()
        {
            DateTime old = new DateTime(2001, 1, 1);
            DateTime set = new DateTime(2020, 5, 6, 7, 8, 9);
            ListView list = Open(MakeFile("a.txt", old), MakeFile("b.txt", old), MakeFile("c.txt", old));

            list.Items[0].Selected = true;
            // b.txt stays unselected to show that only the selected files change.
            list.Items[2].Selected = true;
            Find<DateTimePicker>(_form, null).Value = set;
            Find<Button>(_form, "Set modified").PerformClick();

            Assert.Equal(set, File.GetLastWriteTime(Path.Combine(_dir, "a.txt")));
            Assert.Equal(old, File.GetLastWriteTime(Path.Combine(_dir, "b.txt")));
            Assert.Equal(set, File.GetLastWriteTime(Path.Combine(_dir, "c.txt")));
            Assert.Equal("2020.05.06 07:08:09", list.Items[0].SubItems[1].Text);
            Assert.Equal("2020.05.06 07:08:09", list.Items[2].SubItems[1].Text);
        }

        [Fact]
        public void RefreshShowsTimesChangedOutside()
        {
            string path = MakeFile("a.txt", new DateTime(2001, 1, 1));
            ListView list = Open(path);

            File.SetLastWriteTime(path, new DateTime(2010, 10, 10, 10, 10, 10));
            Find<Button>(_form, "Refresh").PerformClick();

            Assert.Equal("2010.10.10 10:10:10", list.Items[0].SubItems[1].Text);
        }

        [Fact]
        public void SetCapturedKeepsTheModifiedTimeAndSkipsFilesWithoutExif()
        {
            DateTime old = new DateTime(2001, 1, 1);
            ListView list = Open(MakeFile("original.jpg", old), MakeFile("a.txt", old));
            DateTimePicker picker = Find<DateTimePicker>(_form, null);

            list.Items[0].Selected = true;
            // Selecting one picture loads its capture time into the picker. Adding a.txt to the
            // selection then leaves the picker as it is.
            Assert.Equal(new DateTime(2015, 6, 1, 14, 30, 0), picker.Value);
            list.Items[1].Selected = true;
            picker.Value = new DateTime(2020, 5, 6, 7, 8, 9);
            Find<Button>(_form, "Set captured").PerformClick();

            Assert.Equal(old, File.GetLastWriteTime(Path.Combine(_dir, "original.jpg")));
            Assert.Equal(old, File.GetLastWriteTime(Path.Combine(_dir, "a.txt")));
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(_dir, "a.txt")));
            Assert.Equal("2020.05.06 07:08:09", list.Items[0].SubItems[4].Text);
            // Only the two dates' bytes change: the picture is not re-encoded.
            Encoding latin1 = Encoding.GetEncoding(28591);
            string expected = latin1.GetString(File.ReadAllBytes("original.jpg")).Replace("2015:06:01 14:30:00", "2020:05:06 07:08:09").Replace("2016:07:02 10:00:00", "2020:05:06 07:08:09");
            Assert.Equal(expected, latin1.GetString(File.ReadAllBytes(Path.Combine(_dir, "original.jpg"))));
        }

        [Fact]
        public void CaptureDatesKeepTheExifFormatInAnyCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Finnish formatting uses separators other than the EXIF colons, so any
            // culture-dependent parsing or formatting would fail here.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fi-FI");
            try
            {
                string path = MakeFile("original.jpg", DateTime.Now);
                Assert.Equal(new DateTime(2015, 6, 1, 14, 30, 0), new FileItem(path).ExifTime);
                new FileItem(path).ExifTime = new DateTime(2020, 5, 6, 7, 8, 9);
                Assert.Contains("2020:05:06 07:08:09", File.ReadAllText(path, Encoding.GetEncoding(28591)));
            }
            finally
            {
                // The culture is restored in finally so later tests on this thread keep their
                // culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
