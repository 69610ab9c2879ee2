/*
 * Stand-in for Windows' UIAutomationClient assembly, which Mono does not have. UI Automation
 * needs a Windows desktop, so nothing here can automate a window: this assembly only lets Mono
 * compile the Impromed fetch methods, which name AutomationElement, so that a run here ends where
 * the host is missing (no "desktop" process). The start and the tests copy it beside them; on
 * Windows the real assembly in the GAC is loaded instead. The code is built against the real
 * reference assemblies.
 */
namespace System.Windows.Automation
{
    public sealed class AutomationElement
    {
        public static bool operator ==(AutomationElement left, AutomationElement right) => ReferenceEquals(left, right);
        public static bool operator !=(AutomationElement left, AutomationElement right) => !ReferenceEquals(left, right);
        public override bool Equals(object obj) => ReferenceEquals(this, obj);
        public override int GetHashCode() => base.GetHashCode();
    }
}
