namespace ObraVikExtensibility
{	
}
