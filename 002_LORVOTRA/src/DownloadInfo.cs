/*
 * Mutable holder for one download's progress: display strings next to numeric counters and elapsed
 * time, with no logic tying them together.
 */
using System;

/// <summary>
/// 下载进度类
/// </summary>
public class DownloadInfo
{
    public string CurlReceived { get; set; }  // 已下载大小
    public string CurlTotal { get; set; }     // 总大小
    public string CurlAverageDload { get; set; } // 平均速度
    public string CurlSpeedText { get; set; } // 显示用速度文本
    public TimeSpan TimeSpent { get; set; }
    public int HandingProgress { get; set; } // 进度 %
    public long ReceivedBytes { get; set; }   // 已接收字节数
    public long ThisTimeReceivedBytes { get; set; }   //本次下载的字节数
    /// <summary>
    /// Stored as a whole number, so any fractional rate is lost.
    /// </summary>
    public long SpeedBytesPerSecond { get; set; } // 下载速度 bytes/sec
}
