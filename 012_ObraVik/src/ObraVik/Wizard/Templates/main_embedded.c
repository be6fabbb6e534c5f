/* The program of a new embedded project: it runs its main loop forever. */

static volatile int Counter;

int main(void)
{
    for (;;)
        Counter++;
}
