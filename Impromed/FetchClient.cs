/*
 * Opens a caller's record in a running desktop application by driving its user interface through
 * Windows UI Automation. FetchClient and FetchUnknownClient both require exactly one process with
 * the watched name and take its main window handle. Both then go through LaunchFindPatientsWindow,
 * which reuses an open "Find Clients" or "Find Patients" window, or presses F10 and polls for one
 * through GetFindClientsWindow. For a known client, InvokeClientChart then sets the search
 * options, types the ID into the search box and starts the search.
 */
using FetchIT.Core;
using FetchIT.Core.DatabaseModels;
using FetchIT.Core.Settings;
using CRM.WindowsUtils;
using System.Windows.Automation;
using System.Windows.Forms;

namespace Impromed
{
    internal class FetchClient : CRM_SDK.IClientFetch
    {
        /// <summary>
        /// Process name passed to GetRunningProcessesByName by both fetch paths.
        /// </summary>
        private const string improMedProcess = "desktop";
        /// <summary>
        /// An empty ID, a failed UI sequence and any exception all return default_client, so
        /// callers can't tell these apart. process_not_running and
        /// multiple_instances_of_process_running come only from the process count.
        /// </summary>
        CRM_SDK.CRMOpeningResult CRM_SDK.IClientFetch.FetchClient(PhoneClient client)
        {
            try
            {
                if (string.IsNullOrEmpty(client.ClientId))
                    return CRM_SDK.CRMOpeningResult.default_client;

                var automation = new WindowsAutomation();

                var processList = automation.GetRunningProcessesByName(improMedProcess);

                if (processList.Length == 0)
                    return CRM_SDK.CRMOpeningResult.process_not_running;

                // Two or more matching processes are rejected outright rather than picking one of
                // them.
                if (processList.Length > 1)
                    return CRM_SDK.CRMOpeningResult.multiple_instances_of_process_running;

                using (var desktop = processList.FirstOrDefault())
                {
                    if (desktop == null)
                        return CRM_SDK.CRMOpeningResult.process_not_running;

                    var clientId = client.ClientId;

                    IntPtr hWnd = desktop.MainWindowHandle;

                    // True only means the ID was typed and the search was triggered, not that a
                    // matching record appeared.
                    var retVal = InvokeClientChart(hWnd, clientId);

                    return retVal ? CRM_SDK.CRMOpeningResult.fetch_success : CRM_SDK.CRMOpeningResult.default_client;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only written to the console; this class holds no logger.
                Console.WriteLine(ex);
                return CRM_SDK.CRMOpeningResult.default_client;
            }
        }

        /// <summary>
        /// The settings are ignored; this class keeps no configuration.
        /// </summary>
        public void Setup(FetchClientSettings settings)
        {
        }

        /// <summary>
        /// For a caller with no known client, this only brings the search window forward so the
        /// user can search by hand, and incomingCall is never read. There is no try/catch here, so
        /// automation exceptions reach the caller.
        /// </summary>
        public CRM_SDK.CRMOpeningResult FetchUnknownClient(IncomingCallMQTT incomingCall)
        {
            var automation = new WindowsAutomation();

            var processList = automation.GetRunningProcessesByName(improMedProcess);

            if (processList.Length == 0)
                return CRM_SDK.CRMOpeningResult.process_not_running;

            if (processList.Length > 1)
                return CRM_SDK.CRMOpeningResult.multiple_instances_of_process_running;


            using (var desktop = processList.FirstOrDefault())
            {
                if (desktop == null)
                    return CRM_SDK.CRMOpeningResult.process_not_running;
                IntPtr hWnd = desktop.MainWindowHandle;

                var findOpenWindow = LaunchFindPatientsWindow(hWnd, automation);
                if (findOpenWindow == null)
                {
                    return CRM_SDK.CRMOpeningResult.default_client;
                }

                return CRM_SDK.CRMOpeningResult.fetch_success;
            }
        }

        /// <summary>
        /// Returns the open search window, preferring "Find Clients" over "Find Patients". F10 is
        /// sent only when neither window is open, and it goes to whichever window has focus, which
        /// is why the main window is focused first.
        /// </summary>
        private AutomationElement LaunchFindPatientsWindow(IntPtr processHandle, WindowsAutomation automation)
        {
            var currentWindow = automation.GetWindowElementFromHandle(processHandle);

            if (currentWindow == null)
                return null;

            automation.FocusElement(currentWindow);

            AutomationElement findClientWindow = automation.FindOpenedWindow(currentWindow, "Find Clients", "Window", null);

            AutomationElement findPatientsWindow = automation.FindOpenedWindow(currentWindow, "Find Patients", "Window", null);

            if (findClientWindow == null && findPatientsWindow == null)
            {
                SendKeys.SendWait("{F10}");

                // findPatientsWindow is still null at this point, but GetFindClientsWindow returns
                // either kind of window, so findClientWindow may hold the "Find Patients" window.
                findClientWindow = GetFindClientsWindow(automation, 1, currentWindow);

                if (findClientWindow == null && findPatientsWindow == null)
                    return null;
            }

            var findWindow = findClientWindow ?? findPatientsWindow;

            // NativeWindowHandle is an int, so it is wrapped in an IntPtr for the foreground call.
            automation.SetWindowToForeground(new IntPtr(findWindow.Current.NativeWindowHandle));

            return findWindow;
        }

        /// <summary>
        /// Runs in order: it sets the radio options, then types the ID, then triggers the search.
        /// Missing radio buttons are skipped silently. It returns false only for a bad handle or
        /// ID, no search window, a missing svSearchFields or text box, or failed text input.
        /// </summary>
        private Boolean InvokeClientChart(IntPtr processHandle, String clientId)
        {
            if (processHandle == IntPtr.Zero || string.IsNullOrEmpty(clientId))
                return false;

            var automation = new WindowsAutomation();

            AutomationElement win = LaunchFindPatientsWindow(processHandle, automation);

            if (win == null)
                return false;

            AutomationElement radExact = automation.FindElementByAutomationId(win, "radExact");

            if (radExact != null)
                SetRadioButtonToSelected(radExact);

            AutomationElement radButton = automation.FindElementByAutomationId(win, "radClientResults");

            if (radButton != null)
                SetRadioButtonToSelected(radButton);

            AutomationElement radIdButton = automation.FindElementByAutomationId(win, "radClientID");

            if (radIdButton != null)
                SetRadioButtonToSelected(radIdButton);

            AutomationElement svSearchFields = automation.FindElementByAutomationId(win, "svSearchFields");

            if (svSearchFields == null)
                return false;

            // The text box is looked up inside a Custom control identified by "DatabaseInterface"
            // within svSearchFields.
            var databaseInterface = automation.FindOpenedWindow(svSearchFields, null, "DatabaseInterface", ControlType.Custom);

            AutomationElement editTxt = automation.FindTextInputElement(databaseInterface, null, "TextBox");

            if (editTxt == null)
                return false;

            var sendText = automation.SendTextInput(editTxt, clientId);

            if (sendText)
            {
                AutomationElement btnSearch = automation.FindElementByAutomationId(win, "btnSearch");

                if (btnSearch != null)
                {
                    // InvokePattern is preferred. The Enter key is the fallback, and it relies on
                    // focus still being in the search window.
                    var invokeObj = btnSearch.GetCurrentPattern(InvokePattern.Pattern) as InvokePattern;

                    if (invokeObj != null)
                        invokeObj.Invoke();
                    else
                        SendKeys.SendWait("{ENTER}");

                    return true;
                }
                else
                {
                    SendKeys.SendWait("{ENTER}");

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns whether the element supports SelectionItemPattern; InvokeClientChart ignores
        /// this result.
        /// </summary>
        private Boolean SetRadioButtonToSelected(AutomationElement radioButton)
        {
            var selectionInvokeObj = radioButton.GetCurrentPattern(SelectionItemPattern.Pattern) as SelectionItemPattern;

            if (selectionInvokeObj != null)
            {
                selectionInvokeObj.Select();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Recursive poll: each call checks both titles, and if neither is found it sleeps 200 ms
        /// and recurses with the count plus one. Starting from 1, that gives at most ten checks and
        /// about 2 seconds of waiting before null is returned.
        /// </summary>
        private AutomationElement GetFindClientsWindow(WindowsAutomation automation, Int32 retryCount, AutomationElement parentWindow)
        {
            if (retryCount > 10)
                return null; //Tried enough times and didn't find the window, just exit with null

            AutomationElement findClientWindow = automation.FindOpenedWindow(parentWindow, "Find Clients", "Window", null);

            AutomationElement findPatientsWindow = automation.FindOpenedWindow(parentWindow, "Find Patients", "Window", null);

            if (findClientWindow == null && findPatientsWindow == null)
            {
                Thread.Sleep(200);

                return GetFindClientsWindow(automation, ++retryCount, parentWindow);
            }
            else
            {
                // When both windows are open, "Find Clients" wins.
                return findClientWindow == null ? findPatientsWindow : findClientWindow;
            }
        }
    }
}
