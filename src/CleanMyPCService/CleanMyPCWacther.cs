/*
 * Tracks what the Recycle Bin folders hold and their total size, and deletes them on request.
 * StartWatcher starts a background scan that fills FilesToDelete (lowercased path to byte length)
 * and DirectoriesToDelete, and attaches FileSystemWatchers whose callbacks keep those collections
 * and TrashSize up to date. Updates to the collections are serialized on
 * addingToDeleteCollectionLock. Size reports go out through TrashSizeChanged only after the scan
 * finishes, while monitoring is on, the bin has changed, the timer flag is set and no clean is
 * running, and they are throttled by a backoff. StartClean deletes a snapshot on its own thread,
 * reports progress and completion, then rescans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using CleanMyPC.Common;
using Common;
using Microsoft.Win32;
using SearchHelper;
using System.Security.AccessControl;
using System.Management;
using System.Security.Principal;
namespace CleanMyPCService
{
    public class CleanMyPCWacther
    {
        /// <summary>
        /// One watcher per existing recycler folder; StartWatcher creates the list and StopWatcher
        /// disposes and clears it.
        /// </summary>
        static List<FileSystemWatcher> watchers;
        /// <summary>
        /// Backing delegate for FileSystemEntryDeleted; it is only replaced through Interlocked, so
        /// handlers subscribed from different threads are not lost.
        /// </summary>
        static Action<string> fileSystemEntryDeletedHandler;
        #region properties

        #region publics

        public static Action<long> TrashSizeChanged = null;
        public static Action<double> CleanProgressChanged = null;
        public static CleanFinishedAction CleanFinished = null;

        /// <summary>
        /// Read once when the class initializes; both the size scan and the watchers iterate this
        /// list.
        /// </summary>
        public static List<string> recycles = RecycleCleaner.GetAllRecyclers();
        /// <summary>
        /// Keys are lowercased full paths so that watcher events, rename events and the scan all
        /// produce the same key; values are the last byte length seen, and TrashSize moves by the
        /// same amounts.
        /// </summary>
        public static Dictionary<string, long> FilesToDelete = new Dictionary<string, long>();
        public static List<string> DirectoriesToDelete = new List<string>();
        /// <summary>
        /// Set under addingToDeleteCollectionLock while a clean runs; RaiseTrashSizeChanged sends
        /// nothing while it is true.
        /// </summary>
        public static bool cleaningInProgress = false;

        #endregion

        #region privates
        /// <summary>
        /// Guards the two collections and the TrashSize changes made with them, which come from
        /// watcher callbacks, the scan thread and the cleaning thread.
        /// </summary>
        private static object addingToDeleteCollectionLock = new object();
        private static object startStopWatcherLock = new object();
        private static bool doRecycleMonitoring = false;
        public static bool DoRecycleMonitoring { get { return doRecycleMonitoring; } set { doRecycleMonitoring = value; CleanMyPCService.Log("DoRecycleMonitoring changed: " + value.ToString()); } }
        private static bool sizeComputed = false;
        private static Thread computingSizeThread = null;
        private static Thread cleaningThread = null;
        private static bool recycleBinChanged = false;
        private static bool recycleBinTimerElapsed = false;
        private static long trashSize = 0L;
        /// <summary>
        /// Seconds after _dateTime before the next unforced report may go out; it is also
        /// decremented once per unforced call.
        /// </summary>
        private static int _skip = 0;
        /// <summary>
        /// Doubles on each Skip call and goes back to 1 once an hour has passed since
        /// _dateTimeHour.
        /// </summary>
        private static int _skipFactor = 1;
        private static DateTime _dateTime = DateTime.UtcNow;
        private static DateTime _dateTimeHour = DateTime.UtcNow;

        /// <summary>
        /// Lengthens the report backoff. Example: the first call in a fresh hour adds 60 and sets
        /// the factor to 2, the next adds 120, then 240, so three calls leave _skip at 420 unless
        /// it is reset.
        /// </summary>
        internal static void Skip()
        {
            if (DateTime.UtcNow > _dateTimeHour.AddHours(1d)) { _skipFactor = 1; _dateTimeHour = DateTime.UtcNow; }
            _skip += 60 * _skipFactor;
            _skipFactor *= 2;
        }

        /// <summary>
        /// Clears the backoff and restarts the window from now; this runs whenever a report is sent
        /// or the window lapses.
        /// </summary>
        internal static void SkipZero()
        {
            _skip = 0;
            _dateTime = DateTime.UtcNow;
        }
        #endregion
        #endregion

        #region events

        /// <summary>
        /// Each accessor reads the delegate, builds the combined or reduced delegate, and publishes
        /// it only if the field still holds what was read; otherwise it retries from the newer
        /// value.
        /// </summary>
        public static event Action<string> FileSystemEntryDeleted
        {
            add
            {
                Action<string> original;
                var current = fileSystemEntryDeletedHandler;
                do
                {
                    original = current;
                    var updated = (Action<string>)Delegate.Combine(original, value);
                    // If another thread changed the field in between, CompareExchange returns that
                    // newer delegate, which differs from original, so the loop rebuilds from it.
                    current = Interlocked.CompareExchange(ref fileSystemEntryDeletedHandler, updated, original);
                }
                while (current != original);
            }

            remove
            {
                Action<string> original;
                var current = fileSystemEntryDeletedHandler;
                do
                {
                    original = current;
                    var updated = (Action<string>)Delegate.Remove(original, value);
                    current = Interlocked.CompareExchange(ref fileSystemEntryDeletedHandler, updated, original);
                }
                while (current != original);
            }
        }

        #endregion

        #region public methos

        /// <summary>
        /// Setting true immediately attempts a report; the scan sets this when it finishes.
        /// </summary>
        public static bool SizeComputed { get { return sizeComputed; } set { sizeComputed = value; if (value == true) { RaiseTrashSizeChanged(trashSize); } } }
        public static bool RecycleBinChanged { get { return recycleBinChanged; } set { recycleBinChanged = value; } }
        public static bool RecycleBinTimerElapsed { get { return recycleBinTimerElapsed; } set { recycleBinTimerElapsed = value; } }
        public static long TrashSize { get { return trashSize; } set { if (trashSize != value) { trashSize = value; } } }

        /// <summary>
        /// Both branches require the same chain: scan done, monitoring on, bin changed, timer flag
        /// set, not cleaning, and a subscriber present. A forced call reports at once and resets
        /// the backoff. An unforced call reports only when _skip seconds have passed since
        /// _dateTime.
        /// </summary>
        public static void RaiseTrashSizeChanged(long newtrashSize, bool force = false)
        {
            if (force)
            {
                if (sizeComputed)
                {
                    if (DoRecycleMonitoring)
                    {
                        if (RecycleBinChanged)
                        {
                            if (RecycleBinTimerElapsed && cleaningInProgress == false)
                            {
                                if (TrashSizeChanged != null)
                                {
                                    SkipZero();
                                    TrashSizeChanged(newtrashSize);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                if (sizeComputed)
                {
                    if (DoRecycleMonitoring)
                    {
                        if (RecycleBinChanged)
                        {
                            if (RecycleBinTimerElapsed && cleaningInProgress == false)
                            {
                                if (TrashSizeChanged != null)
                                {
                                    // A window more than an hour old is discarded first, so
                                    // accumulated backoff does not carry past an hour.
                                    if (DateTime.UtcNow > _dateTime.AddHours(1d)) SkipZero();
                                    if (DateTime.UtcNow >= _dateTime.AddSeconds(_skip))
                                    {
                                        SkipZero();
                                        TrashSizeChanged(newtrashSize);
                                    }
                                    // Every unforced call that reaches this point counts down,
                                    // whether or not it reported. Example: after a report,
                                    // SkipZero sets _skip to 0, this makes it -1, and the next
                                    // line sets it back to 0. With _skip at 60, sixty quick calls
                                    // bring it to zero, and the next call reports.
                                    _skip--;
                                    if (_skip <= 0) SkipZero();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// CompareExchange with null for both arguments changes nothing and returns the current
        /// delegate. Invoking that snapshot means a concurrent unsubscribe cannot null it between
        /// the check and the call.
        /// </summary>
        private static void RaiseFileSystemEntryDeleted(string path)
        {
            var handler = Interlocked.CompareExchange(ref fileSystemEntryDeletedHandler, null, null);
            if (handler != null)
                handler(path);
        }

        /// <summary>
        /// True only when monitoring is on and the tracked size is strictly above the user
        /// threshold; equal is not enough.
        /// </summary>
        public static bool NeedCleanRecycle
        {
            get
            {
                if ((!DoRecycleMonitoring))
                    return false;
                if (TrashSize > UserSettings.Current.AdvancedRecycleMonitorSize)
                    return true;
                else
                    return false;
            }
        }
        #endregion

        #region start and stop watcher

        /// <summary>
        /// The scan thread starts before the watchers exist, so an entry can be added by both. The
        /// add methods lock and, when a key is already present, adjust TrashSize by the difference
        /// in size, so that entry is not counted twice.
        /// </summary>
        public static void StartWatcher()
        {
            lock (startStopWatcherLock)
            {
                CleanMyPCService.Log("Recycle monitoring: starting watcher");

                // As a background thread it does not keep the process alive; it gets the caller's
                // cultures.
                computingSizeThread = new Thread(ComputeTrashSize) { IsBackground = true, Name = "CMS: Computing Recycle Bin size" };
                computingSizeThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
                computingSizeThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                computingSizeThread.Start();

                watchers = new List<FileSystemWatcher>();

                foreach (string recycleBinpath in recycles)
                {
                    if (Directory.Exists(recycleBinpath))
                        {
                            CleanMyPCService.Log("Recycle monitoring: Trying this folder: " + recycleBinpath);

                            // A folder that cannot be watched is logged and skipped, and the
                            // remaining folders are still tried.
                            try
                            {
                                FileSystemWatcher watcher = new FileSystemWatcher(recycleBinpath);
                                watcher.IncludeSubdirectories = true;
                                // Including Size makes a growing file raise Changed, so its stored
                                // length can be refreshed.
                                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size;
                                watcher.Changed += OnChanged;
                                watcher.Created += OnChanged;
                                watcher.Deleted += OnChanged;
                                watcher.Renamed += OnRenamed;

                                watchers.Add(watcher);
                                watcher.EnableRaisingEvents = true;
                            }
                            catch (Exception exc) { CleanMyPCService.Log("Recycle monitoring: Trying this folder: " + recycleBinpath + "\n" + exc.ToString()); }
                        }
                    }
                    CleanMyPCService.Log("Recycle monitoring: watchers are working: " + watchers.Count);
                    CleanMyPCService.Log("Recycle monitoring tracking is: " + (UserSettings.Current == null ? "" : "configured") + " by user settings");
                    // A zero or negative threshold leaves monitoring off, which blocks every size
                    // report and makes NeedCleanRecycle false.
                    DoRecycleMonitoring = UserSettings.Current.AdvancedRecycleMonitorSize > 0;
            }
        }

        /// <summary>
        /// Each watcher is shut down in its own try, so one failure does not stop the rest. The
        /// scan thread is then ended and all tracking state emptied, so a later StartWatcher
        /// rebuilds from scratch.
        /// </summary>
        public static void StopWatcher()
        {
            lock (startStopWatcherLock)
            {
                CleanMyPCService.Log("Recycle monitoring: stopping watcher");
                foreach (FileSystemWatcher watcher in watchers)
                {
                    CleanMyPCService.Log("Recycle monitoring: trying to remove watcher: " + watcher.Path);
                    try
                    {
                        watcher.EnableRaisingEvents = false;
                        watcher.Dispose();
                    }
                    catch (Exception exc) { CleanMyPCService.Log("Recycle monitoring: Trying this folder: " + watcher.Path + "\n" + exc.ToString()); }
                }
                watchers.Clear();

                if (computingSizeThread != null)
                {
                    try
                    {
                        computingSizeThread.Abort();
                    }
                    catch { }
                    computingSizeThread = null;
                }
                FilesToDelete.Clear();
                DirectoriesToDelete.Clear();

                trashSize = 0L;
                // Until the next scan completes, reports stay off.
                sizeComputed = false;
                CleanMyPCService.Log("Recycle monitoring: watcher stopped");
            }
        }

        #endregion

        #region folder watcher event

        private static void OnChanged(object source, FileSystemEventArgs e)
        {
            CleanMyPCService.Log("do recycle monitoring: " + DoRecycleMonitoring);
            // Lowercased to match the keys used by the scan and by the other callbacks.
            string entryPath = e.FullPath.ToLower();

            switch (e.ChangeType)
            {
                // A new file is added with its size and a report is attempted. A new directory is
                // recorded and scanned, which adds every file and subfolder beneath it.
                case WatcherChangeTypes.Created:
                    {
                        RecycleBinChanged = true;
                        if ((File.Exists(entryPath)))
                        {
                            if (!FileIOHelper.IsIgnoredFile(entryPath))
                            {
                                AddFileToDeleteCollection(entryPath);
                                RaiseTrashSizeChanged(trashSize);
                            }
                        }
                        else if (Directory.Exists(entryPath))
                        {
                            {
                                AddDirectoryToDeleteCollection(entryPath);
                                ComputeTrashDirSize(entryPath);
                                RaiseTrashSizeChanged(trashSize);
                            }
                        }
                        // Only names that look like recycler items are passed on to
                        // FileSystemEntryDeleted subscribers.
                        if (IsValidDeletedFileOrFolder(entryPath))
                            RaiseFileSystemEntryDeleted(entryPath);
                        break;
                    }
                // Refreshes the stored size without reporting; a later report carries the new
                // total.
                case WatcherChangeTypes.Changed:
                    {
                        RecycleBinChanged = true;
                        if (File.Exists(entryPath) && !FileIOHelper.IsIgnoredFile(entryPath))
                        {
                            AddFileToDeleteCollection(entryPath);
                        }
                        break;
                    }
                // A tracked file gives back its stored size. A tracked directory drops itself and
                // every entry under it. Exceptions are swallowed.
                case WatcherChangeTypes.Deleted:
                    {
                        try
                        {
                            lock (addingToDeleteCollectionLock)
                            {
                                if (FilesToDelete.ContainsKey(entryPath))
                                {
                                    TrashSize -= FilesToDelete[entryPath];
                                    FilesToDelete.Remove(entryPath);
                                }
                                else if (DirectoriesToDelete.Contains(entryPath))
                                {
                                    RemoveDirectoryFromDeleteCollections(entryPath);
                                }
                            }
                        }
                        catch { }
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Moves the entry to its new key and keeps its size, so TrashSize is unchanged; an unknown
        /// old path is ignored.
        /// </summary>
        private static void OnRenamed(object source, RenamedEventArgs e)
        {
            string oldPath = e.OldFullPath.ToLower();
            string newPath = e.FullPath.ToLower();
            lock (addingToDeleteCollectionLock)
            {
                long fileSize;
                if (FilesToDelete.TryGetValue(oldPath, out fileSize))
                {
                    FilesToDelete.Remove(oldPath);
                    FilesToDelete.Add(newPath, fileSize);
                }
                else if (DirectoriesToDelete.Contains(oldPath))
                {
                    DirectoriesToDelete.Remove(oldPath);
                    DirectoriesToDelete.Add(newPath);
                }
            }
        }

        #endregion

        #region helpers

        #region file/dir add/remove

        private static bool IsValidDeletedFileOrFolder(string fullPath)
        {
            bool valid = !String.IsNullOrEmpty(fullPath);
            if (valid)
            {
                string fileName = Path.GetFileName(fullPath);
                string dir = Path.GetFileNameWithoutExtension(fullPath);
                string folder = Path.GetDirectoryName(fullPath);
                string root = Path.GetPathRoot(fullPath);
                // Only the drive letter is kept; a path with no root falls back to "c".
                if (!String.IsNullOrEmpty(root))
                    root = root.Substring(0, 1);
                else
                    root = "c";
                long number;
                valid = ((SystemProfiler.OsVersion >= SystemProfiler.OS.Win8) && (dir.StartsWith(@"$R", StringComparison.OrdinalIgnoreCase)) && (dir.Length == 8) && (File.Exists(Path.Combine(folder, @"$I" + fileName.Substring(2, fileName.Length - 2)))))
                    || ((SystemProfiler.OsVersion < SystemProfiler.OS.Win8) && (dir.StartsWith("D" + root, StringComparison.OrdinalIgnoreCase) && (long.TryParse(dir.Substring(2, dir.Length - 2), out number))));
            }
            return valid;
        }

        /// <summary>
        /// Duplicate paths are ignored, so directories reported both by the scan and by a watcher
        /// appear once.
        /// </summary>
        private static void AddDirectoryToDeleteCollection(string fullPath)
        {
            lock (addingToDeleteCollectionLock)
            {
                if (!DirectoriesToDelete.Contains(fullPath))
                {
                    DirectoriesToDelete.Add(fullPath);
                }
            }
        }

        /// <summary>
        /// Reads the length from disk. For a path already tracked, TrashSize moves by the
        /// difference: 100 to 150 bytes adds 50. If reading the length throws, for example because
        /// the file is gone, nothing is recorded.
        /// </summary>
        private static void AddFileToDeleteCollection(string fullPath)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(fullPath);

                lock (addingToDeleteCollectionLock)
                {
                    if (FilesToDelete.ContainsKey(fullPath))
                    {
                        long oldSize = FilesToDelete[fullPath];
                        FilesToDelete[fullPath] = fileInfo.Length;
                        TrashSize += FilesToDelete[fullPath] - oldSize;
                    }
                    else
                    {
                        FilesToDelete.Add(fullPath, fileInfo.Length);
                        TrashSize += FilesToDelete[fullPath];
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Used by the scan, with the same accounting as the string overload; it lowercases the
        /// path itself.
        /// </summary>
        private static void AddFileToDeleteCollection(FileInfo file)
        {
            string fullPath = file.FullName.ToLower();
            try
            {
                lock (addingToDeleteCollectionLock)
                {
                    if (FilesToDelete.ContainsKey(fullPath))
                    {
                        long oldSize = FilesToDelete[fullPath];
                        FilesToDelete[fullPath] = file.Length;
                        TrashSize += FilesToDelete[fullPath] - oldSize;
                    }
                    else
                    {
                        FilesToDelete.Add(fullPath, file.Length);
                        TrashSize += FilesToDelete[fullPath];
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The Deleted callback calls this while holding the lock. Matching keys are gathered first
        /// and removed in a second pass, because a dictionary cannot change during enumeration.
        /// Their summed sizes are then subtracted.
        /// </summary>
        private static void RemoveDirectoryFromDeleteCollections(string fullPath)
        {
            long deletedFolderSize = 0L;
            DirectoriesToDelete.Remove(fullPath);
            List<string> filesToRemove = new List<string>();
            foreach (var pair in FilesToDelete)
            {
                if (pair.Key.StartsWith(fullPath))
                {
                    filesToRemove.Add(pair.Key);
                    deletedFolderSize += pair.Value;
                }
            }

            foreach (string item in filesToRemove)
            {
                FilesToDelete.Remove(item);
            }
            // The list is walked backwards so that RemoveAt does not shift entries not yet
            // checked.
            for (int i = DirectoriesToDelete.Count - 1; i >= 0; i--)
            {
                if (DirectoriesToDelete[i].StartsWith(fullPath))
                {
                    DirectoriesToDelete.RemoveAt(i);
                }
            }
            TrashSize -= deletedFolderSize;
        }
        #endregion

        /// <summary>
        /// Scans every existing recycler and then marks the size as computed, which triggers a
        /// report attempt. It runs on the scan thread from StartWatcher, or inline from
        /// RefreshTrashSize.
        /// </summary>
        public static void ComputeTrashSize()
        {
            foreach (string recycle in recycles)
            {
                if (Directory.Exists(recycle))
                {
                    ComputeTrashDirSize(recycle);
                }
            }
            SizeComputed = true;
            computingSizeThread = null;
            RaiseTrashSizeChanged(trashSize);
        }

        /// <summary>
        /// Zeroes the total and replaces both collections, then rescans on the calling thread.
        /// Reports stay off until the rescan ends.
        /// </summary>
        public static void RefreshTrashSize()
        {
            trashSize = 0;
            SizeComputed = false;
            lock (addingToDeleteCollectionLock)
            {
                FilesToDelete = new Dictionary<string, long>();
                DirectoriesToDelete = new List<string>();
            }
            ComputeTrashSize();
        }

        private static void ComputeTrashDirSize(string recycle)
        {
            DirectoryInfo dir = new DirectoryInfo(recycle);
            // Folders and files found under the root go to the add methods, which lowercase their
            // paths.
            FileIOHelper.FindAllFileSystemEntries(dir, "*.*", folders => { foreach (var folder in folders) AddDirectoryToDeleteCollection(folder.FullName.ToLower()); }, files => { foreach (var file in files) AddFileToDeleteCollection(file); }, false, false);
        }
        #endregion

        /// <summary>
        /// Sends an unforced report, so the backoff applies.
        /// </summary>
        public static void UpdateState()
        {
            RaiseTrashSizeChanged(trashSize);
        }

        #region clean

        /// <summary>
        /// A negative availableSize means there is no limit. Otherwise each file larger than the
        /// remaining budget is skipped and summaryLocked is set. Example: with a budget of 100 and
        /// files of 60 and 50 bytes, the first is deleted and leaves 40, and the second is skipped.
        /// </summary>
        public static void StartClean(long availableSize)
        {
            cleaningThread = new Thread(() =>
            {
                try
                {
                    Dictionary<string, long> localFilesToDelete;
                    List<string> localDirsToDelete;
                    long recycleBinSize;
                    // The snapshot is taken under the lock, so watcher events during deletion
                    // cannot change what is being enumerated.
                    lock (addingToDeleteCollectionLock)
                    {
                        cleaningInProgress = true;
                        recycleBinSize = TrashSize;
                        localFilesToDelete = new Dictionary<string, long>(FilesToDelete);
                        localDirsToDelete = new List<string>(DirectoriesToDelete);
                    }

                    bool locked = false;
                    bool summaryLocked = false;
                    long deletedSize = 0;
                    long currentClenedSize = 0;
                    double lastReportedProgress = 0.0;
                    foreach (var pair in localFilesToDelete)
                    {
                        if (availableSize >= 0)
                        {
                            if (pair.Value > availableSize) { summaryLocked = true; continue; }
                        }
                        if (FileIOHelper.DeleteFile(pair.Key))
                        {
                            availableSize -= pair.Value;
                            deletedSize += pair.Value;
                        }
                        else
                        {
                            // A failed delete sets locked and stops tracking the file.
                            locked = true;
                            lock (addingToDeleteCollectionLock)
                            {
                                if (FilesToDelete.ContainsKey(pair.Key))
                                {
                                    TrashSize -= FilesToDelete[pair.Key];
                                    FilesToDelete.Remove(pair.Key);
                                }
                            }
                        }
                        currentClenedSize += pair.Value;
                        // Progress is scaled to 95% of the size at the start and only reported in
                        // steps of at least 0.5. Example: with a 1000-byte bin, a 10-byte file
                        // gives 0.95 and is reported; a following 4-byte file gives 1.33, which is
                        // not.
                        double progressToReport = currentClenedSize * 95d / recycleBinSize;
                        if (progressToReport - lastReportedProgress >= 0.5) { if (CleanProgressChanged != null)CleanProgressChanged(progressToReport); lastReportedProgress = progressToReport; }
                    }

                    // Directories are removed only when every byte of the snapshot was deleted.
                    // Sorting by length and walking from the end removes longer, deeper paths
                    // before their parents.
                    if (deletedSize == recycleBinSize)
                    {
                        localDirsToDelete.Sort((s1, s2) => s1.Length - s2.Length);

                        for (int i = localDirsToDelete.Count - 1; i >= 0; i--)
                        {
                            FileIOHelper.DeleteDirectory(localDirsToDelete[i], true);
                        }
                    }

                    if (CleanProgressChanged != null)CleanProgressChanged(100.0);
                    // Gets the bytes deleted, whether any file was skipped for the budget, and
                    // whether any deletion failed.
                    if (CleanFinished != null) CleanFinished(deletedSize, summaryLocked, locked);
                }
                catch (Exception)
                {
                }
                finally
                {
                    // The rescan in finally rebuilds tracking from disk after a full, partial or
                    // failed clean. Clearing cleaningInProgress afterwards lets reports resume.
                    RefreshTrashSize();
                    lock (addingToDeleteCollectionLock)
                    {
                        cleaningInProgress = false;
                    }
                }
            }) { IsBackground = true, Name = "CMS: Cleaning Recycle Bin" };
            cleaningThread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            cleaningThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            cleaningThread.Start();
        }

        /// <summary>
        /// Clears cleaningInProgress whether or not a cleaning thread existed.
        /// </summary>
        public static void CancelClean()
        {
            if (cleaningThread != null)
            {
                try
                {
                    cleaningThread.Abort();
                }
                catch { }
            }
            cleaningInProgress = false;
        }
        #endregion
    }
}
