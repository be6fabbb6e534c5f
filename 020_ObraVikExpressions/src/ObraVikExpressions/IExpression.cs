/*
 * Declares the contracts for debugger-style expression trees. An IExpression node describes one
 * value: its type, flags, formatted value, and children that are fetched on demand. An evaluator
 * turns text into values or nodes. A filter probes a node, scores the match, and attaches a
 * replacement view. Children are read through IExpressionChildProvider by first asking for the
 * count, then requesting index windows.
 */
using System;
using System.Collections.Generic;

namespace ObraVikExpressions
{
    public enum AccessType { Unspecified, Private, Protected, Public, Internal }
    public enum DataOrCode { Data, Code }

    public interface IExpression
    {
        string ShortName { get; }
        string Type { get; }
        bool HasRawStringValue { get; }
        string GetRawStringValue(ExpressionValue cachedValue);

        bool IsArray { get; }
        bool IsPointer { get; }
        bool IsCharacterArray { get; }
        int Size { get; }

        ExpressionValue Value { get; }

        AccessType AccessType { get; }

        DataOrCode DataOrCode { get; }

        string FullNameForEvaluator { get; }
        string TryGetFullName();
        bool TrySetValue(string value, out string error);

        IExpressionChildProvider Children { get; }
    }

    public interface IExpressionChildProvider
    {
        bool ChildrenAvailable { get; }
        /// <summary>
        /// The providers in this code set the out range to null and return only the total count.
        /// </summary>
        int QueryChildrenCount(out ExpressionChildRange additionallyReturnedChildren);
        ExpressionChildRange QueryChildren(int firstChild, int childCount);
    }

    public interface IExpressionEvaluator
    {
        ExpressionValue EvaluateExpression(string exp, string typeHint);
        /// <summary>
        /// ArrayChildProvider calls this without the flag, so it uses false.
        /// </summary>
        IExpression CreateExpression(string exp, bool filter = false);

        ExpressionValue EvaluateSubExpression(IExpression exp, string subexp, string typeHint);
    }

    public interface IExpressionEvaluator2 : IExpressionEvaluator
    {
        byte[] ReadMemory(ulong address, int byteCount);
        string TryResolveTypedef(string type);
        void WriteMemory(ulong address, byte[] data);
    }

    public interface IExpressionFilter
    {
        bool Probe(IExpression expr, IExpressionEvaluator evaluator, out int score);
        IExpression Attach(IExpression expr, IExpressionEvaluator evaluator);
    }

    public interface IExpressionFilterFactory
    {
        IEnumerable<ExpressionFilterRecord> CreateExpressionFilters();
    }

    public class ExpressionChildRange
    {
        /// <summary>
        /// Position of Children[0] within the full child list. StaticChildProvider always reports 0
        /// with its whole list.
        /// </summary>
        public int FirstChildIndex;
        public List<IExpression> Children;
    }
}
