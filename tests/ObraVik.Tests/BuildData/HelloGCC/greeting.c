#include <string.h>
#include "greeting.h"

int greeting_length(const char *name)
{
    return (int)strlen("Hello, ") + (int)strlen(name);
}
