// The program whose functions the hookable-function list shows. Built without the C library and with its
// relocation records kept (-Wl,-q), as the profiler's projects link:
//   gcc -g -O0 -nostdlib -static -no-pie -Wl,-q -o HookableSample HookableSample.cpp
int counter;

namespace sampling
{
	int add_sample(int x)
	{
		counter += x;
		return counter;
	}
}

static int unused_helper(int x)
{
	return x * 3;
}

extern "C" void __cyg_profile_func_enter(void *function, void *site)
{
}

// Thumb functions have odd symbol values (the Thumb bit). This machine's gcc makes no Thumb code, so two such
// symbols are laid out by hand: the table below refers to the first one, nothing refers to the second.
__asm__(".section .text.thumb,\"ax\",%progbits\n"
	".balign 2\n"
	".byte 0\n"
	".globl thumb_referenced\n"
	".type thumb_referenced, %function\n"
	"thumb_referenced: .byte 0, 0\n"
	".globl thumb_unreferenced\n"
	".type thumb_unreferenced, %function\n"
	"thumb_unreferenced: .byte 0, 0\n"
	".text\n");

extern "C" void thumb_referenced();
void (*const table[])() = { thumb_referenced };

int main()
{
	return sampling::add_sample(2) + (table[0] != 0) + unused_helper(1);
}

extern "C" void _start()
{
	main();
	for (;;);
}
