/*
 * Shows the launcher log as a filtered collection view, with commands to copy, save and clear it.
 * A text filter limits the view to entries whose message or category contains the text. Copying
 * and saving export exactly what the view currently shows. Whenever the view changes, the filter
 * changes or the log is cleared, SelectedLog moves to the newest entry so a bound list can follow
 * it.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using GameLauncher.Infrastructure;
using GameLauncher.Models;
using GameLauncher.Services.Ui;
using GameLauncher.Services.Ui.Settings;
using Microsoft.Win32;

namespace GameLauncher.ViewModels;

public class LogViewModel : ViewModelBase
{
    private readonly ILogService _logs;
    private LogEntry? _selectedLog;

    public LogViewModel(ILogService logs, IUiSettings ui)
    {
        _logs = logs;
        Ui = ui;
        LogsView = _logs.CreateView();
        // LogFilter reads FilterText each time it runs, so the FilterText setter must call Refresh
        // before a new text takes effect.
        LogsView.Filter = LogFilter;

        if (LogsView is INotifyCollectionChanged incc)
        {
            // Every add, remove or reset in the view selects the newest entry again, which keeps a
            // list bound to SelectedLog at its end.
            incc.CollectionChanged += (_, __) => UpdateSelectedToLast();
        }

        CopyLogsCommand = new RelayCommand(CopyLogs);
        SaveLogsCommand = new RelayCommand(SaveLogs);
        ClearLogsCommand = new RelayCommand(_ =>
        {
            _logs.Clear();
            LogsView.Refresh();
            UpdateSelectedToLast();
        });

        // Beim Start den letzten Eintrag selektieren (bestehende Logs + späterer Zugriff)
        UpdateSelectedToLast();
    }

    public ICommand ClearLogsCommand { get; }

    public ICommand CopyLogsCommand { get; }

    // Filter
    private string _filterText = string.Empty;

    public string FilterText
    {
        get => _filterText;
        set
        {
            if (_filterText != value)
            {
                // A null value is stored as an empty string, and LogFilter then shows every entry.
                _filterText = value ?? string.Empty;
                OnPropertyChanged();
                LogsView?.Refresh();
                UpdateSelectedToLast();
            }
        }
    }

    public ICollectionView? LogsView { get; private set; }
    public ICommand SaveLogsCommand { get; }

    // Automatische Selektion des letzten Eintrags für Binding/Auto-Scroll
    public LogEntry? SelectedLog
    {
        get => _selectedLog;
        set
        {
            if (!ReferenceEquals(_selectedLog, value))
            {
                _selectedLog = value;
                OnPropertyChanged();
            }
        }
    }

    public IUiSettings Ui { get; }

    private void CopyLogs(object? obj)
    {
        try
        {
            // Any exception from the clipboard is swallowed, so the copy command never throws into
            // the UI.
            Clipboard.SetText(GetFilteredLogsText());
        }
        catch
        {
            // ignore
        }
    }

    private string GetFilteredLogsText()
    {
        // Nur die aktuell gefilterte (angezeigte) Auswahl exportieren
        var sb = new StringBuilder();
        // Enumerates the view rather than the log, so only entries that pass LogFilter are
        // written, in view order; one line looks like [14:03:07.125] Update: Download finished.
        foreach (LogEntry e in LogsView)
        {
            sb.Append('[')
                .Append(e.Timestamp.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture))
                .Append(']').Append(' ')
                .Append(e.Category)
                .Append(": ")
                .AppendLine(e.Message);
        }

        return sb.ToString();
    }

    private bool LogFilter(object item)
    {
        if (string.IsNullOrWhiteSpace(FilterText))
        {
            return true;
        }

        if (item is not LogEntry log)
        {
            return false;
        }

        // Case-insensitive substring match on message or category, where a null field counts as no
        // match; the filter "net" keeps an entry with category "Network".
        return (log.Message?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ?? false)
               || (log.Category?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private void SaveLogs(object? obj)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Log files (*.log)|*.log|Text files (*.txt)|*.txt",
            FileName = $"LauncherLog_{DateTime.Now:yyyyMMdd_HHmmss}.log"
        };
        if (dialog.ShowDialog() == true)
        {
            // Writes the same filtered text as the copy command, encoded as UTF-8, to the file
            // chosen in the dialog.
            File.WriteAllText(dialog.FileName, GetFilteredLogsText(), Encoding.UTF8);
        }
    }

    private void UpdateSelectedToLast()
    {
        if (LogsView == null)
        {
            SelectedLog = null;
            return;
        }

        // Takes the newest entry the filtered view shows, or null when it shows none. The log is
        // searched from its end with the view's own filter, so each new entry costs no full pass.
        SelectedLog = _logs.Entries.LastOrDefault(LogFilter);
    }

    /// <summary>
    /// Fügt einen Log-Eintrag hinzu
    /// </summary>
    /// <param name="category">Kategorie des Logs</param>
    /// <param name="message">Lognachricht</param>
    public void AddLog(string category, string message) => _logs.Add(category, message);
}
