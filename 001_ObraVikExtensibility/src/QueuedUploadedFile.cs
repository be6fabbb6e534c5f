namespace ObraVikExtensibility
{
}
