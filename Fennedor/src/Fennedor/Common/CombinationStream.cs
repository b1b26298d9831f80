/*
 * Concatenates several streams into one forward-only read: Read drains the stream at _current
 * until it reports its end, then moves on to the next, and Position counts the bytes handed out.
 * Seeking, length and writing are refused, and disposal reaches only the streams whose indices
 * were given.
 */
namespace Fennedor.Common;

/// <summary>
/// A read-only stream that reads the given streams one after another, each from its current
/// position. The streams named by index in streamsToDispose are disposed with this stream.
/// </summary>
public class CombinationStream : Stream
{
    private readonly IList<Stream> _streams;
    private readonly IList<int> _streamsToDispose;
    /// <summary>
    /// Index of the stream being read; once it equals the count, every later Read returns 0.
    /// </summary>
    private int _current;
    private long _position;

    public CombinationStream(IList<Stream> streams, IList<int> streamsToDispose)
    {
        _streams = streams;
        _streamsToDispose = streamsToDispose;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        while (_current < _streams.Count)
        {
            // A single call never spans two streams: with a 3-byte and a 5-byte stream that each
            // return all they hold, calls with count 10 return 3, then 5, then 0, leaving Position
            // at 8.
            var read = _streams[_current].Read(buffer, offset, count);
            if (read > 0)
            {
                _position += read;
                return read;
            }
            // Zero from a stream marks its end, so the loop moves to the next stream instead of
            // returning 0 early.
            _current++;
        }
        return 0;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => _position; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var index in _streamsToDispose)
                _streams[index].Dispose();
        }
        base.Dispose(disposing);
    }
}
