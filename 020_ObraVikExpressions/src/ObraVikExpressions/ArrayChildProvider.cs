/*
 * Supplies the children of an array-like node. Child 0 is a fixed node for the actual members.
 * Each later child i is built by putting the element index i-1 into an expression template and
 * asking the evaluator to create that expression. The total count is the item count plus one.
 */
using System.Collections.Generic;

namespace ObraVikExpressions
{
    public class ArrayChildProvider : IExpressionChildProvider
    {
        IExpression _ActualMembersNode;
        IExpressionEvaluator _Evaluator;
        string _ExpressionFormat;
        int _FirstIndex;
        int _ItemCount;

        public ArrayChildProvider(IExpressionEvaluator evaluator, string expressionFormat, int firstIndex, int itemCount, IExpression actualMembersNode)
        {
            _ActualMembersNode = actualMembersNode;
            _Evaluator = evaluator;
            _ExpressionFormat = expressionFormat;
            _FirstIndex = firstIndex;
            _ItemCount = itemCount;
        }

        public bool ChildrenAvailable
        {
            get { return true; }
        }

        public int QueryChildrenCount(out ExpressionChildRange additionallyReturnedChildren)
        {
            additionallyReturnedChildren = null;
            // The extra slot is for the actual-members node at index 0. For example, itemCount 3
            // gives 4 children: members, [0], [1], [2].
            return _ItemCount + 1;
        }

        public ExpressionChildRange QueryChildren(int firstChild, int childCount)
        {
            ExpressionChildRange rgn = new ExpressionChildRange() { FirstChildIndex = firstChild, Children = new List<IExpression>() };
            for(int idx = firstChild; idx < firstChild + childCount; idx++)
            {
                if(idx == 0)
                    rgn.Children.Add(_ActualMembersNode);
                else
                {
                    // The index shifts down by one because slot 0 is taken. It is inserted
                    // wherever the format string has its {0} placeholder.
                    string expr = string.Format(_ExpressionFormat, idx - 1);
                    IExpression child = _Evaluator.CreateExpression(expr);

                    // If the evaluator returns null, a placeholder node keeps the slot so later
                    // indices stay aligned. Otherwise the child is wrapped so it displays as [n]
                    // rather than under its own name.
                    if (child == null)
                        child = new VirtualExpressionNode("?", "???");
                    else
                        child = new StaticExpressionFilter(child) { ShortNameOverride = string.Format("[{0}]", idx - 1) };

                    rgn.Children.Add(child);
                }
            }

            return rgn;
        }
    }
}
