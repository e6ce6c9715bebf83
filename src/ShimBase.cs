/*
 * Base for the remotely marshaled shims. ShimBase registers the shared access key once per
 * application domain, keeps each shim alive indefinitely under remoting, and supplies logging
 * helpers. AuthenticateShimBase adds a challenge and response handshake. A client gets a challenge
 * code for its config name and exchanges it through AuthenticateManager for an authentication
 * code. Derived shims then check that code with CheckAuthenticationCode before protected
 * operations.
 */
using System;
using System.Diagnostics;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;
using Agilent.SA.CommonTypes;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Instrument.Shared;

namespace Agilent.SA.InstCommonServices
{
    public abstract class ShimBase : MarshalByRefObject, IDebugNamed
    {
        static ShimBase()
        {
            // The static constructor runs once per application domain before the first shim is
            // used; the existence check keeps the key from being added twice.
            if (!AuthenticationService.HasKeyEntry("InstCommonAccessKey"))
            {
                AuthenticationService.AddKey("InstCommonAccessKey", MangledKeyConstants.Key3_IF, MangledKeyConstants.Key3_BR);
            }
        }

        [EnvironmentPermissionAttribute(SecurityAction.LinkDemand, Unrestricted = false)]
        public override object InitializeLifetimeService()
        {
            // A null lease means the remoting lifetime service never expires the shim, so remote
            // references stay valid until it is explicitly disconnected.
            return null;
        }

        protected void DebugReport(string context, int procId, string procConfigName)
        {
            // Skipped unless the debug switch traces info. The single-message overload below has
            // no such gate and leaves filtering to DiagStatsUtils.
            if (!InstCommonMainWindow.DebugSwitch.TraceInfo) return;

            string msg = string.Format("Received {0} from PID {1}, config '{2}'", context, procId, procConfigName);
            DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, msg);
        }

        protected void DebugReport(string context, string procConfigName, string details)
        {
            if (!InstCommonMainWindow.DebugSwitch.TraceInfo) return;

            string msg = string.Format("Received {0} from config '{1}'", context, procConfigName, details);
            DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, msg, details);
        }

        protected void DebugReport(string msg)
        {
            DiagStatsUtils.DebugReportStatus(TraceLevel.Info, this, msg);
        }

        /// <summary>
        /// Same thread label as DebugOutputCapable.GetDebugCategory, but it names the debug switch
        /// instead of the class.
        /// </summary>
        protected String DebugCategory()
        {
            System.Threading.Thread debugThread = System.Threading.Thread.CurrentThread;
            string debugThreadName = debugThread.Name;
            if (string.IsNullOrEmpty(debugThreadName))
            {
                debugThreadName = debugThread.IsThreadPoolThread ? "Thread Pool" : "Unknown";
            }

            string debugMessage = string.Format("#{0} - {1}; {2}", debugThread.ManagedThreadId, debugThreadName, InstCommonMainWindow.DebugSwitch.DisplayName);
            return debugMessage;
        }

        public string DebugName { get { return this.GetType().Name; } }
    }

    public abstract class AuthenticateShimBase : ShimBase, IAuthenicateComponent
    {
        public string AuthenticateManager(string procConfigName, string challengeCode)
        {
            // The validator is registered lazily by whichever of this method and
            // CheckAuthenticationCode runs first.
            if (!AuthenticationService.Instance.HasValidator("InstCommonAccessKey"))
            {
                AuthenticationService.Instance.AddValidator("InstCommonAccessKey", MangledKeyConstants.Key3_IR);
            }

            // Codes travel as strings and are converted with ChallengeCodeEntry.ParseCode, and the
            // generated uint code is returned as its text.
            uint parsedCode = ChallengeCodeEntry.ParseCode(challengeCode);
            uint authCode = AuthenticationService.Instance.GenerateAuthCode(procConfigName, parsedCode, "InstCommonAccessKey");

            string details = string.Format("challenge code {0}, returning authentication code", challengeCode);
            DebugReport("AuthenticateManager", procConfigName, details);

            return authCode.ToString();
        }

        public string GetChallengeCode(string procConfigName)
        {
            // The challenge is generated for the given config name, and AuthenticateManager later
            // combines that name with the challenge.
            uint challengeCode = AuthenticationService.Instance.GenerateChallengeCode(procConfigName);

            string details = "returning challenge code " + challengeCode.ToString();
            DebugReport("GetChallengeCode", procConfigName, details);

            return challengeCode.ToString();
        }

        public bool ValidateAuthenticationCode(string procConfigName, string authenticationCode)
        {
            bool isValid = CheckAuthenticationCode("ValidateAuthenticationCode", procConfigName, authenticationCode);
            string details = string.Format("authenticate code is {0}", isValid ? "valid" : "invalid");
            DebugReport("ValidateAuthenticationCode", procConfigName, details);
            return isValid;
        }

        protected bool CheckAuthenticationCode(string context, string procConfigName, string authenticationCode)
        {
            if (!AuthenticationService.Instance.HasValidator("InstCommonAccessKey"))
            {
                AuthenticationService.Instance.AddValidator("InstCommonAccessKey", MangledKeyConstants.Key3_IR);
            }
            uint parsedCode = ChallengeCodeEntry.ParseCode(authenticationCode);

            // Both the config name and the key name take part in the check, matching how
            // AuthenticateManager generated the code.
            bool isValid = AuthenticationService.Instance.ValidateAuthorizationCode(procConfigName, parsedCode, "InstCommonAccessKey");
            return isValid;
        }
    }
}
