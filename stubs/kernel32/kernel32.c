/* Stand-in for the two kernel32.dll functions that LegacyWorkloadGuard reads, built as
   libkernel32.so (Win7VideoProbe.exe.config beside it sends kernel32.dll there):
   GetSystemTimes from /proc/stat and GlobalMemoryStatusEx from /proc/meminfo. */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

typedef struct { uint32_t length, load; uint64_t total, available, page_total, page_available, virtual_total, virtual_available, extended; } MemoryStatus;

/* Times in 100 ns units. Kernel time includes idle time, as Windows counts it. */
int GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user) {
 unsigned long long user_ticks, nice, system, idle_ticks, iowait, irq, softirq;
 FILE *f = fopen("/proc/stat", "r");
 int n = f ? fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &user_ticks, &nice, &system, &idle_ticks, &iowait, &irq, &softirq) : 0;
 if (f) fclose(f);
 if (n != 7) return 0;
 int64_t hz = sysconf(_SC_CLK_TCK);
 *idle = (int64_t)(idle_ticks + iowait) * 10000000 / hz;
 *kernel = (int64_t)(system + irq + softirq) * 10000000 / hz + *idle;
 *user = (int64_t)(user_ticks + nice) * 10000000 / hz;
 return 1;
}

/* Load is the share of physical memory in use; total and available are in bytes. */
int GlobalMemoryStatusEx(MemoryStatus *memory) {
 char line[256]; unsigned long long kb, total = 0, available = 0;
 FILE *f = memory->length == sizeof(MemoryStatus) ? fopen("/proc/meminfo", "r") : NULL;
 if (!f) return 0;
 while (fgets(line, sizeof line, f)) {
  if (sscanf(line, "MemTotal: %llu", &kb) == 1) total = kb;
  else if (sscanf(line, "MemAvailable: %llu", &kb) == 1) available = kb;
 }
 fclose(f);
 if (!total) return 0;
 memory->load = (uint32_t)((total - available) * 100 / total); memory->total = total * 1024; memory->available = available * 1024;
 return 1;
}
