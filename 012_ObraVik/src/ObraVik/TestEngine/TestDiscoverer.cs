/*
 * Finds test cases by matching regular expressions against symbol names from ctx.symbolsByAddress,
 * or against lines printed by the test executable, and reports each one through ctx.AddTestCase. A
 * scope discoverer passes each scope name it finds to its nested Discoverers, and the scoped test
 * discoverer substitutes that name into its own pattern. The regex groups are then formatted into
 * a unique ID, a display name and an optional location symbol, which resolves to a file and line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using ObraVik.Backend;
using MeldeTia;
using BSPEngine;

namespace ObraVik.TestEngine
{
	[XmlInclude(typeof(SymbolBasedScopeDiscoverer)), XmlInclude(typeof(SymbolBasedScopedTestDiscoverer)), XmlInclude(typeof(OutputBasedTestDiscoverer))]
	public abstract class TestDiscoverer
	{
		public const string ExecutorURI = "executor://ObraVik/TestRunner";

		/// <summary>
		/// When true, each symbol name goes through ctx.DemangleName before any regex or name
		/// lookup sees it.
		/// </summary>
		public bool TargetDemangledNames;

		public abstract void DiscoverTests(TestDiscovererContext ctx, string scopeName);

		public abstract class TestScopeDiscoverer : TestDiscoverer
		{
			public List<TestDiscoverer> Discoverers = new List<TestDiscoverer>();

			protected void CallNestedDiscoverers(TestDiscovererContext ctx, string scopeName)
			{
				foreach (var n in Discoverers)
					n.DiscoverTests(ctx, scopeName);
			}

		}


		public class SymbolBasedScopeDiscoverer : TestScopeDiscoverer
		{
			public SerializableRegex ScopeSymbolRegex;
			public int ScopeSymbolGroup;
			public int ExpectedSymbolType;

			public override void DiscoverTests(TestDiscovererContext ctx, string scopeName)
			{
				foreach (var v in ctx.symbolsByAddress.Values)
				{
					var name = v.Name;
					if (TargetDemangledNames)
						name = ctx.DemangleName(name);
					Match m = ScopeSymbolRegex.Match(name);
					// A None ExpectedSymbolType accepts every symbol type. Each accepted symbol
					// that matches starts one nested pass, with the chosen group as the scope
					// name.
					if (ExpectedSymbolType == (int)RemoteSymbol.ESymbolType.None || ExpectedSymbolType == (int)v.Type)
						if (m.Success)
							CallNestedDiscoverers(ctx, m.Groups[ScopeSymbolGroup].Value);
				}
			}
		}

		public class SymbolBasedScopedTestDiscoverer : TestDiscoverer
		{
			public string TestSymbolRegex;
			public string UniqueNameFormat;
			public string UserFriendlyNameFormat;
			public string LocationSymbolFormat;

			public override void DiscoverTests(TestDiscovererContext ctx, string scopeName)
			{
				// The scope name replaces each $(Scope) in the pattern before the pattern is
				// compiled; a null scope becomes an empty string.
				Regex priv = new Regex(TestSymbolRegex.Replace("$(Scope)", scopeName ?? ""));

				foreach (var v in ctx.symbolsByAddress.Values)
				{
					var name = v.Name;
					if (TargetDemangledNames)
						name = ctx.DemangleName(name);
					Match m = priv.Match(name);
					if (!m.Success)
						continue;

					// The format arguments are the scope at index 0, the whole match at 1, then
					// the captures. For scope Foo and a first capture Bar, the format {0}::{2}
					// gives Foo::Bar.
					string[] groups = Enumerable.ToArray(Enumerable.Concat(new string[] { scopeName }, Enumerable.Select(Enumerable.OfType<Group>(m.Groups), (g) => g.Value)));
					TestCaseDescriptor descriptor = new TestCaseDescriptor() { runtimeCode = v.Address, uniqueID = string.Format(UniqueNameFormat, groups) };
					if (!string.IsNullOrEmpty(UserFriendlyNameFormat))
						descriptor.displayedName = string.Format(UserFriendlyNameFormat, groups);
					else
						descriptor.displayedName = descriptor.uniqueID;

					// A failure while resolving the location is swallowed, so the test is still
					// added, just without a file and line.
					try
					{
						ulong loc;

						if (!string.IsNullOrEmpty(LocationSymbolFormat))
						{
							var locSym = string.Format(LocationSymbolFormat, groups);
							// The location symbol is looked up in nameLookup, then in
							// mappedSymbolNameLookup. If both miss, loc is 0 and no location is
							// set.
							if (!ctx.nameLookup.TryGetValue(locSym, out loc))
								ctx.mappedSymbolNameLookup.TryGetValue(locSym, out loc);
						}
						else loc = v.Address;

						RemoteSymbol sym;
						RemoteSymbolLookup.StoredSymbol ss;
						if (loc != 0 && ctx.symbolsByAddress.TryGetValue(loc, out sym))
							if (ctx.DemangleAndSplitSymbol(sym, out ss))
							{
								descriptor.filePath = ctx.UnditherFilePath(ss.ModuleRecord.ResolveAddress(ss.Record.AbsoluteAddress));
								descriptor.lineNumber = ss.Record.LineNumber;
							}
					}
					catch { }

					ctx.AddTestCase(descriptor);
				}
			}
		}

		public class OutputBasedTestDiscoverer : TestDiscoverer
		{
			public string CommandLineArguments;
			public string TestGroupRegex;
			public string TestRegex;
			public string UniqueNameFormat;
			public string UserFriendlyNameFormat;
			public string LocationSymbolFormat;

			public override void DiscoverTests(TestDiscovererContext ctx, string scopeName)
			{
				string[] lines = ctx.RunUnitTestExecutable(CommandLineArguments);
				if (lines == null)
					throw new Exception("Failed to run unit test executable to discover tests");

				Regex testRegex = new Regex(TestRegex);
				Regex testGroup = string.IsNullOrEmpty(TestGroupRegex) ? null : new Regex(TestGroupRegex);

				Dictionary<string, ulong> symbolNames = new Dictionary<string, ulong>();
				foreach (var v in ctx.symbolsByAddress.Values)
				{
					var name = v.Name;
					if (TargetDemangledNames)
						name = ctx.DemangleName(name);
					symbolNames[name] = v.Address;
				}

				List<TestCaseDescriptor> testCases = new List<TestCaseDescriptor>();
				// curGroup keeps the groups of the last line that matched TestGroupRegex. It
				// applies to each later test line until another group line replaces it.
				string[] curGroup = null;
				foreach (var ln in lines)
				{
					Match m = testGroup?.Match(ln);
					if (m?.Success == true)
						curGroup = Enumerable.ToArray(Enumerable.Select(Enumerable.OfType<Group>(m.Groups), (g) => g.Value));
					m = testRegex.Match(ln);
					if (!m.Success)
						continue;
					// The group values come first, then the test match. With one capture in each
					// regex, {1} is the group capture and {3} is the test capture.
					string[] groups = Enumerable.ToArray(Enumerable.Concat(curGroup ?? new string[0], Enumerable.Select(Enumerable.OfType<Group>(m.Groups), (g) => g.Value)));

					TestCaseDescriptor descriptor = new TestCaseDescriptor() { uniqueID = string.Format(UniqueNameFormat, groups), displayedName = string.Format(UserFriendlyNameFormat, groups) };

					ulong loc;
					// runtimeCode is set only when the location symbol resolves, whereas the
					// scoped discoverer sets it to the matched symbol's address for every test.
					if (!string.IsNullOrEmpty(LocationSymbolFormat) && symbolNames.TryGetValue(string.Format(LocationSymbolFormat, groups), out loc))
					{
						try
						{
							RemoteSymbol sym;
							RemoteSymbolLookup.StoredSymbol ss;
							if (loc != 0 && ctx.symbolsByAddress.TryGetValue(loc, out sym))
								if (ctx.DemangleAndSplitSymbol(sym, out ss))
								{
									descriptor.filePath = ctx.UnditherFilePath(ss.ModuleRecord.ResolveAddress(ss.Record.AbsoluteAddress));
									descriptor.lineNumber = ss.Record.LineNumber;
									descriptor.runtimeCode = loc;
								}
						}
						catch { }
					}

					testCases.Add(descriptor);
				}

				// Tests are added only after all lines are formatted, so a format error on any
				// line stops this discoverer before it adds anything.
				foreach (var u in testCases)
					ctx.AddTestCase(u);
			}
		}

	}
}
