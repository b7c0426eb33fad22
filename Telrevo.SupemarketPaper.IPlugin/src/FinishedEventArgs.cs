/*
 * Carries the number of images one plugin run saved, handed to Finished handlers when the run
 * ends.
 */
using System;

namespace Telrevo.SupemarketPaper.IPlugin
{
    public class FinishedEventArgs : EventArgs
    {
        public FinishedEventArgs(int imageCount)
        {
            ImageCount = imageCount;
        }

        /// <summary>
        /// 本次下载保存的图片数
        /// </summary>
        public int ImageCount { get; private set; }
    }
}
