/*
 * Stand-in for fltlib.dll, the filter driver's communication port. The port is a FIFO at /tmp
 * followed by the port name with '\' as '/'; each line written into it, "NT path<TAB>node
 * id<TAB>flags" (numbers decimal or 0x-hex), is one message of the driver.
 */
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include "port.h"

#define S_OK 0u
#define E_FAIL 0x80004005u
/* HRESULT_FROM_WIN32(ERROR_INVALID_HANDLE) and HRESULT_FROM_WIN32(ERROR_INSUFFICIENT_BUFFER) */
#define E_HANDLE 0x80070006u
#define E_INSUFFICIENT_BUFFER 0x8007007Au
/* What the driver puts before its own message: a FILTER_MESSAGE_HEADER. */
#define HEADER_SIZE 16
/* next_message's answer for a line that is not a message; it is skipped. */
#define NOT_A_MESSAGE 1u

/* Converts with iconv; returns the bytes written, or -1 with errno set. */
static long convert(const char *to, const char *from, char *in, size_t inLength, char *out, size_t outLength)
{
	iconv_t converter = iconv_open(to, from);
	size_t left = outLength;
	size_t result;

	if (converter == (iconv_t)-1)
	{
		return -1;
	}
	result = iconv(converter, &in, &inLength, &out, &left);
	iconv_close(converter);
	return result == (size_t)-1 ? -1 : (long)(outLength - left);
}

uint32_t FilterConnectCommunicationPort(const uint16_t *portName, uint32_t options, const void *context,
	uint32_t contextSize, void *securityAttributes, void **port)
{
	char path[4096] = "/tmp";
	size_t nameLength = 0;
	long length;
	struct port *connection;

	*port = (void *)-1;
	while (portName[nameLength] != 0)
	{
		nameLength++;
	}
	length = convert("UTF-8", "UTF-16LE", (char *)portName, nameLength * 2, path + 4, sizeof path - 5);
	if (length < 0)
	{
		return E_FAIL;
	}
	path[4 + length] = 0;
	for (char *c = path; *c != 0; c++)
	{
		if (*c == '\\')
		{
			*c = '/';
		}
	}
	if (mkfifo(path, 0600) != 0 && errno != EEXIST)
	{
		return E_FAIL;
	}

	connection = calloc(1, sizeof *connection);
	if (connection == NULL)
	{
		return E_FAIL;
	}
	connection->fifo = open(path, O_RDWR | O_CLOEXEC);
	if (connection->fifo < 0 || pipe(connection->wake) != 0)
	{
		if (connection->fifo >= 0)
		{
			close(connection->fifo);
		}
		free(connection);
		return E_FAIL;
	}
	pthread_mutex_init(&connection->lock, NULL);
	*port = connection;
	return S_OK;
}

/* Reads a decimal or 0x-hex number that takes the whole text. */
static int parse_number(const char *text, uint64_t *value)
{
	int hex = text[0] == '0' && (text[1] == 'x' || text[1] == 'X');
	const char *digits = hex ? text + 2 : text;
	char *end;

	errno = 0;
	*value = strtoull(digits, &end, hex ? 16 : 10);
	return errno == 0 && end != digits && *end == 0;
}

/*
 * Fills the buffer from one line as the driver lays out a message: the header, the node id and
 * the flags (UInt64 little-endian each), then the path in UTF-16LE with a terminating NUL.
 */
static uint32_t fill_message(char *line, uint8_t *buffer, uint32_t size)
{
	char *nodeText = strchr(line, '\t');
	char *flagsText = nodeText != NULL ? strchr(nodeText + 1, '\t') : NULL;
	size_t lineLength = strlen(line);
	uint64_t nodeID, flags;
	long pathLength;

	if (lineLength > 0 && line[lineLength - 1] == '\r')
	{
		line[lineLength - 1] = 0;
	}
	if (flagsText == NULL)
	{
		return NOT_A_MESSAGE;
	}
	*nodeText++ = 0;
	*flagsText++ = 0;
	if (!parse_number(nodeText, &nodeID) || !parse_number(flagsText, &flags))
	{
		return NOT_A_MESSAGE;
	}
	if (size < HEADER_SIZE + 16 + 2)
	{
		return E_INSUFFICIENT_BUFFER;
	}

	memset(buffer, 0, HEADER_SIZE);
	for (int i = 0; i < 8; i++)
	{
		buffer[HEADER_SIZE + i] = (uint8_t)(nodeID >> (8 * i));
		buffer[HEADER_SIZE + 8 + i] = (uint8_t)(flags >> (8 * i));
	}
	pathLength = convert("UTF-16LE", "UTF-8", line, strlen(line), (char *)buffer + HEADER_SIZE + 16, size - HEADER_SIZE - 16 - 2);
	if (pathLength < 0)
	{
		return errno == E2BIG ? E_INSUFFICIENT_BUFFER : NOT_A_MESSAGE;
	}
	buffer[HEADER_SIZE + 16 + pathLength] = 0;
	buffer[HEADER_SIZE + 16 + pathLength + 1] = 0;
	return S_OK;
}

/* Waits for the next line that is a message, or for the port to be closed. */
static uint32_t next_message(struct port *port, uint8_t *buffer, uint32_t size)
{
	for (;;)
	{
		char *end = memchr(port->line, '\n', port->length);

		if (end != NULL)
		{
			size_t used = end + 1 - port->line;
			uint32_t result;

			*end = 0;
			result = fill_message(port->line, buffer, size);
			memmove(port->line, end + 1, port->length - used);
			port->length -= used;
			if (result != NOT_A_MESSAGE)
			{
				return result;
			}
			continue;
		}
		if (port->length == sizeof port->line)
		{
			/* A line longer than the whole buffer is no message: drop what there is of it. */
			port->length = 0;
		}

		struct pollfd waits[2] = { { port->fifo, POLLIN, 0 }, { port->wake[0], POLLIN, 0 } };
		if (poll(waits, 2, -1) < 0)
		{
			if (errno == EINTR)
			{
				continue;
			}
			return E_FAIL;
		}
		if (waits[1].revents != 0)
		{
			return E_HANDLE;
		}

		ssize_t count = read(port->fifo, port->line + port->length, sizeof port->line - port->length);
		if (count < 0 && errno != EINTR && errno != EAGAIN)
		{
			return E_FAIL;
		}
		if (count > 0)
		{
			port->length += count;
		}
	}
}

/* Blocks until a message comes; fails once the port is closed. */
uint32_t FilterGetMessage(void *handle, uint8_t *messageBuffer, uint32_t bufferSize, void *overlapped)
{
	struct port *port = handle;
	uint32_t result;

	if (handle == NULL || handle == (void *)-1)
	{
		return E_HANDLE;
	}
	pthread_mutex_lock(&port->lock);
	if (port->closed)
	{
		pthread_mutex_unlock(&port->lock);
		return E_HANDLE;
	}
	port->readers++;
	pthread_mutex_unlock(&port->lock);

	result = next_message(port, messageBuffer, bufferSize);

	pthread_mutex_lock(&port->lock);
	port->readers--;
	port_release(port);
	pthread_mutex_unlock(&port->lock);
	return result;
}
