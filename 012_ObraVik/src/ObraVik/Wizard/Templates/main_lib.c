/* The sources of a new embedded static library. */

int LibraryFunction(int value)
{
    return value * 2;
}
