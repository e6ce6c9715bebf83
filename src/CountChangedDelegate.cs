using System;

namespace Agilent.SA.InstCommonServices
{
    /// <summary>
    /// Cannot use System.EventHandler since it is not available
    /// for .Net Compact Framework
    /// </summary>
    /// <param name="currentCount"></param>
    internal delegate void CountChangedDelegate(int currentCount);
}
