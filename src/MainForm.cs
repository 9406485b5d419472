/*
 * Shows a list of files with their modified, created, accessed and EXIF capture times, and lets
 * the user set those times on the selected rows from one date picker. Each row is a FileItem built
 * from a path, added at startup from the paths passed in and later through an open-file dialog.
 * Each Set button applies the picker value to the selected rows and then calls Refresh on each row
 * so it shows the stored time. The Refresh button calls Refresh on every row, not only the
 * selected ones. Selecting a single row loads its capture time, or else its modified time, into
 * the picker.
 */
using System;
using System.Windows.Forms;

namespace FFFileTime
{
    class MainForm : Form
    {
        private ListView _list;
        private FlowLayoutPanel _buttons;
        private DateTimePicker _picker;

        public MainForm(string[] files)
        {
            Text = "FFFileTime";
            Width = 900;
            Height = 500;

            _list = new ListView();
            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.ShowItemToolTips = true;
            _list.Dock = DockStyle.Fill;
            // The column order fixes the subitem indexes: 1 is modified, 2 created, 3 accessed and
            // 4 captured.
            _list.Columns.Add("Name", 200);
            _list.Columns.Add("Modified", 140);
            _list.Columns.Add("Created", 140);
            _list.Columns.Add("Accessed", 140);
            _list.Columns.Add("Captured", 140);
            _list.SelectedIndexChanged += new EventHandler(List_SelectedIndexChanged);

            _buttons = new FlowLayoutPanel();
            _buttons.Dock = DockStyle.Top;
            _buttons.AutoSize = true;
            AddButton("Add...", new EventHandler(Add_Click));
            _picker = new DateTimePicker();
            _picker.Format = DateTimePickerFormat.Custom;
            // This is the same layout as the times in the list, so 3 Feb 2001 04:05:06 reads
            // 2001.02.03 04:05:06 in both places.
            _picker.CustomFormat = "yyyy.MM.dd HH:mm:ss";
            _picker.Width = 150;
            _buttons.Controls.Add(_picker);
            AddButton("Set modified", delegate { SetSelected(delegate(FileItem item) { item.FileInfo.LastWriteTime = _picker.Value; }); });
            AddButton("Set created", delegate { SetSelected(delegate(FileItem item) { item.FileInfo.CreationTime = _picker.Value; }); });
            AddButton("Set accessed", delegate { SetSelected(delegate(FileItem item) { item.FileInfo.LastAccessTime = _picker.Value; }); });
            AddButton("Set captured", new EventHandler(SetCaptured_Click));
            AddButton("Refresh", new EventHandler(Refresh_Click));

            // WinForms docks controls in reverse order of the collection, so the fill-docked list
            // is added before the top-docked panel. That way the panel takes the top and the list
            // fills the rest.
            Controls.Add(_list);
            Controls.Add(_buttons);
            AddFiles(files);
        }

        private void AddButton(string text, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.Click += click;
            _buttons.Controls.Add(button);
        }

        private void AddFiles(string[] files)
        {
            // Each path becomes one row, so the same path added twice gives two rows, and an empty
            // array adds nothing.
            foreach (string file in files)
            {
                _list.Items.Add(new FileItem(file));
            }
        }

        private void Add_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Multiselect = true;
                // Cancelling adds nothing, and the using block disposes the dialog either way.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    AddFiles(dialog.FileNames);
                }
            }
        }

        private void SetSelected(Action<FileItem> set)
        {
            // The cast to FileItem holds because only AddFiles adds rows. An exception from the
            // setter ends the loop and leaves the later selected rows unchanged.
            foreach (FileItem item in _list.SelectedItems)
            {
                set(item);
                item.Refresh();
            }
        }

        private void SetCaptured_Click(object sender, EventArgs e)
        {
            foreach (FileItem item in _list.SelectedItems)
            {
                // Rows without EXIF data are skipped silently, so a mixed selection changes only
                // the pictures.
                if (item.HasExif)
                {
                    item.ExifTime = _picker.Value;
                    item.Refresh();
                }
            }
        }

        private void Refresh_Click(object sender, EventArgs e)
        {
            foreach (FileItem item in _list.Items)
            {
                item.Refresh();
            }
        }

        private void List_SelectedIndexChanged(object sender, EventArgs e)
        {
            // With no row or several rows selected, the picker keeps its value. For example,
            // selecting a second row leaves the first row's time in place.
            if (_list.SelectedItems.Count == 1)
            {
                FileItem item = (FileItem)_list.SelectedItems[0];
                _picker.Value = item.HasExif ? item.ExifTime : item.FileInfo.LastWriteTime;
            }
        }
    }
}
