// Stand-in for the Windows Runtime namespace Windows.Storage.Streams (buffers, streams, DataReader/DataWriter over System.IO streams).
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; set; }
    }

    /// <summary>A buffer over a byte array: Capacity is the array's size, Length the bytes in use.</summary>
    public sealed class Buffer : IBuffer
    {
        private uint _length;

        public Buffer(uint capacity)
        {
            Data = new byte[capacity];
            Offset = 0;
        }

        internal Buffer(byte[] data, int offset, int capacity, int length)
        {
            Data = data;
            Offset = offset;
            _capacity = (uint)capacity;
            _length = (uint)length;
            _hasCapacity = true;
        }

        private readonly uint _capacity;
        private readonly bool _hasCapacity;

        internal byte[] Data { get; }

        internal int Offset { get; }

        /// <summary>
        /// Internal here, whereas Windows exposes Capacity on both IBuffer and Buffer.
        /// </summary>
        internal uint Capacity => _hasCapacity ? _capacity : (uint)Data.Length;

        public uint Length
        {
            get { return _length; }
            set
            {
                if (value > Capacity) throw new ArgumentException("Length is larger than the capacity of the buffer.");
                _length = value;
            }
        }

        internal static Buffer Of(IBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (buffer is Buffer b) return b;
            throw new ArgumentException("Unknown buffer type: " + buffer.GetType());
        }

        internal byte[] CopyBytes()
        {
            var result = new byte[_length];
            global::System.Buffer.BlockCopy(Data, Offset, result, 0, (int)_length);
            return result;
        }

        internal static Buffer FromBytes(byte[] bytes) => new Buffer(bytes, 0, bytes.Length, bytes.Length);
    }

    public enum InputStreamOptions
    {
        None = 0,
        Partial = 1,
    }

    public enum ByteOrder
    {
        LittleEndian = 0,
    }

    public interface IInputStream : IDisposable
    {
        IAsyncOperationWithProgress<IBuffer, uint> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
    }

    public interface IOutputStream : IDisposable
    {
        IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer);
        IAsyncOperation<bool> FlushAsync();
    }

    public interface IRandomAccessStream : IInputStream, IOutputStream
    {
        /// <summary>
        /// Read-only here, whereas in Windows Size can also be set.
        /// </summary>
        ulong Size { get; }
    }

    /// <summary>A Windows stream over a System.IO stream (files, sockets, memory).</summary>
    internal class StreamAdapter : IRandomAccessStream
    {
        private readonly bool _ownsStream;
        private readonly Func<CancellationToken> _ioToken;
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);

        /// <param name="ioToken">Gives the token that cancels the reads and writes in progress (a socket's CancelIOAsync).</param>
        public StreamAdapter(Stream stream, bool ownsStream = true, Func<CancellationToken> ioToken = null)
        {
            Stream = stream;
            _ownsStream = ownsStream;
            _ioToken = ioToken;
        }

        private IAsyncOperationWithProgress<TResult, TProgress> CancelWithIo<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> operation)
        {
            if (_ioToken == null) return operation;
            var registration = _ioToken().Register(operation.Cancel);
            AsyncInfo.GetTask<TResult>(operation).ContinueWith(t => registration.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
            return operation;
        }

        public Stream Stream { get; }

        public ulong Size => (ulong)Stream.Length;

        public IAsyncOperationWithProgress<IBuffer, uint> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            return CancelWithIo(AsyncInfo.RunWithProgress<IBuffer, uint>(async ct =>
            {
                var target = Buffer.Of(buffer);
                if (count > target.Capacity) throw new ArgumentException("count is larger than the capacity of the buffer.");
                int total = 0;
                while (total < count)
                {
                    int read = await Stream.ReadAsync(target.Data, target.Offset + total, (int)count - total, ct).ConfigureAwait(false);
                    if (read <= 0) break;
                    total += read;
                    if (options == InputStreamOptions.Partial) break;
                }
                target.Length = (uint)total;
                return target;
            }));
        }

        public IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer)
        {
            return CancelWithIo(AsyncInfo.RunWithProgress<uint, uint>(async ct =>
            {
                var source = Buffer.Of(buffer);
                // Writes go out one after the other, never interleaved.
                await _writeLock.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    await Stream.WriteAsync(source.Data, source.Offset, (int)source.Length, ct).ConfigureAwait(false);
                }
                finally
                {
                    _writeLock.Release();
                }
                return source.Length;
            }));
        }

        public IAsyncOperation<bool> FlushAsync()
        {
            return AsyncInfo.Run(async ct =>
            {
                await Stream.FlushAsync(ct).ConfigureAwait(false);
                return true;
            });
        }

        public void Dispose()
        {
            if (_ownsStream) Stream.Dispose();
        }
    }

    /// <summary>The load of a DataReader: awaited to the number of bytes loaded; Cancel stops the read.</summary>
    public sealed class DataReaderLoadOperation : IAsyncOperation<uint>, ITaskAsyncInfo<uint>
    {
        private readonly TaskAsyncInfo<uint> _inner;

        internal DataReaderLoadOperation(Func<CancellationToken, Task<uint>> work)
        {
            _inner = new TaskAsyncInfo<uint>(work);
        }

        Task<uint> ITaskAsyncInfo<uint>.Task => _inner.Task;

        public void Cancel() => _inner.Cancel();
    }

    /// <summary>The store of a DataWriter: awaited to the number of bytes written; Cancel stops the write.</summary>
    public sealed class DataWriterStoreOperation : IAsyncOperation<uint>, ITaskAsyncInfo<uint>
    {
        private readonly TaskAsyncInfo<uint> _inner;

        internal DataWriterStoreOperation(Func<CancellationToken, Task<uint>> work)
        {
            _inner = new TaskAsyncInfo<uint>(work);
        }

        Task<uint> ITaskAsyncInfo<uint>.Task => _inner.Task;

        public void Cancel() => _inner.Cancel();
    }

    /// <summary>Reads from an input stream: LoadAsync fills an internal buffer, the Read methods consume it.</summary>
    public sealed class DataReader : IDisposable
    {
        private IInputStream _stream;
        private byte[] _data = new byte[0];
        private int _position;

        public DataReader(IInputStream inputStream)
        {
            _stream = inputStream;
        }

        public InputStreamOptions InputStreamOptions { get; set; }

        /// <summary>
        /// Defaults to LittleEndian, the only value here, whereas Windows defaults to BigEndian;
        /// ReadBytes ignores it.
        /// </summary>
        public ByteOrder ByteOrder { get; set; }

        public uint UnconsumedBufferLength => (uint)(_data.Length - _position);

        /// <summary>A reader with no stream, holding the given bytes as loaded.</summary>
        internal static DataReader Loaded(byte[] data)
        {
            return new DataReader(null) { _data = data };
        }

        public DataReaderLoadOperation LoadAsync(uint count)
        {
            var stream = _stream ?? throw new InvalidOperationException("The reader has no stream.");
            var options = InputStreamOptions;
            return new DataReaderLoadOperation(async ct =>
            {
                var buffer = new Buffer(count);
                var read = stream.ReadAsync(buffer, count, options);
                var result = await global::System.WindowsRuntimeSystemExtensions.WithCancellation(read, AsyncInfo.GetTask<IBuffer>(read), ct).ConfigureAwait(false);
                var loaded = Buffer.Of(result).CopyBytes();
                lock (this)
                {
                    var remaining = _data.Length - _position;
                    var merged = new byte[remaining + loaded.Length];
                    global::System.Buffer.BlockCopy(_data, _position, merged, 0, remaining);
                    global::System.Buffer.BlockCopy(loaded, 0, merged, remaining, loaded.Length);
                    _data = merged;
                    _position = 0;
                }
                return (uint)loaded.Length;
            });
        }

        private byte[] Take(int count)
        {
            lock (this)
            {
                if (count > _data.Length - _position) throw new InvalidOperationException("The operation attempted to access data outside the valid range");
                var result = new byte[count];
                global::System.Buffer.BlockCopy(_data, _position, result, 0, count);
                _position += count;
                return result;
            }
        }

        public void ReadBytes(byte[] value)
        {
            var bytes = Take(value.Length);
            global::System.Buffer.BlockCopy(bytes, 0, value, 0, bytes.Length);
        }

        public IInputStream DetachStream()
        {
            var stream = _stream;
            _stream = null;
            return stream;
        }

        public void Dispose()
        {
            _stream?.Dispose();
            _stream = null;
        }
    }

    /// <summary>Writes to an output stream: the Write methods fill an internal buffer, StoreAsync sends it.</summary>
    public sealed class DataWriter : IDisposable
    {
        private IOutputStream _stream;
        private readonly MemoryStream _pending = new MemoryStream();

        public DataWriter(IOutputStream outputStream)
        {
            _stream = outputStream;
        }

        public void WriteBytes(byte[] value)
        {
            lock (_pending) _pending.Write(value, 0, value.Length);
        }

        public DataWriterStoreOperation StoreAsync()
        {
            var stream = _stream ?? throw new InvalidOperationException("The writer has no stream.");
            byte[] bytes;
            lock (_pending)
            {
                bytes = _pending.ToArray();
                _pending.SetLength(0);
            }
            return new DataWriterStoreOperation(async ct =>
            {
                var write = stream.WriteAsync(Buffer.FromBytes(bytes));
                return await global::System.WindowsRuntimeSystemExtensions.WithCancellation(write, AsyncInfo.GetTask<uint>(write), ct).ConfigureAwait(false);
            });
        }

        public IOutputStream DetachStream()
        {
            var stream = _stream;
            _stream = null;
            return stream;
        }

        public void Dispose()
        {
            _stream?.Dispose();
            _stream = null;
        }
    }
}
