using System;

namespace Agilent.SA.InstCommonServices
{
    /// <summary>
    /// For algorithms lacking a Delegate type (can only be used
    /// w/methods w/no parameters).      
    /// </summary>
    internal delegate void EmptyDelegate();  
}
