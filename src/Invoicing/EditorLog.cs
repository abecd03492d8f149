/*
 * Appends timestamped messages, with their exception chains, to a log file and keeps one older
 * file when the size limit would be passed. WriteLog takes a named mutex so writers in the same
 * session do not interleave, then calls WriteEntry. I/O, access, security and mutex-open failures
 * are reported through Trace instead of being thrown to the caller.
 */
namespace App.Invoicing
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Security;
    using System.Text;
    using System.Threading;

    internal static class EditorLog
    {
        internal static String LogDirectory()
        {
            return Path.Combine(AppPaths.EditorDataFolder, "Logs");
        }

        /// <summary>
        ///   En çok 512 KB'lık bir geçmişle iki dosyadan ibaret günlüğü en çok yaklaşık
        ///   bir MB'ta tutar.
        /// </summary>
        private const Int32 MaxLogBytes = 512 * 1024;

        internal static void WriteLog(String message, Exception exception)
        {
            try
            {
                using (var mutex = new Mutex(false, @"Local\Norremex.DradeVio.Log"))
                {
                    try
                    {
                        // If the lock is not gained within 100 ms, the entry is dropped with a
                        // trace warning instead of blocking the caller.
                        if (!mutex.WaitOne(100))
                        {
                            Trace.TraceWarning("Teknik günlük yazımı meşgul.");
                            return;
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex still passes ownership to this thread, so the entry
                        // is written and the finally block releases it.
                        Trace.TraceWarning("Teknik günlük kilidi devralındı.");
                    }

                    try
                    {
                        WriteEntry(message, exception);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception error) when (
                error is IOException ||
                error is UnauthorizedAccessException ||
                error is SecurityException ||
                error is WaitHandleCannotBeOpenedException)
            {
                Trace.TraceWarning("Teknik günlük yazılamadı ({0}).", error.GetType().Name);
            }
        }

        private static void WriteEntry(string message, Exception exception)
        {
            Directory.CreateDirectory(LogDirectory());
            string currentLog = Path.Combine(LogDirectory(), "editor.log");
            string previousLog = Path.Combine(LogDirectory(), "editor.previous.log");
            var builder = new StringBuilder()
                .Append(DateTime.UtcNow.ToString("O")).Append(' ')
                .AppendLine(message);

            // Walks the exception and each inner exception, writing its full type name, its
            // HResult as eight hex digits and its stack trace without file information.
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                builder.Append(current.GetType().FullName).Append(" 0x").AppendLine(current.HResult.ToString("X8"));
                builder.Append(new StackTrace(current, false));
            }

            string text = builder.ToString();
            // The text is cut to 12000 characters before encoding, so the byte count can be higher
            // when non-ASCII characters take several UTF-8 bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(text.Substring(0, Math.Min(text.Length, 12000)) + Environment.NewLine);

            // Rotation example: a 520,000-byte log plus a 10,000-byte entry exceeds 524,288, so
            // the current file becomes the previous one and a new file starts. Replace is used
            // only when the previous file exists, because File.Replace needs an existing
            // destination; otherwise Move is used.
            if (File.Exists(currentLog) && new FileInfo(currentLog).Length + bytes.Length > MaxLogBytes)
            {
                if (File.Exists(previousLog))
                {
                    File.Replace(currentLog, previousLog, null);
                }
                else
                {
                    File.Move(currentLog, previousLog);
                }
            }

            // Append creates the file when rotation or a first run left none, and FileShare.Read
            // lets other readers open it while it is written.
            using (var stream = new FileStream(currentLog, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
