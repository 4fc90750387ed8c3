/* A stand-in for the Windows winmm library, for running MixSwitch on Linux: timer resolution
   requests always succeed. */
#include <stdint.h>

uint32_t timeBeginPeriod(uint32_t period) { return 0; }
uint32_t timeEndPeriod(uint32_t period) { return 0; }
