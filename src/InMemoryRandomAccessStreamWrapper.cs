using Windows.Storage.Streams;

namespace PhoneAppBridge;

/// <summary>Bytes (the QR code's PNG) as an <see cref="IRandomAccessStream"/> for BitmapImage.SetSource.</summary>
public sealed class InMemoryRandomAccessStreamWrapper : IDisposable
{
    public InMemoryRandomAccessStream Stream { get; } = new();

    public InMemoryRandomAccessStreamWrapper(byte[] bytes)
    {
        var writer = Stream.AsStreamForWrite();
        writer.Write(bytes, 0, bytes.Length);
        writer.Flush();
        Stream.Seek(0);
    }

    public void Dispose() => Stream.Dispose();
}
