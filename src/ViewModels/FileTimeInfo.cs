/*
 * Plain data holder pairing a file name with its creation time.
 */
using System;

namespace ViewerControlLayout.ViewModels
{
    public class FileTimeInfo
    {
        public string FileName;
        public DateTime FileCreateTime;
    }
}
