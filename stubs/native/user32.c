/*
 * Stand-in for user32.dll's device notification registration: there are no device events on
 * this machine to send, so registering only hands out a new handle.
 */
#include <stdint.h>

static intptr_t lastHandle;

void *RegisterDeviceNotification(void *recipient, void *notificationFilter, int flags)
{
	return (void *)__atomic_add_fetch(&lastHandle, 1, __ATOMIC_SEQ_CST);
}

/* Nothing is kept for a handle, so there is nothing to free. */
uint32_t UnregisterDeviceNotification(void *handle)
{
	return 1;
}
