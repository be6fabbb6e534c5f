using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Windows.Forms;

namespace ObraVik.VSPackage
{
    /// <summary>
    /// Defines where Visual Studio searches for available port suppliers.  
    /// </summary>
    public class ProvidePortSupplierAttribute : Microsoft.VisualStudio.Shell.RegistrationAttribute
    {
        private Type _PortSupplier;
        private Type _PortPicker;
        private string _PortSupplierKey;

        /// <summary>
        /// Defines where Visual Studio searches for available port suppliers.  
        /// </summary>
        public ProvidePortSupplierAttribute(Type portSupplier, Type portPicker, string portSupplierID)
        {
            // Builds the registry path under the debugger's AD7Metrics root; portSupplierID is
            // expected without braces, so "24892767-..." becomes
            // "AD7Metrics\PortSupplier\{24892767-...}".
            _PortSupplierKey = String.Format("AD7Metrics\\PortSupplier\\{0}{1}{2}", "{", portSupplierID, "}");
            _PortSupplier = portSupplier;
            _PortPicker = portPicker;
        }

        /// <summary>
        /// Called to register this attribute with the given context.  The context
        /// contains the location where the registration inforomation should be placed.
        /// </summary>
        public override void Register(Microsoft.VisualStudio.Shell.RegistrationAttribute.RegistrationContext context)
        {
            // The supplier's identity comes from the GUID attribute of the given type, so the type
            // must carry a Guid attribute or the registered CLSID will not match the COM class.
            Microsoft.VisualStudio.Shell.RegistrationAttribute.Key key = context.CreateKey(_PortSupplierKey);
            key.SetValue("Name", _PortSupplier.FullName);
            key.SetValue("CLSID", "{" + _PortSupplier.GUID.ToString() + "}");
            // The port picker is optional; with a null picker no PortPickerCLSID value is written
            // and the default picker UI applies.
            if (_PortPicker != null)
            {
                key.SetValue("PortPickerCLSID", "{" + _PortPicker.GUID.ToString() + "}");
            }
            key.Close();
        }

        /// <summary>
        /// Unregister this port supplier.
        /// </summary>
        public override void Unregister(Microsoft.VisualStudio.Shell.RegistrationAttribute.RegistrationContext context)
        {
            // Removing the whole key also drops any values written by Register, so nothing needs
            // to be deleted one by one.
            context.RemoveKey(_PortSupplierKey);
        }
    }

    /// <summary>
    /// Defines where Visual Studio searches for available debug engines.  
    /// </summary>
    public class ProvideDebugEngineAttribute : Microsoft.VisualStudio.Shell.RegistrationAttribute
    {
        private Type _Engine;
        private string _EngineKey;
        private string _PortSupplierGUID;

        /// <summary>
        /// These capability flags are written as integers under the engine key; fields left unset
        /// register as 0, which the debugger treats as unsupported.
        /// </summary>
        public int AddressBP;
        public int Attach;
        public int AutoSelectPriority;
        public int CallstackBP;
        public int DataBP;
        public int Disassembly;
        public int DumpWriting;
        public int FunctionBP;
        public int HitCountBP;
        public int SetNextStatement;
        public int Exceptions;

        /// <summary>
        /// Defines where Visual Studio searches for available debug engines.  
        /// </summary>
        public ProvideDebugEngineAttribute(Type engine, string engineID, string portSupplierID)
        {
            // engineID, like the port supplier ID, is given without braces and wrapped here.
            _EngineKey = String.Format("AD7Metrics\\Engine\\{0}{1}{2}", "{", engineID, "}");
            _Engine = engine;
            _PortSupplierGUID = portSupplierID;
        }

        /// <summary>
        /// Called to register this attribute with the given context.  The context
        /// contains the location where the registration inforomation should be placed.
        /// </summary>
        public override void Register(RegistrationContext context)
        {
            Key key = context.CreateKey(_EngineKey);
            key.SetValue("CLSID", "{" + _Engine.GUID.ToString() + "}");
            key.SetValue("Name", _Engine.FullName);
            // The engine names its port supplier by GUID string, so this must match the ID passed
            // to ProvidePortSupplierAttribute for the same pair to work together.
            key.SetValue("PortSupplier", "{" + _PortSupplierGUID + "}");

            key.SetValue("AddressBP", AddressBP);
            key.SetValue("Attach", Attach);
            key.SetValue("AutoSelectPriority", AutoSelectPriority);
            key.SetValue("CallstackBP", CallstackBP);
            key.SetValue("DataBP", DataBP);
            key.SetValue("Disassembly", Disassembly);
            key.SetValue("DumpWriting", DumpWriting);
            key.SetValue("Exceptions", Exceptions);
            key.SetValue("FunctionBP", FunctionBP);
            key.SetValue("HitCountBP", HitCountBP);
            key.SetValue("SetNextStatement", SetNextStatement);

            key.Close();
        }

        /// <summary>
        /// Unregister this debug engine.
        /// </summary>
        public override void Unregister(RegistrationContext context)
        {
            context.RemoveKey(_EngineKey);
        }
    }

    /// <summary>
    /// Defines where Visual Studio searches for available values for Break When Thrown List
    /// </summary>
    public class ProvideDebugExceptionList : Microsoft.VisualStudio.Shell.RegistrationAttribute
    {
        private readonly string _EngineExceptionsKey;
        private readonly string _SignalSpec;

        /// <summary>
        /// Set up default exceptions of category
        /// </summary>
        /// <param name="signalSpec">signals. This is comma (,) separated list of id's of available signals in category. prepending ! to signal will set default "On" signal to "Off"</param>
        public ProvideDebugExceptionList(string engineID, string category, string signalSpec)
        {
            // One key per engine and category, for example
            // "AD7Metrics\Exception\{engine}\Signals", so several of these attributes can share an
            // engine and add separate categories.
            _EngineExceptionsKey = string.Format("AD7Metrics\\Exception\\{0}{1}{2}\\{3}", "{", engineID, "}", category);
            _SignalSpec = signalSpec;
        }

        /// <summary>
        /// Called to register this attribute with the given context.  The context
        /// contains the location where the registration inforomation should be placed.
        /// </summary>
        public override void Register(RegistrationContext context)
        {
            Key key = context.CreateKey(_EngineExceptionsKey);
            // The category key itself defaults to stopping only when the exception is not handled
            // in user code.
            key.SetValue("Code", 0);
            key.SetValue("State", (int)enum_EXCEPTION_STATE.EXCEPTION_STOP_USER_UNCAUGHT);
            // Each comma-separated entry becomes a subkey; spaces are not trimmed, so "A, B"
            // creates a subkey named " B".
            foreach (string item in _SignalSpec.Split(','))
            {
                string itemName = item;
                bool value = true;
                // A leading '!' marks a signal that is off by default. For example "!SIGPIPE"
                // registers subkey "SIGPIPE" with first-chance stopping off. An empty entry, such
                // as one from a trailing comma, throws here because index 0 does not exist.
                if(itemName[0]=='!')
                {
                    value=false;
                    itemName=itemName.Substring(1);
                }
                Key key_item = key.CreateSubkey(itemName);
                key_item.SetValue("Code", 0);
                // Entries that are on by default stop at first chance as well as when uncaught;
                // entries marked off keep only the uncaught flag, the same as the category.
                if(value)
                    key_item.SetValue("State", (int)enum_EXCEPTION_STATE.EXCEPTION_STOP_FIRST_CHANCE | (int)enum_EXCEPTION_STATE.EXCEPTION_STOP_USER_UNCAUGHT);
                else
                    key_item.SetValue("State", (int)enum_EXCEPTION_STATE.EXCEPTION_STOP_USER_UNCAUGHT);
            }
        }

        /// <summary>
        /// Unregister this exception list.
        /// </summary>
        public override void Unregister(RegistrationContext context)
        {
            context.RemoveKey(_EngineExceptionsKey);
        }
    }

    /// <summary>
    /// Registers the expression evaluator and the debugger language of a language service.  
    /// </summary>
    public class ProvideDebugLanguagesAttribute : Microsoft.VisualStudio.Shell.RegistrationAttribute
    {
        private string _EEKey;
        private string _DebuggerLanguageKey;
        private string _EngineID;
        private string _LanguageName;

        /// <summary>
        /// Registers the expression evaluator and the debugger language of a language service.  
        /// </summary>
        public ProvideDebugLanguagesAttribute(string languageServiceName, string engineID, string languageID, string languageName)
        {
            // The expression evaluator key is keyed by the language GUID and then by a fixed
            // second GUID, giving "ExpressionEvaluator\{language}\{EFAF84B0-...}".
            _EEKey = string.Format("AD7Metrics\\ExpressionEvaluator\\{0}{1}{2}\\{0}{3}{2}", "{", languageID, "}", "EFAF84B0-C30F-461C-98EB-3770AB31B1C4");
            _DebuggerLanguageKey = string.Format("Languages\\Language Services\\{0}\\Debugger Languages\\{1}{2}{3}", languageServiceName, "{", languageID, "}");
            _EngineID = engineID;
            _LanguageName = languageName;
        }

        /// <summary>
        /// Called to register this attribute with the given context.  The context
        /// contains the location where the registration inforomation should be placed.
        /// </summary>
        public override void Register(RegistrationContext context)
        {
            Key key = context.CreateKey(_EEKey);
            key.SetValue("Language", _LanguageName);
            key.SetValue("Name", _LanguageName);

            // Numbered values under "Engine" list the engines this evaluator serves; only slot "0"
            // is filled, binding it to a single engine.
            Key subKey = key.CreateSubkey("Engine");
            subKey.SetValue("0", "{" + _EngineID + "}");
            subKey.Close();
            key.Close();

            Key debuggerKey = context.CreateKey(_DebuggerLanguageKey);            
            // A null name sets the key's default value, which holds the language's display name.
            debuggerKey.SetValue(null, _LanguageName);
            debuggerKey.Close();
        }

        /// <summary>
        /// Unregister this debugger language.
        /// </summary>
        public override void Unregister(RegistrationContext context)
        {
            // Both keys written by Register are removed. Subkeys such as "Engine" go with their
            // parent.
            context.RemoveKey(_EEKey);
            context.RemoveKey(_DebuggerLanguageKey);
        }
    }
}
