using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Globalization;

namespace FFFileTime
{
    class FileItem : ListViewItem
    {
        private FileInfo _file;
        private DateTime _exifTime;
        private bool _hasExif = false;

        public FileItem(FileInfo file)
            : base()
        {
            _file = file;
            this.ToolTipText = file.FullName;

            string ext = file.Extension.ToLower();
            // Only JPEG and TIFF files are read for a capture date; matching ".tif" as a prefix
            // also covers ".tiff".
            if (ext == ".jpg" || ext == ".jpeg" || ext.StartsWith(".tif"))
            {
                try
                {
                    // Any read or decode failure leaves _hasExif false, so no capture-date column
                    // is added.
                    _exifTime = GetExifTime();
                    _hasExif = true;
                }
                catch
                {
                }
            }
            UpdateSubItems();
        }

        public FileItem(string fileName)
            : this(new FileInfo(fileName))
        {
        }

        private List<ListViewSubItem> CreateSubItems()
        {
            List<ListViewSubItem> items = new List<ListViewSubItem>();

            items.Add(new ListViewItem.ListViewSubItem(this, _file.LastWriteTime.ToString("yyyy.MM.dd HH:mm:ss")));
            items.Add(new ListViewItem.ListViewSubItem(this, _file.CreationTime.ToString("yyyy.MM.dd HH:mm:ss")));
            items.Add(new ListViewItem.ListViewSubItem(this, _file.LastAccessTime.ToString("yyyy.MM.dd HH:mm:ss")));
            // The capture-date column appears only for files where a date was read.
            if(_hasExif)
                items.Add(new ListViewItem.ListViewSubItem(this, _exifTime.ToString("yyyy.MM.dd HH:mm:ss")));

            return items;
        }

        public void Refresh()
        {
            _file.Refresh();
            // Only files that had a date are re-read; a failed re-read drops the column for good.
            if (_hasExif)
            {
                try
                {
                    _exifTime = GetExifTime();
                }
                catch (Exception)
                {
                    // Unset the flag, so the column is not added if the refresh fails
                    _hasExif = false;
                }
            }
            UpdateSubItems();
        }

        private void UpdateSubItems()
        {
            SubItems.Clear();
            Name = _file.Name;
            Text = _file.Name;
            SubItems.AddRange(CreateSubItems().ToArray());
        }

        public FileInfo FileInfo
        {
            get { return _file; }
        }

        public DateTime ExifTime
        {
            get { return _exifTime; }
            set
            {
                // Capture the modified time before the rewrite, because writing the file back
                // would otherwise stamp it with the current time.
                _file.Refresh();
                DateTime lastWrite = _file.LastWriteTime;
                _exifTime = value;
                StoreExifTime(_exifTime);
                // Restore the modified time taken above, so editing the capture date leaves the
                // file's own modified time as it was.
                _file.LastWriteTime = lastWrite;
            }
        }

        public bool HasExif
        {
            get { return _hasExif; }
            set { _hasExif = value; }
        }

        private DateTime GetExifTime()
        {
            using (FileStream inputStream = _file.OpenRead())
            using (Image image = Image.FromStream(inputStream, true, false))
            {
                // DateTimeOriginal is tried first, then DateTimeDigitized; if both lack the tag,
                // an exception is thrown.
                if (image.PropertyIdList.Length > 0)
                {
                    // 36867: DateTimeOriginal, 36868: DateTimeDigitized
                    try
                    {
                        return GetExifTimeFromProperty(image, 36867);
                    }
                    catch { }
                    try
                    {
                        return GetExifTimeFromProperty(image, 36868);
                    }
                    catch { }
                    
                }
            }
            throw new Exception("No DateTime info found in image.");
        }

        private void StoreExifTime(DateTime time)
        {
            // The whole file is copied into memory first so it can be written back over the same
            // path; GDI+ keeps the source stream in use while the Image is alive.
            MemoryStream buffer = new MemoryStream();
            using (FileStream inputStream = _file.OpenRead())
            {
                int read = 0;
                byte[] buf = new byte[1024];
                // Copy input file into memory 
                do
                {
                    read = inputStream.Read(buf, 0, buf.Length);
                    if (read > 0)
                    {
                        buffer.Write(buf, 0, read);
                    }
                } while (read > 0);
                inputStream.Close();
                // Decode the copy from its start
                buffer.Position = 0;
                // Modify image in memory
                using (Image image = Image.FromStream(buffer, true, false))
                {
                    if (image.PropertyIdList.Length > 0)
                    {
                        // 36867: DateTimeOriginal, 36868: DateTimeDigitized
                        try
                        {
                            StoreExifTimeToProperty(image, 36867, time);
                        }
                        catch { }
                        try
                        {
                            StoreExifTimeToProperty(image, 36868, time);
                        }
                        catch { }
                    }
                    // Only the dates' own bytes are written back, so the picture is not re-encoded.
                    // If neither tag exists, both stores fail silently and the file is still
                    // written back unchanged.
                    byte[] bytes = buffer.ToArray();
                    foreach (PropertyItem property in image.PropertyItems)
                    {
                        if (property.Id == 36867 || property.Id == 36868)
                        {
                            StoreTagValue(bytes, property);
                        }
                    }
                    File.WriteAllBytes(_file.FullName, bytes);
                    image.Dispose();
                }
            }
        }

        private static DateTime GetExifTimeFromProperty(Image image, int propertyId)
        {
            PropertyItem property = image.GetPropertyItem(propertyId);
            string str = Encoding.UTF8.GetString(property.Value);
            // EXIF ASCII values end with a NUL terminator, which would make ParseExact fail.
            if (str.EndsWith("\0"))
            {
                str = str.Substring(0, str.Length - 1);
            }
            // A date that cannot be parsed yields 1800-01-01 instead of throwing, so the caller
            // does not fall back to the Digitized tag.
            DateTime dt = new DateTime(1800, 1, 1);
            try
            {
                dt = DateTime.ParseExact(str, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch { }
            return dt;
        }

        private static void StoreExifTimeToProperty(Image image, int propertyId, DateTime date)
        {
            PropertyItem property = image.GetPropertyItem(propertyId);
            // EXIF stores dates as "yyyy:MM:dd HH:mm:ss" plus a NUL, e.g. "2015:06:01 14:30:00\0",
            // 20 bytes.
            string str = date.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture) + "\0";
            property.Value = Encoding.UTF8.GetBytes(str);
            image.SetPropertyItem(property);
        }

        // Writes an ASCII tag's value over the old one of the same length in the file's EXIF
        // (JPEG) or TIFF bytes, found by the tag's directory entry: id, type, count, offset.
        private static void StoreTagValue(byte[] file, PropertyItem property)
        {
            // A JPEG's EXIF block follows "Exif\0\0"; a TIFF file is one from its first byte.
            int exif = Encoding.GetEncoding(28591).GetString(file).IndexOf("Exif\0\0", StringComparison.Ordinal);
            int header = exif < 0 ? 0 : exif + 6;
            bool little = file[header] == 'I';
            for (int at = header + 8; at + 12 <= file.Length; at++)
            {
                if (ReadNumber(file, at, 2, little) == property.Id && ReadNumber(file, at + 2, 2, little) == property.Type
                    && ReadNumber(file, at + 4, 4, little) == property.Len)
                {
                    Array.Copy(property.Value, 0, file, header + ReadNumber(file, at + 8, 4, little), property.Len);
                    return;
                }
            }
        }

        private static long ReadNumber(byte[] file, int at, int size, bool little)
        {
            long number = 0;
            for (int i = 0; i < size; i++)
            {
                number = number << 8 | file[at + (little ? size - 1 - i : i)];
            }
            return number;
        }
    }
}
