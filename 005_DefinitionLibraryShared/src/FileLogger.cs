/*
 * Appends timestamped log entries to a text file named from the date the logger was created. Each
 * public Log call formats a first line (plain, debug with key/value pairs, or exception with
 * message and type). For exceptions it adds stack-trace and first inner-exception lines, then
 * hands everything to AppendLines, which writes on a background task under a lock. Failures in
 * formatting or writing are swallowed and reported only as a false result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DefinitionLibrary.Shared;

public class FileLogger : IFileLogger
{
    private string filePath;

    private string logFolder = "C:\\Temp";
    /// <summary>
    /// The path is recomputed whenever the folder is set and always uses the launch date, so a
    /// process running past midnight keeps writing to the file of the day it started.
    /// </summary>
    public string LogFolder
    {
        get { return logFolder; }
        set
        {
            logFolder = value;
            filePath = Path.Combine(logFolder, LaunchDateTime.ToString("yy-MM-dd") + ".txt");
        }
    }

    private object lockObj = new object();

    private bool stopped;

    public string FilePath => filePath;

    public void StopLogging() => stopped = true;

    public void RestartLogging(string filePath)
    {
        this.filePath = filePath;
        stopped = false;
    }

    public FileLogger(string logFolder)
    {
        // LaunchDateTime must be set before LogFolder, because the LogFolder setter builds the
        // file name from it.
        LaunchDateTime = DateTime.Now;
        LogFolder = logFolder;
    }

    private DateTime LaunchDateTime;

    private string Prefix
    {
        get
        {
            return "[" + DateTime.Now.ToString("HH:mm:ss") + "]";
        }
    }

    /// <summary>
    /// With no keyValues the line is "[HH:mm:ss] - text"; with them it reads "[HH:mm:ss] DEBUG -
    /// text | k1=v1 k2=v2", null elements printing as (null).
    /// </summary>
    public Task<bool> Log(string line, params object[] keyValues)
    {
        var first = FirstLine(line, keyValues);

        if (!string.IsNullOrEmpty(first))
            return AppendLines(first);

        return Task.FromResult(false);
    }

    public Task<bool> Log(Exception ex, params object[] keyValues)
    {
        if (ex == null)
            return Task.FromResult(false);

        var first = OuterExceptionFirstLine(null, ex, keyValues);

        if (!string.IsNullOrEmpty(first))
        {
            var lines = new List<string>()
            {
                first
            };

            if (!string.IsNullOrEmpty(ex.StackTrace))
                lines.AddRange(ex.StackTrace.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));

            // Only the direct inner exception is logged, as a single line without its own stack
            // trace.
            if (ex.InnerException != null)
            {
                var inner = InnerExceptionFirstLine(ex.InnerException);

                if (!String.IsNullOrEmpty(inner))
                    lines.Add(inner);
            }

            return AppendLines(lines.ToArray());
        }

        return Task.FromResult(false);
    }

    /// <summary>
    /// Same output as Log(Exception) but with the caller's text after EXCEPTION; a null exception
    /// writes nothing.
    /// </summary>
    public Task<bool> Log(string line, Exception ex, params object[] keyValues)
    {
        if (ex == null)
            return Task.FromResult(false);

        var first = OuterExceptionFirstLine(line, ex, keyValues);

        if (!string.IsNullOrEmpty(first))
        {
            var lines = new List<string>()
            {
                first
            };

            if (ex != null && !string.IsNullOrEmpty(ex.StackTrace))
                lines.AddRange(ex.StackTrace.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));

            if (ex.InnerException != null)
            {
                var inner = InnerExceptionFirstLine(ex.InnerException);

                if (!String.IsNullOrEmpty(inner))
                    lines.Add(inner);
            }

            return AppendLines(lines.ToArray());
        }

        return Task.FromResult(false);
    }

    private string FirstLine(string line, params object[] keyValues)
    {
        try
        {
            var parts = new List<string>()
            {
                Prefix + " DEBUG - " + line
            };

            if (keyValues != null && keyValues.Any())
            {
                parts.Add("|");

                AppendKeyValues(parts, keyValues.Select(o => o == null ? "(null)" : o.ToString()).ToArray());

                return string.Join(" ", parts);
            }

            return Prefix + " - " + line;
        }
        catch
        {
            return null;
        }
    }

    private string OuterExceptionFirstLine(string line, Exception ex, params object[] keyValues)
    {
        try
        {
            var parts = new List<string>()
            {
                Prefix + " EXCEPTION - " + line,
                "|"
            };

            keyValues = UpsertExceptionDetails(ex, keyValues);

            AppendKeyValues(parts, keyValues.Cast<string>().ToArray());

            return string.Join(" ", parts);
        }
        catch
        {
            return null;
        }
    }

    private string InnerExceptionFirstLine(Exception inner)
    {
        try
        {
            var parts = new List<string>()
            {
                Prefix + " INNEREXCEPTION",
                "|"
            };

            AppendKeyValues(parts, UpsertExceptionDetails(inner));

            return string.Join(" ", parts);
        }
        catch
        {
            return null;
        }
    }

    private string[] UpsertExceptionDetails(Exception ex, object[] keyValues = null)
    {
        var exceptionNames = new[]
        {
            "ExceptionMessage", ex.Message,
            "ExceptionType", ex.GetType().Name
        };

        if (keyValues == null || !keyValues.Any())
        {
            return exceptionNames;
        }
        else
        {
            // Caller pairs come first, then ExceptionMessage and ExceptionType.
            return keyValues
                .Select(v => v?.ToString() ?? "null")
                .Concat(exceptionNames)
                .Cast<string>()
                .ToArray();
        }
    }

    /// <summary>
    /// Walks the array in key/value steps and ignores a final unpaired key, e.g. [a, 1, b] yields
    /// only a=1.
    /// </summary>
    private void AppendKeyValues(List<string> parts, string[] keyValues)
    {
        for (int i = 0; i < keyValues.Length; i += 2)
        {
            if (i + 1 < keyValues.Length)
            {
                string key = keyValues[i] == null ? "null" : keyValues[i].ToString();
                string value = keyValues[i + 1] == null ? "null" : keyValues[i + 1].ToString();

                parts.Add(key + "=" + value);
            }
        }
    }

    private Task<bool> AppendLines(params string[] lines)
    {
        if (lines != null && lines.Any() && !stopped)
        {
            var linesToWrite = lines.ToList();

            // The empty line separates entries in the file.
            linesToWrite.Add("");

            // Writes run on the thread pool; the lock serialises appends from this instance so
            // entries do not interleave. A missing folder is created first, and any IO error
            // yields false instead of throwing.
            return Task.Run(() =>
            {
                lock (lockObj)
                {
                    try
                    {
                        if (!Directory.Exists(LogFolder))
                            Directory.CreateDirectory(LogFolder);

                        File.AppendAllLines(filePath, linesToWrite);

                        return true;
                    }
                    catch
                    {
                    }
                    return false;
                }
            });
        }

        // Nothing to write gives an already completed false.
        return Task.FromResult(false);
    }
}
