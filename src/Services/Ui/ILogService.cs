/*
 * Defines the log sink shared across the launcher: entries exposed as a read-only observable
 * collection, plus default level helpers. LogError, LogInfo and LogWarning forward to Add with a
 * fixed category.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using GameLauncher.Models;

namespace GameLauncher.Services.Ui
{
    public interface ILogService
    {
        ReadOnlyObservableCollection<LogEntry> Entries { get; }

        void Add(string category, string message);

        void Clear();

        ICollectionView CreateView();

        /// <summary>
        /// With this default body, debug messages are discarded unless an implementation supplies
        /// its own Debug.
        /// </summary>
        public void Debug(string msg)
        {
        }

        public void DebugWarn(string msg)
        {
        }

        public void LogError(string msg)
        {
            Add("Error", msg);
        }

        public void LogInfo(string msg)
        {
            Add("Info", msg);
        }

        public void LogWarning(string msg)
        {
            Add("Warning", msg);
        }
    }
}
