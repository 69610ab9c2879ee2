/*
 * Brings the practice program to the front for a call. Both fetch methods refresh the shared
 * aviProcess array through GetAVIMarkWindowHandle and give up unless exactly one matching process
 * with a main window exists. They then show that window, put the TCID window in the foreground and
 * send Escape to the active window. Only the known-client path waits 300 ms, calls t_Tick with the
 * client ID and turns any exception into FailedToOpenClient.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FetchIT.Core;
using FetchIT.Core.DatabaseModels;
using FetchIT.Core.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using CRM_SDK;

namespace AVIMark
{
    public partial class FetchClient : IClientFetch 
    {
        /// <summary>
        /// Processes matched by the last GetAVIMarkWindowHandle call; null until that runs, so each
        /// fetch method refreshes it before reading Length.
        /// </summary>
        private Process[] aviProcess;

        private string userName;

        CRM_SDK.CRMOpeningResult IClientFetch.FetchClient(PhoneClient client)
        {
            try
            {
                GetAVIMarkWindowHandle();
                if (aviProcess.Length == 0)
                {
                    return CRMOpeningResult.CrmNotRunning;
                }
                else if (aviProcess.Length > 1)
                {
                    return CRMOpeningResult.MultipleCRMRunning;
                }

                IntPtr mainWindowHandle = aviProcess[0].MainWindowHandle;
                // Looked up with "TCID" before the main-window check; this window, not the
                // process's main window, is the one put in the foreground.
                IntPtr TCIDHandle = Win32Common.FindWindow("TCID", null);

                if (mainWindowHandle == IntPtr.Zero)
                {
                    return CRMOpeningResult.FailedToOpenClient;
                }

                Win32Common.ShowWindow(mainWindowHandle, 9);
                Win32Common.SetForegroundWindow(TCIDHandle);
                SendKeys.SendWait("{ESC}");
                Thread.Sleep(300);
                t_Tick(client.ClientId, null);
                return CRMOpeningResult.OpenedSuccess;
            }
            catch (Exception)
            {
                return CRMOpeningResult.FailedToOpenClient;
            }
        }

        public void Setup(FetchClientSettings settings)
        {
        }

        private void GetUserNameFromCRM()
        {
            IntPtr TCIDHandle = Win32Common.FindWindow("TCID", null);
            // Asks the TCID window for its text length, then fetches the text into a builder one
            // character larger to leave room for the terminating null.
            IntPtr textLength = Win32Common.SendMessage(TCIDHandle, Win32Common.WM_GETTEXTLENGTH, 0, 0);
            var builder = new StringBuilder((Int32)textLength + 1);
            Win32Common.SendMessage(TCIDHandle, Win32Common.WM_GETTEXT, builder.Capacity, builder);
            // E.g. "Main - Front Desk" yields "Front Desk"; a second hyphen cuts the name short,
            // and text with no hyphen or an empty second part leaves userName as it was.
            var UserInfo = builder.ToString().Split('-');
            if (UserInfo.Length > 1)
            {
                if (!string.IsNullOrEmpty(UserInfo[1]))
                {
                    userName = UserInfo[1].Trim();
                }
            }
        }

        public CRMOpeningResult FetchUnknownClient(IncomingCallMQTT incomingCall)
        {
            GetAVIMarkWindowHandle();
            if (aviProcess.Length == 0)
            {
                return CRMOpeningResult.CrmNotRunning;
            }
            else if (aviProcess.Length > 1)
            {
                return CRMOpeningResult.MultipleCRMRunning;
            }

            IntPtr mainWindowHandle = aviProcess[0].MainWindowHandle;
            IntPtr TCIDHandle = Win32Common.FindWindow("TCID", null);

            if (mainWindowHandle == IntPtr.Zero)
            {
                return CRMOpeningResult.FailedToOpenClient;
            }

            Win32Common.ShowWindow(mainWindowHandle, 9);
            Win32Common.SetForegroundWindow(TCIDHandle);
            SendKeys.SendWait("{ESC}");
            return CRMOpeningResult.OpenedSuccess;
        }

        /// <summary>
        /// Keeps processes in this process's Windows session whose name is avimark and whose
        /// main-window title contains avimark but not calendar, all compared in lower case, so
        /// another user's session or a calendar window is not counted.
        /// </summary>
        public void GetAVIMarkWindowHandle()
        {
            Process[] processlist = Process.GetProcesses();
            var currentSessionID = Process.GetCurrentProcess().SessionId;
            aviProcess = processlist.Where(c => c.SessionId == currentSessionID && c.ProcessName.ToLower() == "avimark" && c.MainWindowTitle.ToLower().Contains("avimark") && !c.MainWindowTitle.ToLower().Contains("calendar")).ToArray();
        }
    }
}
