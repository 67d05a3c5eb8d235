/*
 * Stand-in for mscoree.dll, the native library of the .NET Framework on Windows, for Mono on
 * Linux, where it does not exist. Only the export that AssemblyCache calls:
 * StrongNameSignatureVerificationEx. The check is handed on to Mono's own tool:
 * `sn -q -vf <path>` exits with 0 only for a valid strong-name signature.
 * Built by src/Syletro.Sphere.csproj into libmscoree.so beside the library.
 */
#include <fcntl.h>
#include <spawn.h>
#include <stdlib.h>
#include <sys/wait.h>

extern char **environ;

/* Converts a zero-terminated UTF-16 string to a newly allocated UTF-8 string. */
static char *to_utf8(const unsigned short *text)
{
	size_t length = 0;
	while (text[length])
		length++;

	char *result = malloc(length * 3 + 1);
	char *out = result;
	if (result == NULL)
		return NULL;

	for (size_t i = 0; i < length; i++)
	{
		unsigned long c = text[i];
		if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);

		if (c < 0x80)
			*out++ = (char)c;
		else if (c < 0x800)
		{
			*out++ = (char)(0xC0 | (c >> 6));
			*out++ = (char)(0x80 | (c & 0x3F));
		}
		else if (c < 0x10000)
		{
			*out++ = (char)(0xE0 | (c >> 12));
			*out++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*out++ = (char)(0x80 | (c & 0x3F));
		}
		else
		{
			*out++ = (char)(0xF0 | (c >> 18));
			*out++ = (char)(0x80 | ((c >> 12) & 0x3F));
			*out++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*out++ = (char)(0x80 | (c & 0x3F));
		}
	}
	*out = '\0';
	return result;
}

/* The signature is always checked, so force_verification changes nothing. */
unsigned char StrongNameSignatureVerificationEx(const unsigned short *file_path,
	unsigned char force_verification, unsigned char *was_verified)
{
	(void)force_verification;
	int status = -1;
	char *path = to_utf8(file_path);
	if (path != NULL)
	{
		char *argv[] = { "sn", "-q", "-vf", path, NULL };
		posix_spawn_file_actions_t actions;
		pid_t pid;

		/* sn prints its verdict even with -q: it goes to /dev/null */
		posix_spawn_file_actions_init(&actions);
		posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", O_WRONLY, 0);
		posix_spawn_file_actions_adddup2(&actions, 1, 2);
		if (posix_spawnp(&pid, "sn", &actions, NULL, argv, environ) != 0 || waitpid(pid, &status, 0) != pid)
			status = -1;
		posix_spawn_file_actions_destroy(&actions);
		free(path);
	}

	unsigned char valid = status != -1 && WIFEXITED(status) && WEXITSTATUS(status) == 0;
	*was_verified = valid;
	return valid;
}
