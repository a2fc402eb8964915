/*
 * Buffers written data in a MemoryStream and switches once to a temporary file when a write or
 * SetLength would pass the size limit. After that switch, every Stream member goes to the file.
 * Reader streams from CreateMultipleReadStream have their own positions, and Dispose deletes the
 * file.
 */
using System.IO.Abstractions;

namespace Deployment.Common;

/// <summary>
/// Read/write stream that keeps its data in memory up to a size limit and moves it to a temporary
/// file of the file system beyond; the file is deleted on dispose.
/// </summary>
public class TemporaryStream : Stream
{
    private readonly IFileSystem _fileSystem;
    private readonly int _maxMemorySize;
    private readonly bool _useSequentialRead;
    /// <summary>
    /// Holds the memory stream until the first switch, then the file stream; _path is non-null
    /// exactly when it is the file.
    /// </summary>
    private Stream _stream = new MemoryStream();
    private string? _path;

    public TemporaryStream(IFileSystem fileSystem, int maxMemorySize = 1048576, bool useSequentialRead = false)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _maxMemorySize = maxMemorySize;
        _useSequentialRead = useSequentialRead;
    }

    /// <summary>
    /// Sets the limit to at least the data length, so the initial write stays in memory, and
    /// rewinds so reading starts at the first byte.
    /// </summary>
    public TemporaryStream(byte[] data, IFileSystem fileSystem) : this(fileSystem, Math.Max(data.Length, 1048576))
    {
        Write(data, 0, data.Length);
        Position = 0;
    }

    public byte[] ToArray()
    {
        using var reader = CreateMultipleReadStream();
        var result = new MemoryStream();
        reader.CopyTo(result);
        return result.ToArray();
    }

    /// <summary>
    /// A read-only stream with its own position over the data written so far.
    /// </summary>
    public Stream CreateMultipleReadStream()
    {
        // Wraps the memory buffer up to Length rather than the whole buffer, whose capacity may be
        // larger.
        if (_path == null) return new MemoryStream(((MemoryStream)_stream).GetBuffer(), 0, (int)_stream.Length, false);
        // Flushes so that buffered writes are visible in the file to the new reader.
        _stream.Flush();
        // The share mode lets the reader coexist with the writing handle and lets Dispose delete
        // the file.
        return _fileSystem.FileStream.New(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }

    public override bool CanRead => _stream.CanRead;
    public override bool CanSeek => _stream.CanSeek;
    public override bool CanWrite => _stream.CanWrite;
    public override long Length => _stream.Length;
    public override long Position { get => _stream.Position; set => _stream.Position = value; }
    public override void Flush() => _stream.Flush();
    public override int Read(byte[] buffer, int offset, int count) => _stream.Read(buffer, offset, count);
    public override long Seek(long offset, SeekOrigin origin) => _stream.Seek(offset, origin);

    public override void SetLength(long value)
    {
        MoveToFileIfLargerThanMemory(value);
        _stream.SetLength(value);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        // Checks the end of this write: at limit 1048576, position 1048000 plus count 1000 gives
        // 1049000, so the data moves to a file first.
        MoveToFileIfLargerThanMemory(_stream.Position + count);
        _stream.Write(buffer, offset, count);
    }

    private void MoveToFileIfLargerThanMemory(long size)
    {
        // Switches only once; a size equal to the limit stays in memory.
        if (_path != null || size <= _maxMemorySize) return;
        _path = _fileSystem.Path.GetTempFileName();
        var file = _fileSystem.FileStream.New(_path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 81920,
            _useSequentialRead ? FileOptions.SequentialScan : FileOptions.None);
        var position = _stream.Position;
        _stream.Position = 0;
        _stream.CopyTo(file);
        // Restores the write position so that later writes continue where they would have in
        // memory.
        file.Position = position;
        _stream.Dispose();
        _stream = file;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _stream.Dispose();
            if (_path != null) _fileSystem.File.Delete(_path);
            _path = null;
        }
        base.Dispose(disposing);
    }
}
