/// <summary>
/// 通用进度信息类
/// </summary>
public class CurlProgressInfo
{
    /// <summary>
    /// Plain settable value; nothing in this class clamps it or derives it from the byte count.
    /// </summary>
    public int Progress { get; set; }
    /// <summary>
    /// Numeric counterpart to the formatted ReceivedText; this class keeps no link between the two,
    /// so callers must set both.
    /// </summary>
    public long ReceivedBytes { get; set; }

    /// <summary>
    /// 已下载大小文本
    /// </summary>
    public string ReceivedText { get; set; }

    /// <summary>
    /// 文件总大小文本
    /// </summary>
    public string TotalText { get; set; }

    /// <summary>
    /// 当前速度文本
    /// </summary>
    public string CurrentSpeed { get; set; }

    /// <summary>
    /// 平均速度文本
    /// </summary>
    public string AverageSpeed { get; set; }
}
