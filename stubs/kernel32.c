/*
 * Stand-in for kernel32's job object calls, for running GarneNia under Mono on Linux.
 * Mono resolves kernel32.dll against its own process, so this library, preloaded with
 * LD_PRELOAD, answers the calls JobObject makes. There are no job objects here: each
 * call hands back a handle or TRUE, and openvpn's stand-in is ended by Stop instead.
 */
static int job;

void *CreateJobObjectW(void *attributes, const void *name)
{
    return &job;
}

int SetInformationJobObject(void *handle, int info_class, void *info, unsigned int length)
{
    return 1;
}

int AssignProcessToJobObject(void *handle, void *process)
{
    return 1;
}

int CloseHandle(void *handle)
{
    return 1;
}
