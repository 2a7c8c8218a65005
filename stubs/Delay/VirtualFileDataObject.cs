// Stand-in for the VirtualFileDataObject drag-out helper (namespace Delay), which no registry
// serves, with the members the window calls. Instead of handing the shell virtual files, it
// writes each file's content to a folder of its own when the drag starts and drags those files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            List<string> paths = new List<string>();
            foreach (FileDescriptor file in dataObject.files)
            {
                string path = System.IO.Path.Combine(folder, file.Name);
                using (Stream stream = File.Create(path))
                    file.StreamContents(stream);
                if (file.ChangeTimeUtc.HasValue)
                    File.SetLastWriteTimeUtc(path, file.ChangeTimeUtc.Value);
                paths.Add(path);
            }
            DataObject drag = new DataObject(DataFormats.FileDrop, paths.ToArray());
            if (dataObject.data != null)
                drag.SetData(dataObject.data);
            dataObject.PerformedDropEffect = DragDrop.DoDragDrop(dragSource, drag, allowedEffects);
            if (dataObject.endAction != null)
                dataObject.endAction(dataObject);
            return dataObject.PerformedDropEffect;
        }
    }
}
