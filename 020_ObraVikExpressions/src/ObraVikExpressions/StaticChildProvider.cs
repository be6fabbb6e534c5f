/*
 * Serves a fixed list of child expressions, whatever range is requested.
 */
using System.Collections.Generic;

namespace ObraVikExpressions
{
    public class StaticChildProvider : IExpressionChildProvider
    {
        List<IExpression> _Expressions;

        /// <summary>
        /// Stores the caller's list reference, so later changes to that list show through. A null
        /// list reports no children.
        /// </summary>
        public StaticChildProvider(List<IExpression> children)
        {
            _Expressions = children;
        }

        public StaticChildProvider(params IExpression[] children)
        {
            _Expressions = new List<IExpression>(children);
        }

        public bool ChildrenAvailable
        {
            get { return _Expressions != null && _Expressions.Count > 0; }
        }

        public int QueryChildrenCount(out ExpressionChildRange additionallyQueriedChildren)
        {
            additionallyQueriedChildren = null;

            if (_Expressions == null)
                return 0;
            return _Expressions.Count;
        }

        /// <summary>
        /// Ignores the requested window and returns the whole list starting at index 0. A null list
        /// yields null.
        /// </summary>
        public ExpressionChildRange QueryChildren(int firstChild, int childCount)
        {
            if (_Expressions == null)
                return null;

            return new ExpressionChildRange() { FirstChildIndex = 0, Children = _Expressions };
        }
    }
}
