/*
 * Plain data holders for a batch conversion: one record per source file with its paths, status,
 * timing, size and message, plus a summary of ok, skipped and failed counts with the total elapsed
 * time.
 */
using System;

namespace NORDEREN.NwcBatch.Services
{
    /// <summary>一个待转换的 dwg 的明细。</summary>
    internal sealed class ConvertItem
    {
        /// <summary>顺序号。</summary>
        public int Index;
        public string FileName;
        public string SourcePath;
        public string TargetPath;
        public string Status;
        public double Seconds;
        public long SizeBytes;
        public string Message;
    }

    internal sealed class ConvertSummary
    {
        public int Ok;
        public int Skip;
        public int Fail;
        public TimeSpan Elapsed;
    }
}
