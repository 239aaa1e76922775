/*
 * Describes a file entry and maps its path to a local download location, along with two equality
 * comparers over those entries. Setting Path recomputes LocalFilePath, so a LocalFilePath set
 * directly is overwritten by any later Path assignment. One comparer matches entries by path
 * alone. The other matches only entries that share a path and whose modification times are more
 * than three seconds apart.
 */
using System;
using System.Collections.Generic;

namespace LORVOTRA
{
    public class MyFileInfo
    {
        private string _Path;

        public string Path
        {
            get { return _Path; }
            set
            {
                _Path = value;
                // A null or empty path is copied through unchanged as LocalFilePath.
                if (string.IsNullOrEmpty(_Path))
                {
                    LocalFilePath = _Path;
                    return;
                }
                // Backslashes become forward slashes, all leading slashes are dropped, and then
                // one case-insensitive CDIMG/ prefix is stripped; for example, \CDIMG\a\b.bin
                // gives CDIMG/.cache/a/b.bin.download.
                string cachePath = _Path.Replace('\\', '/');
                if (cachePath.StartsWith("/", StringComparison.Ordinal))
                {
                    cachePath = cachePath.TrimStart('/');
                }
                string fileName = cachePath;
                if (fileName.StartsWith("CDIMG/",StringComparison.OrdinalIgnoreCase))
                {
                    fileName = fileName.Substring("CDIMG/".Length);
                }
                LocalFilePath = "CDIMG/.cache/" + fileName + ".download";
            }
        }

        public DateTime LastModificationTime { get; set; }

        public long FileSize { get; set; }

        public string LocalFilePath { get; set; }

        public bool DownloadSuccess { get; set; }
    }

    public class PathComparer : IEqualityComparer<MyFileInfo>
    {
        public bool Equals(MyFileInfo x, MyFileInfo y)
        {
            return x.Path == y.Path;
        }

        public int GetHashCode(MyFileInfo obj)
        {
            if (obj == null) { return 0; }
            return obj.ToString().GetHashCode();
        }
    }

    public class LastModificationTimeComparer : IEqualityComparer<MyFileInfo>
    {
        public bool Equals(MyFileInfo x, MyFileInfo y)
        {
            bool isPathTheSame = x.Path == y.Path;

            TimeSpan dif;
            if (x.LastModificationTime == y.LastModificationTime)
            {
                 dif =new TimeSpan(0);
            }
            else if (x.LastModificationTime  > y.LastModificationTime)
            {
                dif = x.LastModificationTime - y.LastModificationTime;
            }
            else
            {
                dif = y.LastModificationTime - x.LastModificationTime;
            }
            // Only a gap of strictly more than three seconds counts; for example, equal paths 3.5
            // s apart return true, while exactly 3 s apart returns false.
            bool isLastModificationTimeDifferent = dif.TotalSeconds > 3;
            if (isPathTheSame && isLastModificationTimeDifferent)
            {
                return true;
            }
            return false;
        }

        public int GetHashCode(MyFileInfo obj)
        {
            if (obj == null) { return 0; }
            return obj.ToString().GetHashCode();
        }
    }
}
