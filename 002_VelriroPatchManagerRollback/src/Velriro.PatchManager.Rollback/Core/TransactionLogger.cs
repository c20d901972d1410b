using System;
using System.IO;
using System.Text;
namespace Velriro.PatchManager.Rollback.Core
{
    /// <summary>
    /// Transaction-specific logger that writes to the transaction.log file.
    /// This logger is independent of the main application logger and captures
    /// all operations during a transaction (snapshot, backup, install, cleanup).
    /// </summary>
    public class TransactionLogger : IDisposable
    {
        private readonly string _logFilePath;
        private StreamWriter? _logWriter;
        private bool _disposed = false;
        /// <summary>
        /// Serialises all writes so lines from different threads, and multi-line blocks, never
        /// interleave.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Initializes a new instance of the TransactionLogger.
        /// </summary>
        /// <param name="transactionFolderPath">Path to the transaction folder where the log file will be created</param>
        public TransactionLogger(string transactionFolderPath)
        {
            // An empty path is rejected as well, and it also raises ArgumentNullException.
            if (string.IsNullOrEmpty(transactionFolderPath))
            {
                throw new ArgumentNullException(nameof(transactionFolderPath));
            }
            // Ensure directory exists
            if (!Directory.Exists(transactionFolderPath))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(transactionFolderPath);
            }
            // The file name is fixed, so a logger reopened on the same folder appends below
            // earlier entries and writes a new header block.
            _logFilePath = Path.Combine(transactionFolderPath, "transaction.log");
            // Open file for append mode
            _logWriter = new StreamWriter(_logFilePath, append: true, Encoding.UTF8)
            {
                AutoFlush = true // Ensure immediate write to disk
            };
            // Write header
            WriteLogHeader();
        }
        /// <summary>
        /// Writes the log file header with session information.
        /// </summary>
        private void WriteLogHeader()
        {
            lock (_lockObject)
            {
                _logWriter!.WriteLine("================================================================================");
                // All timestamps use local time, not UTC.
                _logWriter.WriteLine($"Transactional Rollback Log - Started at {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                _logWriter.WriteLine("================================================================================");
                _logWriter.WriteLine();
            }
        }
        /// <summary>
        /// Writes an informational message to the log file.
        /// </summary>
        public void LogInfo(string message)
        {
            WriteLog(LogLevel.INFO, message);
        }
        /// <summary>
        /// Writes a warning message to the log file.
        /// </summary>
        public void LogWarning(string message)
        {
            WriteLog(LogLevel.WARN, message);
        }
        /// <summary>
        /// Writes an error message to the log file.
        /// </summary>
        public void LogError(string message)
        {
            WriteLog(LogLevel.ERROR, message);
        }
        /// <summary>
        /// Writes an error message with exception details to the log file.
        /// </summary>
        public void LogError(string message, Exception ex)
        {
            // Only the first level of inner exception is written. The stack trace follows at DEBUG
            // level after the ERROR lines.
            WriteLog(LogLevel.ERROR, $"{message} - Exception: {ex.GetType().Name} - {ex.Message}");
            if (ex.InnerException != null)
            {
                WriteLog(LogLevel.ERROR, $"Inner Exception: {ex.InnerException.GetType().Name} - {ex.InnerException.Message}");
            }
            WriteLog(LogLevel.DEBUG, $"Stack Trace: {ex.StackTrace}");
        }
        /// <summary>
        /// Writes a debug message to the log file.
        /// </summary>
        public void LogDebug(string message)
        {
            WriteLog(LogLevel.DEBUG, message);
        }
        /// <summary>
        /// Logs the start of an operation phase.
        /// </summary>
        public void LogPhaseStart(string phaseName)
        {
            // Unlike WriteLog, this writes outside a try and does not check _disposed. Call it
            // only while the log is open.
            lock (_lockObject)
            {
                _logWriter!.WriteLine();
                // Each line reads DateTime.Now separately, so stamps within one block can differ
                // by a few milliseconds.
                _logWriter.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [INFO] ===============================================");
                // phaseName must not be null. It is upper-cased with the current culture.
                _logWriter.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [INFO] === PHASE: {phaseName.ToUpper()} ===");
                _logWriter.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [INFO] ===============================================");
            }
        }
        /// <summary>
        /// Logs the end of an operation phase.
        /// </summary>
        public void LogPhaseEnd(string phaseName, bool success)
        {
            string status = success ? "COMPLETED SUCCESSFULLY" : "FAILED";
            LogInfo($"Phase {phaseName} {status}");
        }
        /// <summary>
        /// Logs the start of a transaction with details.
        /// </summary>
        public void LogTransactionStart(Guid transactionId, string fromVersion, string toVersion, string[] modules)
        {
            LogInfo($"Transaction ID: {transactionId}");
            LogInfo($"Rolling back FROM version: {fromVersion}");
            LogInfo($"Rolling back TO version: {toVersion}");
            // modules must not be null; an empty array prints an empty list.
            LogInfo($"Modules selected: {string.Join(", ", modules)}");
        }
        /// <summary>
        /// Logs the completion of a transaction.
        /// </summary>
        public void LogTransactionComplete(bool success, bool reverted, string finalVersion)
        {
            // Has the same open-log precondition as LogPhaseStart.
            lock (_lockObject)
            {
                _logWriter!.WriteLine();
                _logWriter.WriteLine("================================================================================");
                // reverted takes precedence, so success with reverted still logs the revert. The
                // plain failure branch never prints finalVersion.
                if (success && !reverted)
                {
                    _logWriter.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [INFO] Transaction COMPLETED SUCCESSFULLY");
                    _logWriter.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [INFO] System rolled back to version: {finalVersion}");
                }
                else if (reverted)
                {
                    _logWriter.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [WARN] Transaction FAILED - System REVERTED");
                    _logWriter.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [WARN] System restored to version: {finalVersion}");
                }
                else
                {
                    _logWriter.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [ERROR] Transaction FAILED");
                }
                _logWriter.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [INFO] Completed at: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                _logWriter.WriteLine("================================================================================");
                _logWriter.WriteLine();
            }
        }
        /// <summary>
        /// Logs an action performed on a module.
        /// </summary>
        public void LogModuleAction(string moduleName, string action)
        {
            LogInfo($"Module: {moduleName} - {action}");
        }
        /// <summary>
        /// Logs a file operation with status.
        /// </summary>
        public void LogFileOperation(string operation, string filePath, bool success, string? errorMessage = null)
        {
            if (success)
            {
                LogInfo($"{operation}: {filePath}");
            }
            else
            {
                // A null errorMessage leaves nothing after the dash.
                LogError($"{operation} FAILED: {filePath} - {errorMessage}");
            }
        }
        /// <summary>
        /// Logs a detailed file operation with size and hash.
        /// </summary>
        public void LogFileOperationDetailed(string operation, string filePath, bool success, string? hash = null, long size = 0, string? errorMessage = null)
        {
            if (success)
            {
                if (!string.IsNullOrEmpty(hash))
                {
                    // Shows at most the first 16 characters of the hash and always appends "...".
                    // A 64-character hash prints its first 16. Size uses group separators, so
                    // 1234567 prints as "1,234,567" under an English culture.
                    LogInfo($"{operation}: {filePath} (hash: {hash.Substring(0, Math.Min(16, hash.Length))}..., size: {size:N0} bytes)");
                }
                else
                {
                    LogInfo($"{operation}: {filePath} (size: {size:N0} bytes)");
                }
            }
            else
            {
                LogError($"{operation} FAILED: {filePath} - {errorMessage}");
            }
        }
        /// <summary>
        /// Logs service operation.
        /// </summary>
        public void LogServiceOperation(string serviceName, string operation, bool success, string? errorMessage = null)
        {
            if (success)
            {
                LogInfo($"Service {operation}: {serviceName}");
            }
            else
            {
                LogError($"Service {operation} FAILED: {serviceName} - {errorMessage}");
            }
        }
        /// <summary>
        /// Logs a retry attempt.
        /// </summary>
        public void LogRetryAttempt(string operation, int attemptNumber, int maxAttempts)
        {
            LogWarning($"Retry attempt {attemptNumber} of {maxAttempts} for: {operation}");
        }
        /// <summary>
        /// Logs disk space information.
        /// </summary>
        public void LogDiskSpace(long requiredBytes, long availableBytes, string drivePath)
        {
            LogInfo($"Disk space check for {drivePath}:");
            LogInfo($"  Required: {FormatBytes(requiredBytes)}");
            LogInfo($"  Available: {FormatBytes(availableBytes)}");
            // Equal counts as sufficient.
            LogInfo($"  Status: {(availableBytes >= requiredBytes ? "SUFFICIENT" : "INSUFFICIENT")}");
        }
        /// <summary>
        /// Logs snapshot capture statistics.
        /// </summary>
        public void LogSnapshotStatistics(int totalFiles, int successfulFiles, int failedFiles, long totalSize)
        {
            LogInfo("Snapshot Statistics:");
            LogInfo($"  Total files: {totalFiles}");
            LogInfo($"  Successful: {successfulFiles}");
            LogInfo($"  Failed: {failedFiles}");
            LogInfo($"  Total size: {FormatBytes(totalSize)}");
        }
        /// <summary>
        /// Logs registry operations.
        /// </summary>
        public void LogRegistryOperation(string moduleName, string operation, string version, bool success, string? errorMessage = null)
        {
            if (success)
            {
                LogInfo($"Registry {operation}: Module {moduleName} - Version {version}");
            }
            else
            {
                LogError($"Registry {operation} FAILED: Module {moduleName} - {errorMessage}");
            }
        }
        /// <summary>
        /// Internal method to write log entry with timestamp and level.
        /// </summary>
        private void WriteLog(LogLevel level, string message)
        {
            // Entries after Dispose are dropped silently. After CloseLog _disposed stays false,
            // but the null writer throws inside the try below, so those entries are dropped too.
            if (_disposed)
            {
                return;
            }
            lock (_lockObject)
            {
                try
                {
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    string logEntry = $"[{timestamp}] [{level}] {message}";
                    _logWriter!.WriteLine(logEntry);
                }
                catch (Exception)
                {
                    // Suppress logging errors to prevent cascading failures
                }
            }
        }
        /// <summary>
        /// Formats bytes into human-readable string.
        /// </summary>
        private string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            // Divides by 1024 until the value is below 1024 or the unit reaches TB. 1536 gives
            // "1.5 KB", and 3 * 1024^3 gives "3 GB". Anything past TB stays in TB, e.g. "2048 TB".
            // Negative values stay in B. At most two decimals are shown, with trailing zeros
            // dropped.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }
        /// <summary>
        /// Closes the log file immediately to release file locks.
        /// This should be called before any file system operations that require exclusive access.
        /// </summary>
        public void CloseLog()
        {
            // This does not set _disposed, so a later Dispose still runs and finds the writer
            // already null.
            if (_disposed)
            {
                return;
            }
            lock (_lockObject)
            {
                if (_logWriter != null)
                {
                    try
                    {
                        // The closing marker shows in the file where logging stopped before the
                        // handle was released.
                        _logWriter.WriteLine();
                        _logWriter.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [INFO] Log file closed for cleanup");
                        _logWriter.Flush();
                        _logWriter.Dispose();
                        // Nulling the writer makes Dispose skip it and makes WriteLog fail inside
                        // its try.
                        _logWriter = null;
                    }
                    catch (Exception)
                    {
                        // Suppress errors during log close
                    }
                }
            }
        }
        /// <summary>
        /// Disposes the logger and closes the log file.
        /// </summary>
        public void Dispose()
        {
            // Repeat calls return early. The flag is read before taking the lock.
            if (_disposed)
            {
                return;
            }
            lock (_lockObject)
            {
                if (_logWriter != null)
                {
                    _logWriter.Flush();
                    _logWriter.Dispose();
                    _logWriter = null;
                }
                _disposed = true;
            }
        }
        /// <summary>
        /// Log levels for transaction logging.
        /// </summary>
        public enum LogLevel
        {
            INFO,
            WARN,
            ERROR,
            DEBUG
        }
    }
}
