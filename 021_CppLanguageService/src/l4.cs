/// <summary>
/// The severity of an engine diagnostic (t01.c), numbered as the C/C++ front end numbers them:
/// c a note, o a warning, m an error, z a fatal error.
/// </summary>
public enum l4
{
	c = 1,
	o = 3,
	m = 4,
	z = 5,
}
