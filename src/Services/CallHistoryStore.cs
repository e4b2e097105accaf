/*
 * Keeps ended calls with the newest at index 0, and rewrites the whole of history.json after each
 * Add or Clear, so the file matches Entries after every change.
 */
using WelleTro.Models;

namespace WelleTro.Services;

/// <summary>Every ended call, newest first, kept in history.json.</summary>
public sealed class CallHistoryStore
{
    const string FileName = "history.json";

    public List<HistoryEntry> Entries { get; private set; } = [];

    public void Load() => Entries = AppSettings.ReadJson<List<HistoryEntry>>(FileName) ?? [];

    public void Add(CallEvent call)
    {
        Entries.Insert(0, new HistoryEntry(call));
        AppSettings.WriteJson(FileName, Entries);
    }

    public void Clear()
    {
        Entries.Clear();
        AppSettings.WriteJson(FileName, Entries);
    }
}
