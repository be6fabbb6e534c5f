#include <iostream>

int main(int argc, char *argv[])
{
    const char *greeting = "Hello from $$PROJECTNAMEBASE$$!";
    std::cout << greeting << std::endl;
    return 0;
}
