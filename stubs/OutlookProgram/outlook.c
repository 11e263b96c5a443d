/* Stand-in for the Outlook program (OUTLOOK.EXE): a process that does nothing and runs until it
   is closed or killed. The tests build it as a file named OUTLOOK, so that it is found by the
   process name "outlook", and register its path where Office registers OUTLOOK.EXE. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
