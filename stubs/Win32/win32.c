/*
 * Stand-in for the Windows calls GardaTroService and KioskCardService make, which Mono has no
 * library for: the service status, the pipe peek, and the host's session, token and shutdown API.
 * The build compiles this file into libadvapi32.so, libkernel32.so and libwtsapi32.so, the names
 * Mono looks for beside the assembly for "advapi32.dll", "kernel32.dll" and "wtsapi32.dll". Each
 * holds every function: Mono's own dllmap for kernel32.dll (/etc/mono/config) looks kernel32
 * functions up among the libraries already loaded, where they are found once another of these
 * libraries is loaded.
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

/*
 * The session, token and shutdown calls are the host's: each is taken as done. Tokens are plain
 * numbers, and the shutdown request reboots nothing.
 */
static intptr_t next_token = 0x100;

uint32_t WTSGetActiveConsoleSessionId(void)
{
	return 1;
}

int WTSQueryUserToken(uint32_t session_id, intptr_t *token)
{
	*token = next_token++;
	return 1;
}

int ImpersonateLoggedOnUser(intptr_t token)
{
	return 1;
}

int RevertToSelf(void)
{
	return 1;
}

int CloseHandle(intptr_t handle)
{
	return 1;
}

int OpenProcessToken(intptr_t process, uint32_t desired_access, intptr_t *token)
{
	*token = next_token++;
	return 1;
}

/* SeShutdownPrivilege, the only privilege asked for, has the LUID 19. */
int LookupPrivilegeValue(const uint16_t *system_name, const uint16_t *name, uint32_t luid[2])
{
	luid[0] = 19;
	luid[1] = 0;
	return 1;
}

int AdjustTokenPrivileges(intptr_t token, int disable_all, void *new_state, uint32_t length,
	void *previous_state, uint32_t *return_length)
{
	return 1;
}

int InitiateSystemShutdownEx(const uint16_t *machine, const uint16_t *message, uint32_t timeout,
	int force_apps_closed, int reboot, uint32_t reason)
{
	return 1;
}
