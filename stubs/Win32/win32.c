/*
 * Stand-in for the two Windows calls GardaTroService makes, which Mono has no library for.
 * The build compiles this file into libadvapi32.so and libkernel32.so, the names Mono looks for
 * beside the assembly for "advapi32.dll" and "kernel32.dll". Both hold both functions: Mono's own
 * dllmap for kernel32.dll (/etc/mono/config) looks kernel32 functions up among the libraries
 * already loaded, where PeekNamedPipe is found once OnStart's SetServiceStatus has loaded
 * libadvapi32.so.
 */
#include <errno.h>
#include <stdint.h>
#include <sys/ioctl.h>
#include <sys/socket.h>

/* mono-service does the service manager's part, so the status is taken and the call succeeds. */
int SetServiceStatus(intptr_t handle, void *service_status)
{
	return 1;
}

/*
 * Looks at the pipe without taking bytes. Under Mono the pipe handle is its socket's descriptor.
 * TRUE with 0 available while the pipe is open and empty; FALSE once the other end has closed.
 */
int PeekNamedPipe(intptr_t handle, void *buffer, uint32_t buffer_size, uint32_t *bytes_read,
	uint32_t *bytes_avail, uint32_t *bytes_left_this_message)
{
	int available = 0;
	char probe;
	int probing = !buffer || buffer_size == 0;
	ssize_t peeked = recv((int)handle, probing ? &probe : buffer, probing ? 1 : buffer_size,
		MSG_PEEK | MSG_DONTWAIT);

	if (peeked == 0)
		return 0;
	if (peeked < 0) {
		if (errno != EAGAIN && errno != EWOULDBLOCK)
			return 0;
		peeked = 0;
	}
	if (probing)
		peeked = 0;
	if (ioctl((int)handle, FIONREAD, &available) < 0)
		return 0;

	if (bytes_read)
		*bytes_read = (uint32_t)peeked;
	if (bytes_avail)
		*bytes_avail = (uint32_t)available;
	if (bytes_left_this_message)
		*bytes_left_this_message = 0;
	return 1;
}
