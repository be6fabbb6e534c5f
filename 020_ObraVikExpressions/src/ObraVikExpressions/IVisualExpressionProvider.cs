using System;
using System.Linq;
using System.Windows.Forms;

namespace ObraVikExpressions
{
    /// <summary>
    /// Handle returned when an expression is added to a viewer.
    /// </summary>
    public interface IVisualizedExpression
    {
        /// <summary>
        /// Removes and releases the expression.
        /// </summary>
        /// <returns>
        /// True to remove the corresponding tab.
        /// False to keep the tab closed until the next expression is added.
        /// </returns>
        bool Remove();
    }

    /// <summary>
    /// A graphical viewer hosted in a tab. It is disposed by whoever owns it.
    /// </summary>
    public interface IVisualExpressionViewer : IDisposable
    {
        /// <summary>
        /// Attaches the control to a tab container.
        /// Control should adjust its size to the parent size after attaching, as well as when the SizeChanged event is handled.
        /// Should be called again if the Control property has been changed.
        /// </summary>
        Control Control { get; }
        /// <summary>
        /// Picks up and visualizes the specified expression.
        /// </summary>
        /// <param name="expr">Parsed expression</param>
        /// <returns>
        /// Interface for removing the expression, or null to prevent tab creation.
        /// </returns>
        IVisualizedExpression AddExpression(IParsedVisualExpression expr, bool isOutdated);
        /// <summary>
        /// Was the control designed as a single viewer then the framework should attempt to combine multiple instances of it into a single tab.
        /// </summary>
        bool SupportsMultipleExpressions { get; }
    }

    public interface IParsedVisualExpression
    {
        /// <summary>
        /// A string shown in tab titles created from this expression.
        /// </summary>
        string Summary { get; }
        /// <summary>
        /// True to display a disabled Export button in the expression wizard while the expression is suspended.
        /// </summary>
        bool CanExport { get; }
        /// <summary>
        /// Performs an export operation.
        /// </summary>
        void Export();
    }

    /// <summary>
    /// A plug-in entry point for graphical viewers. ID matching selects which provider parses a
    /// data block.
    /// </summary>
    public interface IVisualExpressionProvider
    {
        /// <summary>
        /// String type ID that is used to locate matching expression raw data blocks. Should be globally unique.
        /// GUIDs or company/product URLs are recommended prefixes.
        /// Example: "versioninfo.exe.example"
        /// </summary>
        string ID { get; }
        /// <summary>
        /// Type should be annotated with a DataContractAttribute.
        /// Will be null if the provider does not support saving / loading of settings.
        /// </summary>
        Type SettingsType { get; }
        /// <summary>
        /// Creates a viewer. If the class was designed to show a single expression then the viewer should support SupportsMultipleExpressions and return a new instance on each call.
        /// </summary>
        IVisualExpressionViewer CreateViewer();
        /// <summary>
        /// Parses a raw data block extracted from an expression or source file and returns an parsed expression if it was recognized
        /// </summary>
        /// <param name="evaluator">Expression evaluator used to decode expressions.</param>
        /// <param name="expression">Raw string data in the expression.</param>
        /// <param name="optionalSavedSettings">Optional settings retrieved from previous <paramref name="finalSettings"/> output parameter. If not null then the provider should use it instead of the values specified in expression itself.</param>
        /// <param name="finalSettings">Output value that can return serializable data created by the function</param>
        /// <returns>Returns null if the expression was not recognized</returns>
        IParsedVisualExpression ParseExpression(IExpressionEvaluator2 evaluator, string expression, object optionalSavedSettings, out object finalSettings);
        /// <summary>
        /// Allows the user to edit expression settings saved in the expression in advance (e.g. the expected address for a bitmap pointer in the expression).
        /// Should return true if the data was changed.
        /// </summary>
        bool EditSettings(string expression, ref object settings);
    }
}
