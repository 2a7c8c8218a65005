// Stand-in for the VirtualFileDataObject drag-out helper (namespace Delay), which no registry
// serves, with the members the window calls. Instead of handing the shell virtual files, it
// writes each file's content to a folder of its own when the pointer leaves the window during the
// drag, and offers those files as a file drop from then on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace Delay
{
    public class VirtualFileDataObject
    {
        private readonly Action<VirtualFileDataObject> startAction;
        private readonly Action<VirtualFileDataObject> endAction;
        private FileDescriptor[] files = new FileDescriptor[0];
        private object data;

        public VirtualFileDataObject(Action<VirtualFileDataObject> startAction, Action<VirtualFileDataObject> endAction)
        {
            this.startAction = startAction;
            this.endAction = endAction;
        }

        public bool IsAsynchronous { get; set; }

        public DragDropEffects PerformedDropEffect { get; private set; }

        public class FileDescriptor
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public DateTime? ChangeTimeUtc { get; set; }
            public Action<Stream> StreamContents { get; set; }
        }

        public void SetData(IEnumerable<FileDescriptor> fileDescriptors)
        {
            files = fileDescriptors.ToArray();
        }

        /// <summary>
        /// Other data, dragged along for drop targets inside the program.
        /// </summary>
        public void SetData(object value)
        {
            data = value;
        }

        public static DragDropEffects DoDragDrop(DependencyObject dragSource, VirtualFileDataObject dataObject, DragDropEffects allowedEffects)
        {
            if (dataObject.startAction != null)
                dataObject.startAction(dataObject);
            DataObject drag = new DataObject();
            if (dataObject.data != null)
                drag.SetData(dataObject.data);
            // Drop targets in the window get the dragged data alone. Once the pointer leaves the
            // window, the files are written and offered to other programs as a file drop.
            Window window = Window.GetWindow(dragSource);
            QueryContinueDragEventHandler leave = (sender, e) =>
            {
                POINT cursor;
                if (window == null || drag.GetDataPresent(DataFormats.FileDrop) || !GetCursorPos(out cursor))
                    return;
                Point inWindow = window.PointFromScreen(new Point(cursor.X, cursor.Y));
                if (inWindow.X < 0 || inWindow.Y < 0 || inWindow.X > window.ActualWidth || inWindow.Y > window.ActualHeight)
                    drag.SetData(DataFormats.FileDrop, dataObject.WriteFiles());
            };
            DragDrop.AddQueryContinueDragHandler(dragSource, leave);
            try
            {
                dataObject.PerformedDropEffect = DragDrop.DoDragDrop(dragSource, drag, allowedEffects);
            }
            finally
            {
                DragDrop.RemoveQueryContinueDragHandler(dragSource, leave);
            }
            if (dataObject.endAction != null)
                dataObject.endAction(dataObject);
            return dataObject.PerformedDropEffect;
        }

        /// <summary>
        /// Each file's content, written to a folder of its own.
        /// </summary>
        private string[] WriteFiles()
        {
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            List<string> paths = new List<string>();
            foreach (FileDescriptor file in files)
            {
                string path = System.IO.Path.Combine(folder, file.Name);
                using (Stream stream = File.Create(path))
                    file.StreamContents(stream);
                if (file.ChangeTimeUtc.HasValue)
                    File.SetLastWriteTimeUtc(path, file.ChangeTimeUtc.Value);
                paths.Add(path);
            }
            return paths.ToArray();
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT point);
    }
}
