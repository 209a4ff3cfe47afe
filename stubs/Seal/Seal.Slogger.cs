// Stand-in for the maker's library Seal.Slogger (no registry serves it): a line logger and a
// log file adapter that keeps only its newest lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Seal.Slogger
{
    /// <summary>
    /// Appends lines to a file; once the file grows past LimitSize bytes it keeps only its newest
    /// whole lines within KeepSize bytes.
    /// </summary>
    public class SscKeepLastLimitLogFileAdapter
    {
        private readonly object sync = new object();

        public string FileName { get; }
        public long KeepSize { get; }
        public long LimitSize { get; }

        public SscKeepLastLimitLogFileAdapter(string file, long keepSize, long limitSize)
        {
            FileName = file;
            KeepSize = keepSize;
            LimitSize = limitSize;
        }

        public void write(string line)
        {
            lock (sync)
            {
                File.AppendAllText(FileName, line + Environment.NewLine, new UTF8Encoding(false));
                if (new FileInfo(FileName).Length > LimitSize)
                {
                    string[] lines = File.ReadAllLines(FileName, Encoding.UTF8);
                    var kept = new List<string>();
                    long size = 0;
                    for (int i = lines.Length - 1; i >= 0; i--)
                    {
                        size += Encoding.UTF8.GetByteCount(lines[i] + Environment.NewLine);
                        if (size > KeepSize) break;
                        kept.Insert(0, lines[i]);
                    }
                    File.WriteAllLines(FileName, kept, new UTF8Encoding(false));
                }
            }
        }

        public string lastLine()
        {
            lock (sync)
            {
                if (!File.Exists(FileName)) return null;
                string[] lines = File.ReadAllLines(FileName, Encoding.UTF8);
                return lines.Length == 0 ? null : lines[lines.Length - 1];
            }
        }
    }

    /// <summary>
    /// Writes messages through an adapter: put() as they are, the level methods marked with
    /// their level and, when given, the function name.
    /// </summary>
    public class SscLogger
    {
        private readonly SscKeepLastLimitLogFileAdapter adapter;

        public SscLogger(SscKeepLastLimitLogFileAdapter adapter)
        {
            this.adapter = adapter;
        }

        public void put(string msg)
        {
            adapter.write(msg);
        }

        public void errorLog(string msg, string func = null)
        {
            log("ERROR", msg, func);
        }

        public void warningLog(string msg)
        {
            log("WARNING", msg, null);
        }

        public void statementLog(string msg, string func = null)
        {
            log("STATEMENT", msg, func);
        }

        public void debugLog(string msg)
        {
            log("DEBUG", msg, null);
        }

        private void log(string level, string msg, string func)
        {
            adapter.write("[" + level + "] " + (func == null ? "" : func + ": ") + msg);
        }
    }
}
