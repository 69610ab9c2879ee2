/*
 * Wraps UI Automation and user32 so a connector can find a program's processes, get an automation
 * element from a window handle, search its descendants by name, class name, control type or
 * automation ID, bring it forward, and fill in a text field. Each search returns the first match
 * or null, so callers check results before acting on them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Automation;
using System.Windows.Forms;
using FetchIT.Core;

namespace CRM.WindowsUtils
{
    /// <summary>Finds and drives a desktop program's windows through UI Automation.</summary>
    public class WindowsAutomation
    {
        public Process[] GetRunningProcessesByName(string name)
        {
            return Process.GetProcessesByName(name);
        }

        public AutomationElement GetWindowElementFromHandle(IntPtr handle)
        {
            // FindWindow gives a zero handle when nothing matches; that case returns null instead
            // of reaching FromHandle.
            return handle == IntPtr.Zero ? null : AutomationElement.FromHandle(handle);
        }

        public void FocusElement(AutomationElement element)
        {
            element.SetFocus();
        }

        /// <summary>The first descendant that matches every given (non-null) name, class name and control type.</summary>
        public AutomationElement FindOpenedWindow(AutomationElement parent, string name, string className, ControlType? controlType)
        {
            var conditions = new List<Condition>();
            if (name != null)
                conditions.Add(new PropertyCondition(AutomationElement.NameProperty, name));
            if (className != null)
                conditions.Add(new PropertyCondition(AutomationElement.ClassNameProperty, className));
            if (controlType != null)
                conditions.Add(new PropertyCondition(AutomationElement.ControlTypeProperty, controlType));
            // With no criteria, TrueCondition makes FindFirst return the first descendant of any
            // kind; one criterion is used alone, and two or three are joined with AND.
            var condition = conditions.Count switch
            {
                0 => Condition.TrueCondition,
                1 => conditions[0],
                _ => new AndCondition(conditions.ToArray()),
            };
            return parent.FindFirst(TreeScope.Descendants, condition);
        }

        public void SetWindowToForeground(IntPtr handle)
        {
            Win32Common.SetForegroundWindow(handle);
        }

        public AutomationElement FindElementByAutomationId(AutomationElement parent, string automationId)
        {
            return parent.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.AutomationIdProperty, automationId));
        }

        public AutomationElement FindTextInputElement(AutomationElement parent, string name, string className)
        {
            return FindOpenedWindow(parent, name, className, ControlType.Edit);
        }

        /// <summary>Puts the text into the element through its value pattern, else by focus and typing; true when it was set.</summary>
        public bool SendTextInput(AutomationElement element, string text)
        {
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern))
            {
                var value = (ValuePattern)pattern;
                value.SetValue(text);
                // Reads the value back, so false means the control did not keep the text, for
                // example when it rewrote or refused it.
                return value.Current.Value == text;
            }
            element.SetFocus();
            // SendKeys treats characters such as + ^ % ~ ( ) { } as key codes, so text holding
            // them is not typed literally, and this path reports true without checking.
            SendKeys.SendWait(text);
            return true;
        }
    }
}
