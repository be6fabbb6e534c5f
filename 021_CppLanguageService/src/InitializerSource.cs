using System;

/// <summary>
/// What the engine found for a constructor to create (SymbolUtilities.BuildMethodStub): the class,
/// the arguments of the call (Fields), the constructors of its base classes with their overloads
/// (c), and the members a constructor argument may be assigned to (e).
/// </summary>
[Serializable]
public class InitializerSource
{
	public StubDescription.Scope TargetClass;
	public StubDescription.Argument[] Fields;
	public InheritedConstructor[] c;
	public ConstructorParameter[] e;

	/// <summary>
	/// A member or a base-constructor parameter; b, its name.
	/// </summary>
	[Serializable]
	public struct ConstructorParameter
	{
		public string b;
	}

	/// <summary>
	/// A base class (a, its name) with the overloads (b) of its constructor.
	/// </summary>
	[Serializable]
	public class InheritedConstructor
	{
		public string a;
		public ConstructorOverload[] b;

		/// <summary>
		/// An overload: a, its parameters; b, its declaration as shown to the user.
		/// </summary>
		[Serializable]
		public class ConstructorOverload
		{
			public ConstructorParameter[] a;
			public string b;
		}
	}
}
