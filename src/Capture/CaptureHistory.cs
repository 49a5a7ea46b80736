/*
 * Keeps an in-memory, newest-first list of capture records, capped at 100, behind one lock so
 * threads can add, edit and read it together. Each record is built from a file path whose size is
 * read from disk, then edited in place by path or Id. Readers get copied lists, not the live list.
 * Changed fires after adds and clears, but not after edits.
 */
namespace ZaldeDor.Capture;

/// <summary>
/// Tracks screenshot and screen recording history with metadata
/// </summary>
public sealed class CaptureHistory
{
    private readonly List<CaptureRecord> _history = new();
    private readonly object _lock = new();
    private const int MaxHistoryRecords = 100;

    public event Action? Changed;

    public CaptureRecord? AddCapture(string filePath, string type = "Screenshot", int width = 0, int height = 0)
    {
        try
        {
            // FileInfo.Length throws when the file is missing, so that case lands in the catch
            // below and returns null, with nothing added and no Changed event.
            var fileInfo = new FileInfo(filePath);
            var record = new CaptureRecord
            {
                FilePath = filePath,
                Type = type,
                Timestamp = DateTime.Now,
                Width = width,
                Height = height,
                FileSizeBytes = fileInfo.Length
            };

            lock (_lock)
            {
                _history.Insert(0, record);
                // Because inserts go to index 0, the 101st add removes the last entry, which is
                // the oldest.
                if (_history.Count > MaxHistoryRecords)
                {
                    _history.RemoveAt(_history.Count - 1);
                }
            }

            Changed?.Invoke();
            return record;
        }
        catch
        {
            return null;
        }
    }

    public void UpdateCapturePath(string oldPath, string newPath)
    {
        lock (_lock)
        {
            // Only the first match, the newest record with that path, is updated, and no Changed
            // event is raised.
            var record = _history.FirstOrDefault(x => x.FilePath == oldPath);
            if (record != null)
            {
                record.FilePath = newPath;
            }
        }
    }

    public void AddComment(string captureId, string comment)
    {
        lock (_lock)
        {
            var record = _history.FirstOrDefault(x => x.Id == captureId);
            if (record != null)
            {
                record.Comment = comment;
            }
        }
    }

    public void MarkWithWatermark(string captureId)
    {
        lock (_lock)
        {
            var record = _history.FirstOrDefault(x => x.Id == captureId);
            if (record != null)
            {
                record.HasWatermark = true;
            }
        }
    }

    public List<CaptureRecord> GetRecentCaptures(int count = 10)
    {
        lock (_lock)
        {
            // A count of zero or less gives an empty list; a count above the total gives every
            // record.
            return _history.Take(count).ToList();
        }
    }

    public CaptureRecord? GetCapture(string captureId)
    {
        lock (_lock)
        {
            return _history.FirstOrDefault(x => x.Id == captureId);
        }
    }

    public List<CaptureRecord> GetHistory()
    {
        lock (_lock)
        {
            return new List<CaptureRecord>(_history);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _history.Clear();
        }
        Changed?.Invoke();
    }

    public int GetHistoryCount()
    {
        lock (_lock)
        {
            return _history.Count;
        }
    }
}
