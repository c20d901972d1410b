using System.Buffers;
using System.Runtime.CompilerServices;

namespace Velriro.PatchManager.Shared.Infrastructure;

/// <summary>
/// High-performance memory pool for reducing GC pressure during file operations
/// </summary>
public static class SharedMemoryPool
{
	private static readonly ArrayPool<byte> _pool = ArrayPool<byte>.Shared;
	
	// Standard buffer size for file I/O operations
	public const int DefaultBufferSize = 65536; // 64KB
	public const int LargeBufferSize = 262144;  // 256KB
	public const int SmallBufferSize = 4096;    // 4KB
	
	/// <summary>
	/// Rents a buffer from the shared pool
	/// </summary>
	public static byte[] RentBuffer(int minSize = DefaultBufferSize)
	{
		// The array can be longer than minSize. Callers must either bound reads by the size they
		// asked for or accept the longer length.
		return _pool.Rent(minSize);
	}
	
	/// <summary>
	/// Returns a buffer to the shared pool
	/// </summary>
	public static void ReturnBuffer(byte[] buffer, bool clearBuffer = false)
	{
		if (buffer != null)
		{
			// Contents stay in the array unless clearBuffer is true, so the next renter can see
			// earlier data.
			_pool.Return(buffer, clearBuffer);
		}
	}
	
	/// <summary>
	/// Executes an action with a rented buffer, automatically returning it to the pool
	/// </summary>
	public static async Task<T> UseBufferAsync<T>(int bufferSize, Func<byte[], Task<T>> action)
	{
		ArgumentNullException.ThrowIfNull(action);
		
		var buffer = RentBuffer(bufferSize);
		try
		{
			return await action(buffer).ConfigureAwait(false);
		}
		finally
		{
			// The buffer is returned without clearing. The action must not keep the buffer once
			// its task completes.
			ReturnBuffer(buffer);
		}
	}
}

/// <summary>
/// RAII wrapper for pooled buffer management
/// </summary>
public sealed class RentedBuffer : IDisposable
{
	private byte[]? _buffer;
	private readonly bool _clearOnReturn;
	
	public byte[] Buffer => _buffer ?? throw new ObjectDisposedException(nameof(RentedBuffer));
	public int Length => _buffer?.Length ?? 0;
	
	public RentedBuffer(int minSize = SharedMemoryPool.DefaultBufferSize, bool clearOnReturn = false)
	{
		_buffer = SharedMemoryPool.RentBuffer(minSize);
		_clearOnReturn = clearOnReturn;
	}
	
	public void Dispose()
	{
		if (_buffer != null)
		{
			SharedMemoryPool.ReturnBuffer(_buffer, _clearOnReturn);
			// Clearing the field turns a second Dispose into a no-op. Afterwards Buffer throws and
			// Length reads 0.
			_buffer = null;
		}
	}
}
