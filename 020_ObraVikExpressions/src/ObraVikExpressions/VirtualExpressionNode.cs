/*
 * A standalone expression node with no evaluator behind it. It shows a fixed name and text value,
 * optional fixed children and an optional raw string. Everything else gets a neutral answer: empty
 * type, zero size, no array or pointer flags, data access, no full name, and edits refused.
 */
using System;

namespace ObraVikExpressions
{
    public class VirtualExpressionNode : IExpression
    {
        public string FixedName;
        public ExpressionValue FixedValue;
        public IExpressionChildProvider FixedChildren;
        public string RawStringValue;

        public VirtualExpressionNode(string name, string value, IExpressionChildProvider children = null)
        {
            FixedName = name;
            // The text is wrapped in ExpressionValue.Custom, so it displays unchanged at any
            // radix. ArrayChildProvider uses this node with "?" and "???" as a placeholder for a
            // failed element.
            FixedValue = new ExpressionValue.Custom(value);
            FixedChildren = children;
        }

        public string ShortName
        {
            get { return FixedName; }
        }

        public string Type
        {
            get { return ""; }
        }

        public bool HasRawStringValue
        {
            // RawStringValue is a public field set after construction. Leaving it null means the
            // node has no raw string.
            get { return RawStringValue != null; }
        }

        public string GetRawStringValue(ExpressionValue cachedValue)
        {
            return RawStringValue;
        }

        public bool IsArray
        {
            get { return false; }
        }

        public bool IsPointer
        {
            get { return false; }
        }

        public bool IsCharacterArray
        {
            get { return false; }
        }

        public int Size
        {
            get { return 0; }
        }

        public ExpressionValue Value
        {
            get { return FixedValue; }
        }

        public AccessType AccessType
        {
            get { return AccessType.Unspecified; }
        }

        public DataOrCode DataOrCode
        {
            get { return DataOrCode.Data; }
        }

        public string FullNameForEvaluator
        {
            get { return null; }
        }

        public string TryGetFullName()
        {
            // Returns null, like FullNameForEvaluator, since the node has no expression text to
            // re-evaluate.
            return null;
        }

        public bool TrySetValue(string value, out string error)
        {
            // Always refuses with this message; the fixed value can only be changed through the
            // public field.
            error = "Not supported";
            return false;
        }

        public IExpressionChildProvider Children
        {
            get { return FixedChildren; }
        }
    }
}
