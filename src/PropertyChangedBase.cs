using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Threading;
using Agilent.SA.InstInterfaces;

namespace Agilent.SA.InstCommonServices
{
    /// <summary>
    /// Base class implementing INotifyPropertyChanged for use in GUI binding
    /// Typically not used when target class has permanently registered listener like a top level Window object
    /// </summary>
    public abstract class PropertyChangedBase : DebugOutputCapable, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        #region Thread Synchronization
        private delegate void FireChangedDelegate(String name);

        /// <summary>
        /// Shared by every instance. Until it is set, NotifyPropertyChanged only traces the change
        /// and raises no event.
        /// </summary>
        private static DispatcherObject m_dispatcher;
        public static DispatcherObject ViewDispatcher
        {
            get => m_dispatcher;

            set => m_dispatcher = value;
        }
        #endregion

        /// <summary>
        /// Access can be either by protected or internal based on levels of encapsulaton desired
        /// Property should be defined publicly in implementing class
        /// </summary>
        /// <typeparam name="T">type of property being updated</typeparam>
        /// <param name="propertyAccessor">Lambda expression for accessing property in form (()=>PropertyName)</param>
        /// <param name="value">new value of property to match debug debug trace statement</param>
        /// <param name="debugLevel">debug reporting level</param>
        protected internal void NotifyPropertyChanged<T>(Expression<Func<T>> propertyAccessor, T value, TraceLevel debugLevel = TraceLevel.Verbose)
        {
            string name = string.Empty;
            try
            {
                // Only a plain member access such as (()=>Name) casts here. Any other lambda body
                // throws, is swallowed below, and the event goes out with an empty name, which WPF
                // binding reads as all properties changed.
                MemberExpression propertyData = (MemberExpression)(propertyAccessor.Body);
                name = propertyData.Member.Name;

                DiagStatsUtils.DebugReportStatus(debugLevel, this, string.Format("PropertyChanged: {0}={1}", name, value));
            }
            catch (Exception)
            {
                // ignore for now
            }

            // Without a dispatcher there is no thread to marshal to, so the change is dropped
            // instead of being raised on whichever thread called.
            if (m_dispatcher == null)
            {
                return;
            }

            if (PropertyChanged == null)
            {
                return;
            }

#pragma warning disable CS0168 // Variable is declared but never used
            try
            {
                // Off the dispatcher thread the event is queued asynchronously, so handlers run
                // later and their exceptions never reach this catch.
                if (InvokeRequired)
                {
                    FireChangedDelegate FCdel = new FireChangedDelegate(this.FireChanged);
                    m_dispatcher.Dispatcher.BeginInvoke(FCdel, new object[] { name });
                }
                else
                {
                    FireChanged(name);
                }
            }
            catch (Exception e)
            {
            }
#pragma warning restore CS0168 // Variable is declared but never used
        }

        protected void FireChanged(String name)
        {
            // Checked again because a queued call can run after the last handler has detached.
            if (PropertyChanged == null)
            {
                return;
            }

            PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        protected bool InvokeRequired
        {
            get
            {
                if (m_dispatcher == null)
                {
                    // With no dispatcher, callers are told to marshal. NotifyPropertyChanged has
                    // already returned before it could reach this case.
                    return true; // assume the worst
                }
                else
                {
                    return !m_dispatcher.Dispatcher.CheckAccess();
                }
            }
        }

        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected void DoEvents()
        {
#pragma warning disable CS0168 // Variable is declared but never used

            try
            {
                if (m_dispatcher == null)
                {
                    return;
                }

                // A frame can only be pushed on the dispatcher's own thread. From any other thread
                // this is a no-op.
                if (m_dispatcher.Dispatcher.Thread.ManagedThreadId != System.Threading.Thread.CurrentThread.ManagedThreadId)
                {
                    return;
                }

                DispatcherFrame frame = new DispatcherFrame();
                // Background priority runs below input and render work, so ExitFrame ends the
                // nested loop only after those pending items have been processed.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                    new DispatcherOperationCallback(ExitFrame), frame);
                // Blocks in a nested message loop until ExitFrame clears Continue.
                Dispatcher.PushFrame(frame);
            }
            catch (Exception exc)
            {
                DiagStatsUtils.DebugReportStatus(TraceLevel.Warning, this, string.Format("{0} in DoEvents(): {1}", exc.GetType().Name, exc.Message));
            }
#pragma warning restore CS0168 // Variable is declared but never used
        }

        protected Object ExitFrame(object frame)
        {
            ((DispatcherFrame)frame).Continue = false;
            return null;
        }
    }
}
