// Stand-in for Windows UI Automation (UIAutomationClient), which Mono lacks: it reaches only the Windows Forms controls of the calling process.
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace System.Windows.Automation
{
    /// <summary>
    /// Only Descendants is defined here, while the real TreeScope also has Element, Children,
    /// Parent, Ancestors and Subtree.
    /// </summary>
    public enum TreeScope { Descendants = 4 }

    public sealed class AutomationProperty { }

    public sealed class AutomationPattern { }

    public sealed class ControlType
    {
        public static readonly ControlType Button = new ControlType();
    }

    public sealed class PropertyCondition
    {
        internal readonly AutomationProperty Property;
        internal readonly object Value;

        public PropertyCondition(AutomationProperty property, object value)
        {
            Property = property;
            Value = value;
        }
    }

    public class ElementNotAvailableException : SystemException
    {
        public ElementNotAvailableException(string message) : base(message) { }
    }

    public sealed class AutomationElementCollection : IEnumerable
    {
        private readonly List<AutomationElement> elements;

        internal AutomationElementCollection(List<AutomationElement> elements) { this.elements = elements; }

        public IEnumerator GetEnumerator() { return elements.GetEnumerator(); }
    }

    public struct AutomationElementInformation
    {
        private readonly Control control;

        internal AutomationElementInformation(Control control) { this.control = control; }

        public string Name { get { return control.Text; } }

        public bool IsEnabled { get { return control.Enabled; } }
    }

    public sealed class InvokePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        private readonly Button button;

        internal InvokePattern(Button button) { this.button = button; }

        public void Invoke() { button.PerformClick(); }
    }

    public sealed class AutomationElement
    {
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty();
        private readonly Control control;

        private AutomationElement(Control control) { this.control = control; }

        public AutomationElementInformation Current { get { return new AutomationElementInformation(control); } }

        public static AutomationElement FromHandle(IntPtr handle)
        {
            Control control = Control.FromHandle(handle);
            if (control == null) throw new ElementNotAvailableException("No Windows Forms control has handle " + handle + ".");
            return new AutomationElement(control);
        }

        /// <summary>
        /// The scope argument is ignored and all descendants are always searched, whereas UI
        /// Automation honours the requested TreeScope.
        /// </summary>
        public AutomationElementCollection FindAll(TreeScope scope, PropertyCondition condition)
        {
            List<AutomationElement> found = new List<AutomationElement>();
            Collect(control, condition, found);
            return new AutomationElementCollection(found);
        }

        private static void Collect(Control parent, PropertyCondition condition, List<AutomationElement> found)
        {
            foreach (Control child in parent.Controls)
            {
                ControlType type = child is Button ? ControlType.Button : null;
                // Only ControlTypeProperty conditions can match, and only buttons get a control
                // type here, unlike UI Automation, which gives every element a type.
                if (condition.Property == ControlTypeProperty && condition.Value == type) found.Add(new AutomationElement(child));
                Collect(child, condition, found);
            }
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            Button button = control as Button;
            patternObject = pattern == InvokePattern.Pattern && button != null ? new InvokePattern(button) : null;
            return patternObject != null;
        }
    }
}
