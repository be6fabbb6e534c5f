/* A tiny test program: its tests are the test_* functions. With SAMPLE_TEST_REPORT set, it writes the
   ObraVik test-report packets for each test it runs to that path (the report pipe); the tests named on
   its command line are run, or all of them. "--list" prints one "TEST: name" line per test. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static FILE *report;

static void send_packet(const unsigned char *body, size_t length)
{
    unsigned char prefix = (unsigned char)length;
    if (!report)
        return;
    fwrite(&prefix, 1, 1, report);
    fwrite(body, 1, length, report);
    fflush(report);
}

static void report_message(int severity, const char *text)
{
    unsigned char body[200] = { 4, (unsigned char)severity };
    strcpy((char *)body + 2, text);
    send_packet(body, 2 + strlen(text));
}

static void report_failure(const char *summary, const char *function, const char *file, int line)
{
    unsigned char body[250];
    size_t n = 0;
    body[n++] = 5;
    body[n++] = 0;  /* error summary */
    strcpy((char *)body + n, summary), n += strlen(summary) + 1;
    body[n++] = 2;  /* code location: function, file, 32-bit line */
    strcpy((char *)body + n, function), n += strlen(function) + 1;
    strcpy((char *)body + n, file), n += strlen(file) + 1;
    memcpy(body + n, &line, 4), n += 4;
    send_packet(body, n);
}

#define CHECK_EQUAL(expected, actual)                                                   \
    if ((expected) != (actual)) {                                                      \
        char text[100];                                                                \
        sprintf(text, "expected %d, got %d", (int)(expected), (int)(actual));          \
        report_failure(text, __func__, __FILE__, __LINE__);                            \
        return;                                                                        \
    }

void test_Addition(void)
{
    CHECK_EQUAL(4, 2 + 2);
}

void test_Subtraction(void)
{
    report_message(0, "subtracting 1 from 3");
    CHECK_EQUAL(1, 3 - 1);
}

void test_Warning(void)
{
    report_message(1, "only a warning");
}

void test_Crash(void)
{
    exit(3);
}

static const struct { const char *name; void (*run)(void); } tests[] = {
    { "Addition", test_Addition },
    { "Subtraction", test_Subtraction },
    { "Warning", test_Warning },
    { "Crash", test_Crash },
};

int main(int argc, char **argv)
{
    const char *reportPath = getenv("SAMPLE_TEST_REPORT");
    size_t i;
    int arg;

    for (i = 0; i < sizeof(tests) / sizeof(tests[0]); i++)
        if (argc > 1 && !strcmp(argv[1], "--list"))
            printf("TEST: %s\n", tests[i].name);

    if (!reportPath)
        return 0;
    report = fopen(reportPath, "wb");

    for (i = 0; i < sizeof(tests) / sizeof(tests[0]); i++)
    {
        int selected = argc == 1;
        for (arg = 1; arg < argc; arg++)
            if (!strcmp(argv[arg], tests[i].name))
                selected = 1;
        if (!selected)
            continue;

        unsigned char start[64] = { 2 };
        strcpy((char *)start + 1, tests[i].name);
        send_packet(start, 1 + strlen(tests[i].name));
        tests[i].run();
        start[0] = 3;
        send_packet(start, 1);
    }
    return 0;
}
