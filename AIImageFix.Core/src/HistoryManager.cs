/*
 * Keeps an undo/redo list of full bitmaps, each with an optional EXIF profile and an 80-pixel
 * thumbnail for the history list. Push drops any redo entries past the current position before
 * appending. Undo and Redo only move the index. Each change to CurrentIndex also raises change
 * notifications for Current and CurrentExif, so bound views refresh. History items dispose their
 * bitmaps when truncated or reset, so callers must not keep using a bitmap once it leaves the
 * list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SkiaSharp;
using ImageMagick;

namespace AIImageFix.Core;

/// <summary>
/// Represents a single entry in the image editing history.
/// </summary>
public class HistoryItem : IDisposable
{
    public SKBitmap Bitmap { get; }
    public SKBitmap Thumbnail { get; }
    public string Action { get; }
    public IExifProfile? ExifProfile { get; }

    public HistoryItem(SKBitmap bitmap, string action, IExifProfile? exifProfile = null)
    {
        Bitmap = bitmap;
        Action = action;
        ExifProfile = exifProfile;
        Thumbnail = CreateThumbnail(bitmap);
    }

    /// <summary>
    /// Creates a small thumbnail for the history list to save memory.
    /// </summary>
    private SKBitmap CreateThumbnail(SKBitmap original)
    {
        // The longer side is scaled to this size and the other keeps the aspect ratio: 1600x1200
        // gives 80x60, and 600x1200 takes the else branch and gives 40x80.
        const int MaxSize = 80;
        
        int width, height;
        if (original.Width > original.Height)
        {
            width = MaxSize;
            height = (int)(original.Height * ((float)MaxSize / original.Width));
        }
        else
        {
            height = MaxSize;
            width = (int)(original.Width * ((float)MaxSize / original.Height));
        }

        var thumb = new SKBitmap(width, height, false);
        original.ScalePixels(thumb, SKSamplingOptions.Default);
        return thumb;
    }

    /// <summary>
    /// Disposes the bitmap passed to the constructor too, so a HistoryItem owns that bitmap from
    /// construction on.
    /// </summary>
    public void Dispose()
    {
        Bitmap.Dispose();
        Thumbnail.Dispose();
    }
}

/// <summary>
/// Manages undo/redo functionality by maintaining a list of bitmap states.
/// </summary>
public class HistoryManager : INotifyPropertyChanged
{
    private readonly ObservableCollection<HistoryItem> _items = new();
    /// <summary>
    /// -1 means the list is empty; Current and CurrentExif then return null.
    /// </summary>
    private int _currentIndex = -1;

    public ObservableCollection<HistoryItem> Items => _items;

    public int CurrentIndex
    {
        get => _currentIndex;
        set
        {
            if (_currentIndex != value)
            {
                _currentIndex = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Current));
                OnPropertyChanged(nameof(CurrentExif));
            }
        }
    }

    public SKBitmap? Current => (_currentIndex >= 0 && _currentIndex < _items.Count) 
        ? _items[_currentIndex].Bitmap 
        : null;

    public IExifProfile? CurrentExif => (_currentIndex >= 0 && _currentIndex < _items.Count)
        ? _items[_currentIndex].ExifProfile
        : null;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public void Push(SKBitmap bitmap, string action, IExifProfile? exifProfile = null)
    {
        // If we are not at the end, remove future history
        while (_items.Count > _currentIndex + 1)
        {
            // Removes from the end one at a time: with 5 items and index 2, items 4 and 3 are
            // disposed, and the new item then lands at index 3.
            var item = _items[_items.Count - 1];
            _items.RemoveAt(_items.Count - 1);
            item.Dispose();
        }

        _items.Add(new HistoryItem(bitmap, action, exifProfile));
        // Assigned through the property so that change notifications fire.
        CurrentIndex = _items.Count - 1;
    }

    public SKBitmap? Undo()
    {
        // Index 0 is the oldest state, so Undo stops there and returns null, not the current
        // bitmap.
        if (CurrentIndex > 0)
        {
            CurrentIndex--;
            return Current;
        }
        return null;
    }

    public SKBitmap? Redo()
    {
        // Returns null at the newest entry, and also on an empty list, where -1 < -1 is false.
        if (CurrentIndex < _items.Count - 1)
        {
            CurrentIndex++;
            return Current;
        }
        return null;
    }

    public void Reset(SKBitmap? initial = null, string action = "Open", IExifProfile? exifProfile = null)
    {
        foreach (var item in _items)
        {
            item.Dispose();
        }
        _items.Clear();
        // Set through the property, so bindings drop the disposed bitmap even when no initial
        // image follows.
        CurrentIndex = -1;
        if (initial != null)
        {
            Push(initial, action, exifProfile);
        }
    }
}
