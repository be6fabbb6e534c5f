namespace ObraVikExtensibility
{
	/// <summary>
	/// Provides a central access point to ObraVik variable values.
	/// </summary>
	public interface IObraVikVariables
	{
		/// <summary>
		/// Substitutes all known variables inside the expression.
		/// </summary>
		string ExpandVariables(string expression);
		/// <summary>
		/// Looks up a single variable by name.
		/// </summary>
		string GetVariableValue(string variableName);
		/// <summary>
		/// Adds a variable that later expansions can use.
		/// </summary>
		void AddVariable(string name, string value);
	}

}
