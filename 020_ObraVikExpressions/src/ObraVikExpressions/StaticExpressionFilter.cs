/*
 * Wraps an existing expression and lets callers replace selected parts of it. Each override field,
 * when set, takes priority; otherwise the call passes through to the wrapped expression.
 * TypeListBasedExpressionFilter is a base for filters that match by type name. Probe and Attach
 * both run the same type match, and only a matching expression reaches the subclass's DoAttach.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ObraVikExpressions
{
    public class StaticExpressionFilter : IExpression
    {
        IExpression _BaseExpr;

        public delegate bool EditDelegate(string value, out string error);
        /// <summary>
        /// When set, edits go to this handler instead of the wrapped expression.
        /// </summary>
        public EditDelegate EditHandler;

        /// <summary>
        /// Replaces only the TryGetFullName result; FullNameForEvaluator still comes from the
        /// wrapped expression.
        /// </summary>
        public string ReevaluationExpressionOverride;
        public bool ClearPointerFlag;
        public string TypeOverride;
        public ExpressionValue ValueOverride;
        /// <summary>
        /// With this set, Children returns ChildrenOverride even when it is null, which hides the
        /// wrapped expression's children.
        /// </summary>
        public bool ForceChildrenOverride;
        public IExpressionChildProvider ChildrenOverride;
        public string ShortNameOverride;
        public string RawStringValueOverride;
        public bool ForceCode;

        public StaticExpressionFilter(IExpression expr)
        {
            if (expr == null)
                throw new ArgumentNullException("Filtered expression cannot be null");

            _BaseExpr = expr;
        }

        public IExpression BaseExpression { get { return _BaseExpr; } }

        public string ShortName
        {
            get 
            {
                if(ShortNameOverride != null)
                    return ShortNameOverride;
                return _BaseExpr.ShortName; 
            }
        }

        public string Type
        {
            get 
            {
                if(TypeOverride != null)
                    return TypeOverride;
                return _BaseExpr.Type; 
            }
        }

        public bool HasRawStringValue
        {
            get 
            {
                if (RawStringValueOverride != null)
                    return true;
                return _BaseExpr.HasRawStringValue; 
            }
        }

        public string GetRawStringValue(ExpressionValue cachedValue)
        {
            if (RawStringValueOverride != null)
                return RawStringValueOverride;
            return _BaseExpr.GetRawStringValue(cachedValue);
        }

        public bool IsArray
        {
            get { return _BaseExpr.IsArray; }
        }

        public bool IsPointer
        {
            // ClearPointerFlag can only hide the pointer flag, never add it.
            get { return _BaseExpr.IsPointer && !ClearPointerFlag; }
        }

        public bool IsCharacterArray
        {
            get { return _BaseExpr.IsCharacterArray; }
        }

        public int Size
        {
            get { return _BaseExpr.Size; }
        }

        public ExpressionValue Value
        {
            get 
            {
                if(ValueOverride != null)
                    return ValueOverride;

                return _BaseExpr.Value; 
            }
        }

        public AccessType AccessType
        {
            get { return _BaseExpr.AccessType; }
        }

        public DataOrCode DataOrCode
        {
            get 
            {
                if (ForceCode)
                    return DataOrCode.Code;
                return _BaseExpr.DataOrCode; 
            }
        }

        public string FullNameForEvaluator
        {
            get { return _BaseExpr.FullNameForEvaluator; }
        }

        public string TryGetFullName()
        {
            if (ReevaluationExpressionOverride != null)
                return ReevaluationExpressionOverride;

            return _BaseExpr.TryGetFullName();
        }

        public bool TrySetValue(string value, out string error)
        {
            if (EditHandler != null)
                return EditHandler(value, out error);

            return _BaseExpr.TrySetValue(value, out error);
        }

        public IExpressionChildProvider Children
        {
            get 
            {
                if (ChildrenOverride != null || ForceChildrenOverride)
                    return ChildrenOverride;
                return _BaseExpr.Children; 
            }
        }

        /// <summary>
        /// Strips the outer quotes only when both ends are double quotes, then resolves escapes.
        /// For example, "a\tb" becomes a, tab, b. Null, empty or unquoted input is returned
        /// unchanged.
        /// </summary>
        public static string RemoveQuotesAndUnescape(string str)
        {
            if (string.IsNullOrEmpty(str) || str[0] != '\"' || str[str.Length - 1] != '\"')
                return str;
            return Regex.Unescape(str.Substring(1, str.Length - 2));
        }
    }

    public abstract class TypeListBasedExpressionFilter : IExpressionFilter
    {
        List<string> _SupportedTypes;
        /// <summary>
        /// Score reported by Probe on a match; subclasses may change it.
        /// </summary>
        protected int DefaultScore = 100;

        /// <summary>
        /// Each std:: entry also gets an std::__cxx11:: twin, the libstdc++ inline-namespace
        /// spelling. For example, std::string also adds std::__cxx11::string. The loop walks a
        /// ToArray snapshot, so adding entries during the loop is allowed.
        /// </summary>
        protected TypeListBasedExpressionFilter(params string[] supportedTypes)
        {
            _SupportedTypes = new List<string>(supportedTypes);
            foreach (string ty in _SupportedTypes.ToArray())
            {
                if (ty.StartsWith("std::"))
                    _SupportedTypes.Add("std::__cxx11::" + ty.Substring(5));
            }
        }

        public ExpressionFilterRecord Record
        {
            // Triggers is the filter's own list, not a copy.
            get { return new ExpressionFilterRecord() { Filter = this, Triggers = _SupportedTypes }; }
        }

        /// <summary>
        /// Normalizes the name before comparing: it strips a trailing &amp; and its spaces, then
        /// any leading const and volatile words. For example, 'const volatile
        /// std::vector&lt;int&gt; &amp;' becomes 'std::vector&lt;int&gt;'.
        /// </summary>
        protected bool TypeMatches(string typeName)
        {
            if (typeName.EndsWith("&"))
                typeName = typeName.Substring(0, typeName.Length - 1).TrimEnd(' ');

            while (typeName.StartsWith("const ") || typeName.StartsWith("volatile "))
            {
                int firstSpace = typeName.IndexOf(' ');
                if (firstSpace != -1)
                    typeName = typeName.Substring(firstSpace + 1);
            }

            foreach (string ty in _SupportedTypes)
            {
                // An entry ending in '<' is a template prefix. The type must start with it, and
                // only spaces may follow the '>' that closes the outermost template. So
                // 'std::vector<int>' matches 'std::vector<', but 'std::vector<int>::iterator'
                // returns false at once. Other entries need an exact match.
                if (ty.EndsWith("<"))
                {
                    if (!typeName.StartsWith(ty))
                        continue;
                    int tpLevel = 0;
                    for (int pos = ty.Length - 1; pos < typeName.Length; pos++)
                    {
                        if (typeName[pos] == '<')
                            tpLevel++;
                        else if (typeName[pos] == '>')
                        {
                            if (--tpLevel == 0 && typeName.Substring(pos + 1).Trim().Length > 0)
                                return false;
                        }
                    }
                    return true;
                }
                else if (typeName == ty)
                    return true;
            }
            return false;
        }

        #region IExpressionFilter Members

        public bool Probe(IExpression expr, IExpressionEvaluator evaluator, out int score)
        {
            if (TypeMatches(expr.Type))
            {
                score = DefaultScore;
                return true;
            }

            score = 0;
            return false;
        }

        public IExpression Attach(IExpression expr, IExpressionEvaluator evaluator)
        {
            // The type is checked again here, so Attach returns null for a type it would not
            // probe.
            if (!TypeMatches(expr.Type))
                return null;

            return DoAttach(expr, evaluator);
        }

        /// <summary>
        /// Called only after the type matched; builds the replacement expression.
        /// </summary>
        protected abstract IExpression DoAttach(IExpression expr, IExpressionEvaluator evaluator);
        #endregion
    }
}
