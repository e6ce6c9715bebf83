using System;

namespace Agilent.SA.InstCommonServices
{
    /// <summary>
    /// For passing String to Delegates.
    /// </summary>
    /// <param name="s"></param>
    public delegate void StringDelegate(string s);
}
