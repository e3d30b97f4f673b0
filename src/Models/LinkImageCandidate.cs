/*
 * Holds one downloaded image offered for selection: its raw bytes, a small frozen thumbnail and
 * its full pixel size. The constructor decodes the bytes twice, once scaled down for the thumbnail
 * and once lazily for the real dimensions. IsSelected raises change notification so that bindings
 * can follow it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace Corkboard.Models;

public sealed class LinkImageCandidate : INotifyPropertyChanged
{
    private bool _isSelected;

    public Uri Source { get; }
    public byte[] Bytes { get; }
    public string Extension { get; }
    public BitmapImage Thumbnail { get; }
    public bool IsPrimary { get; }
    public long PixelArea { get; }
    public int PixelWidth { get; }
    public int PixelHeight { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
                return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public LinkImageCandidate(Uri source, byte[] bytes, string extension, bool isPrimary = false)
    {
        Source = source;
        Bytes = bytes;
        Extension = extension;
        IsPrimary = isPrimary;
        using (var stream = new MemoryStream(bytes))
        {
            Thumbnail = new BitmapImage();
            Thumbnail.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the stream can be disposed right
            // afterwards.
            Thumbnail.CacheOption = BitmapCacheOption.OnLoad;
            Thumbnail.DecodePixelWidth = 220;
            Thumbnail.StreamSource = stream;
            Thumbnail.EndInit();
            Thumbnail.Freeze();
            try
            {
                using var metadataStream = new MemoryStream(bytes);
                // Needs a separate decode because the thumbnail's pixel size is the scaled one.
                var frame = BitmapDecoder.Create(
                    metadataStream,
                    BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None).Frames[0];
                PixelWidth = frame.PixelWidth;
                PixelHeight = frame.PixelHeight;
                // The long cast stops large images overflowing Int32: 50000 by 50000 is 2.5
                // billion.
                PixelArea = (long)frame.PixelWidth * frame.PixelHeight;
            }
            catch
            {
                // An unreadable image leaves the size at zero. A thumbnail decode failure above is
                // not caught and throws out of the constructor.
                PixelWidth = PixelHeight = 0;
                PixelArea = 0;
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
