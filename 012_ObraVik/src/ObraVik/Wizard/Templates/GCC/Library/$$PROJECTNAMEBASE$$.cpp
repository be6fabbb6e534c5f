#include "$$PROJECTNAMEBASE$$.h"

int LibraryFunction(int value)
{
    return value * 2;
}
