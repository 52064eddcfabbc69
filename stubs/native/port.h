/*
 * Stand-in code shared by the fltlib.dll and kernel32.dll stand-ins: the communication port that
 * FilterConnectCommunicationPort hands out as its HANDLE, which kernel32's CloseHandle closes.
 */
#include <pthread.h>
#include <unistd.h>

struct port
{
	pthread_mutex_t lock;
	/* The FIFO, opened for reading and writing, so that writers come and go without an end of file. */
	int fifo;
	/* CloseHandle writes a byte to wake[1], which ends a FilterGetMessage waiting on wake[0]. */
	int wake[2];
	int closed;
	/* FilterGetMessage calls in progress. */
	int readers;
	/* The bytes read from the FIFO and not handed out yet. */
	size_t length;
	char line[8192];
};

/*
 * Called with the lock held. Once the port is closed and no call is in it, its descriptors are
 * closed. The struct itself is kept, so a call on the closed handle fails instead of reading
 * freed memory.
 */
static inline void port_release(struct port *port)
{
	if (port->closed && port->readers == 0 && port->fifo >= 0)
	{
		close(port->fifo);
		close(port->wake[0]);
		close(port->wake[1]);
		port->fifo = -1;
	}
}
