using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Television
{
    // Watches folders and all below them, and hands the full paths of what was created, changed, deleted or
    // renamed over as one batch, on the main thread, once the folders have been quiet for a moment
    sealed class Watch : MonoBehaviour
    {
        // A video being copied changes many times
        const float Quiet = 1f;
        readonly ConcurrentDictionary<string, bool> changed = new();
        readonly List<FileSystemWatcher> watchers = new();
        Action<IReadOnlyCollection<string>> handler = null!;
        volatile bool fresh;
        float quietFor;

        public static void Start(GameObject holder, Action<IReadOnlyCollection<string>> changed, string[] folders)
        {
            var watch = holder.AddComponent<Watch>();
            watch.handler = changed;
            foreach (var folder in folders)
            {
                var watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size };
                watcher.Created += (_, e) => watch.Seen(e.FullPath);
                watcher.Changed += (_, e) => watch.Seen(e.FullPath);
                watcher.Deleted += (_, e) => watch.Seen(e.FullPath);
                watcher.Renamed += (_, e) =>
                {
                    watch.Seen(e.OldFullPath);
                    watch.Seen(e.FullPath);
                };
                watcher.EnableRaisingEvents = true;
                watch.watchers.Add(watcher);
            }
        }

        // On the watchers' threads
        void Seen(string path)
        {
            changed[path] = true;
            fresh = true;
        }

        void Update()
        {
            if (fresh)
            {
                fresh = false;
                quietFor = 0;
                return;
            }
            if (changed.IsEmpty || (quietFor += Time.unscaledDeltaTime) < Quiet) return;
            var batch = changed.Keys.ToList();
            foreach (var path in batch) changed.TryRemove(path, out _);
            handler(batch);
        }
    }
}
