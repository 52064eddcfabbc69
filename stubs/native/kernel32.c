/*
 * Stand-in for the kernel32.dll functions that FSEventsApp calls. Mono maps kernel32.dll to its
 * own runtime, so this library is found only when loaded with LD_PRELOAD.
 */
#include <stdint.h>
#include <string.h>
#include "port.h"

/*
 * Every volume name is taken as the NT device of the same name: "Volume{guid}" gives
 * "\Device\Volume{guid}". Returns the characters stored with both terminating NULs, or 0 when
 * they do not fit.
 */
uint32_t QueryDosDevice(const char *deviceName, char *targetPath, uint32_t max)
{
	const char *prefix = "\\Device\\";
	size_t length = strlen(prefix) + strlen(deviceName);

	if (length + 2 > max)
	{
		return 0;
	}
	strcpy(targetPath, prefix);
	strcat(targetPath, deviceName);
	targetPath[length + 1] = 0;
	return (uint32_t)(length + 2);
}

/* Closes a port handle of the fltlib stand-in, ending a FilterGetMessage that waits on it. */
int CloseHandle(void *handle)
{
	struct port *port = handle;

	if (handle == NULL || handle == (void *)-1)
	{
		return 0;
	}
	pthread_mutex_lock(&port->lock);
	if (port->closed)
	{
		pthread_mutex_unlock(&port->lock);
		return 0;
	}
	port->closed = 1;
	if (write(port->wake[1], "", 1) != 1)
	{
		/* The pipe is new and holds nothing, so this write does not fail. */
	}
	port_release(port);
	pthread_mutex_unlock(&port->lock);
	return 1;
}
