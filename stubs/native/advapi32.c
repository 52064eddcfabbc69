/*
 * Stand-in for the service control manager's RegisterServiceCtrlHandlerEx in advapi32.dll: there
 * is no service control manager here to call the handler, so registering only hands out a
 * status handle.
 */
#include <stdint.h>

static intptr_t lastHandle;

void *RegisterServiceCtrlHandlerEx(const char *serviceName, void *handler, void *context)
{
	return (void *)__atomic_add_fetch(&lastHandle, 1, __ATOMIC_SEQ_CST);
}
