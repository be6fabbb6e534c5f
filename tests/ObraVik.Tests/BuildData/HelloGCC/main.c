#include <stdio.h>
#include "greeting.h"

int main()
{
    printf("Hello, %s (%d)\n", "ObraVik", greeting_length("ObraVik"));
    return 0;
}
