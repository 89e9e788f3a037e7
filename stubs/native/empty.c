/*
 * Stand-in for libunwind.dll and libc++.dll, the runtimes that the real libdatachannel.dll needs.
 * The agent loads them before libdatachannel.dll; the stand-in library needs neither, so they
 * export nothing of use.
 */
void stand_in_runtime_placeholder(void) {}
