using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GarraNor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs an engine as the window does and waits for the end of the run.
    /// </summary>
    static class EngineRun
    {
        /// <summary>
        /// A LOCALPATH as the window lays it out, with its Metadata_plus folder.
        /// </summary>
        public static string NewLocalPath()
        {
            string localPath = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(localPath, "Metadata_plus"));
            return localPath;
        }

        /// <summary>
        /// StartSync (full) or ApplyChanges, then the errors SyncCompleted reports at the end.
        /// </summary>
        public static List<SyncError> Sync(BaseSyncEngine engine, bool full)
        {
            List<SyncError> errors = null;
            var done = new ManualResetEventSlim();
            BaseSyncEngine.SyncCompletedHandler handler = (sender, errorList, notifications, signal) =>
            {
                if (signal == null)
                {
                    errors = errorList;
                    done.Set();
                }
            };
            engine.SyncCompleted += handler;
            try
            {
                SpinWait.SpinUntil(() => !engine.IsEngineBusy, 30000);
                if (full)
                    engine.StartSync();
                else
                    engine.ApplyChanges();
                Assert.True(done.Wait(60000), "the sync did not end");
                SpinWait.SpinUntil(() => !engine.IsEngineBusy, 30000);
                return errors;
            }
            finally
            {
                engine.SyncCompleted -= handler;
            }
        }
    }
}
