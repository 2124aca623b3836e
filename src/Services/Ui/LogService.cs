/*
 * Collects log entries from any thread and shows them in a collection bound by the UI. Add and
 * Clear only enqueue onto an unbounded channel. A single background reader drains it in batches of
 * up to 100 and applies each batch on the WPF dispatcher under the lock registered for binding.
 * Clear travels through the channel as a marker entry with the category "__CLEAR__".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using GameLauncher.Models;

namespace GameLauncher.Services.Ui
{
    public class LogService : ILogService, IDisposable
    {
        private readonly ObservableCollection<LogEntry> _entries = [];
        private readonly Channel<LogEntry> _channel;
        private readonly Task _processingTask;
        private readonly object _lockObject = new();
        private volatile bool _disposed;

        public LogService()
        {
            Entries = new ReadOnlyObservableCollection<LogEntry>(_entries);
            // Registers the lock so WPF bindings read the collection under the same lock that
            // FlushBatchAsync takes when changing it.
            BindingOperations.EnableCollectionSynchronization(_entries, _lockObject);

            _channel = Channel.CreateUnbounded<LogEntry>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false
            });

            _processingTask = Task.Factory.StartNew(
                ProcessChannelAsync,
                TaskCreationOptions.LongRunning).Unwrap();
        }

        private static Dispatcher? Ui => Application.Current?.Dispatcher;
        public System.Collections.ObjectModel.ReadOnlyObservableCollection<LogEntry> Entries { get; }

        private async Task FlushBatchAsync(List<LogEntry> batch)
        {
            var dispatcher = Ui;
            // Without an application dispatcher, the batch is dropped.
            if (dispatcher == null)
                return;

            await dispatcher.InvokeAsync(() =>
            {
                lock (_lockObject)
                {
                    // A clear marker empties the list at its place in the batch, so entries queued
                    // before Clear do not survive it and those queued after it do.
                    foreach (var entry in batch)
                    {
                        if (entry.Category != "__CLEAR__")
                            _entries.Add(entry);
                        else
                            _entries.Clear();
                    }
                }
            }, DispatcherPriority.Background);
        }

        private async Task ProcessChannelAsync()
        {
            var batch = new List<LogEntry>(64);

            // The loop ends once the writer is completed and the channel is empty.
            await foreach (var entry in _channel.Reader.ReadAllAsync())
            {
                batch.Add(entry);

                // After the first entry arrives, whatever is already queued is taken without
                // waiting, up to 100 entries per batch.
                while (batch.Count < 100 && _channel.Reader.TryRead(out var nextEntry))
                {
                    batch.Add(nextEntry);
                }

                // Awaiting the flush before reading more keeps batches in order and makes reusing
                // the list below safe.
                await FlushBatchAsync(batch);
                batch.Clear();
            }
        }

        public void Add(string category, string message)
        {
            // After Dispose, new messages are dropped.
            if (_disposed) return;

            _channel.Writer.TryWrite(new LogEntry
            {
                Timestamp = DateTime.Now,
                Category = category,
                Message = message
            });
        }

        public void Clear()
        {
            if (_disposed) return;

            _channel.Writer.TryWrite(new LogEntry
            {
                Category = "__CLEAR__",
                Message = "",
                Timestamp = DateTime.Now
            });
        }

        public ICollectionView CreateView()
        {
            var view = CollectionViewSource.GetDefaultView(_entries);
            // GetDefaultView returns the same view for this collection on every call, so setting
            // the filter here affects every caller.
            view.Filter = _ => true;
            return view;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            _channel.Writer.Complete();
            // Completing the writer lets the reader finish. Dispose waits at most two seconds for
            // it.
            _processingTask.Wait(TimeSpan.FromSeconds(2));

            GC.SuppressFinalize(this);
        }
    }
}
