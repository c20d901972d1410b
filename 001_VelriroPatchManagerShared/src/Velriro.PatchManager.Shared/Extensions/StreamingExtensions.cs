using Velriro.PatchManager.Shared.Infrastructure;
using System.Security.Cryptography;

namespace Velriro.PatchManager.Shared.Extensions;

public static class StreamingExtensions
{
	/// <summary>
	/// Copies a stream to another with memory-efficient buffering and calculates SHA256 hash concurrently
	/// Returns the SHA256 hash of the copied content
	/// </summary>
	public static async Task<string> CopyToWithHashAsync(this Stream source, Stream destination, 
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(destination);
		
		using var hasher = SHA256.Create();
		// The pool may hand out an array longer than 256 KB. Reads use the full rented length, so
		// chunk sizes are not fixed.
		using var buffer = new RentedBuffer(SharedMemoryPool.LargeBufferSize);
		
		int bytesRead;
		while ((bytesRead = await source.ReadAsync(buffer.Buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
		{
			// Write to destination
			await destination.WriteAsync(buffer.Buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
			
			// Update hash incrementally
			hasher.TransformBlock(buffer.Buffer, 0, bytesRead, null, 0);
		}
		
		// Finalize hash
		hasher.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
		// This is the Base64 form of the 32-byte SHA-256 digest (44 characters), not hex, so any
		// stored hash compared with it must use the same encoding. The hash covers exactly the
		// bytes written, and an empty source gives the digest of empty input.
		return Convert.ToBase64String(hasher.Hash!);
	}
	
	/// <summary>
	/// Copies a stream to another with progress reporting and memory-efficient buffering
	/// </summary>
	public static async Task CopyToWithProgressAsync(this Stream source, Stream destination, 
		long totalSize, IProgress<long>? progress = null, 
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(destination);
		
		using var buffer = new RentedBuffer(SharedMemoryPool.DefaultBufferSize);
		long totalBytesRead = 0;
		
		int bytesRead;
		while ((bytesRead = await source.ReadAsync(buffer.Buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
		{
			await destination.WriteAsync(buffer.Buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
			totalBytesRead += bytesRead;
			// Reports the running total, not the chunk size, and reports nothing for an empty
			// source. For example, 100 KB copied in 64 KB chunks reports 65536 and then 102400.
			progress?.Report(totalBytesRead);
		}
	}
	
	/// <summary>
	/// Copies stream with progress AND concurrent SHA256 hash calculation
	/// Returns the hash of the copied content
	/// </summary>
	public static async Task<string> CopyToWithHashAndProgressAsync(this Stream source, Stream destination, 
		long totalSize, IProgress<long>? progress = null, 
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(destination);
		
		using var hasher = SHA256.Create();
		using var buffer = new RentedBuffer(SharedMemoryPool.LargeBufferSize);
		
		long totalBytesRead = 0;
		
		int bytesRead;
		while ((bytesRead = await source.ReadAsync(buffer.Buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
		{
			// Write to destination
			await destination.WriteAsync(buffer.Buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
			
			// Update hash incrementally
			hasher.TransformBlock(buffer.Buffer, 0, bytesRead, null, 0);
			
			// Report progress
			totalBytesRead += bytesRead;
			progress?.Report(totalBytesRead);
		}
		
		// Finalize hash
		hasher.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
		// Uses the same encoding as CopyToWithHashAsync, so hashes from the two methods can be
		// compared.
		return Convert.ToBase64String(hasher.Hash!);
	}
}
