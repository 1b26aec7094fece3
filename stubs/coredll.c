/*
 * Stand-in for coredll.dll, the Windows CE system library, with the two calls that
 * FieldsFactory.SaveSettings makes. Here a window is a running process of this machine.
 * Built by src/iContactCfg.csproj into libcoredll.so next to the executable.
 */
#include <dirent.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Returns the id of a running process named className + ".exe", else 0. */
intptr_t FindWindow(const char *className, const char *windowName)
{
	char name[16], path[64], stat[256];
	intptr_t found = 0;
	DIR *proc = opendir("/proc");
	struct dirent *entry;
	/* The kernel keeps 15 characters of a process name. */
	snprintf(name, sizeof(name), "%s.exe", className);
	while (found == 0 && proc != NULL && (entry = readdir(proc)) != NULL)
	{
		int pid = atoi(entry->d_name);
		FILE *file;
		if (pid <= 0)
		{
			continue;
		}
		snprintf(path, sizeof(path), "/proc/%d/stat", pid);
		file = fopen(path, "r");
		if (file == NULL)
		{
			continue;
		}
		/* stat reads "pid (name) state ..."; an ended process that is not yet reaped is in state Z. */
		if (fgets(stat, sizeof(stat), file) != NULL)
		{
			char *open = strchr(stat, '('), *close = strrchr(stat, ')');
			if (open != NULL && close != NULL && close[2] != 'Z'
				&& close - open - 1 == (int)strlen(name) && strncmp(open + 1, name, strlen(name)) == 0)
			{
				found = pid;
			}
		}
		fclose(file);
	}
	if (proc != NULL)
	{
		closedir(proc);
	}
	return found;
}

/* Ends the process that FindWindow returned; returns whether it could. */
int DestroyWindow(intptr_t window)
{
	return kill((pid_t)window, SIGTERM) == 0;
}
