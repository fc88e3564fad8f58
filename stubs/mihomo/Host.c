/* Stand-in for the Mihomo core's executable itself (core/mihomo.exe): a native host that runs the
 * stand-in core, the managed mihomo-core.exe beside it, in this same process through Mono's
 * embedding API. As a file of its own it is the process's executable, as the real core is: Core
 * ends a core left by a crashed run only when pid, start time and executable path all match, and a
 * managed .exe started by Mono would report /usr/bin/mono-sgen as its path. */
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/mono-config.h>

int main(int argc, char **argv)
{
    char path[PATH_MAX];
    ssize_t length = readlink("/proc/self/exe", path, sizeof path - 32);
    if (length <= 0) return 2;
    path[length] = 0;
    strcpy(strrchr(path, '/') + 1, "mihomo-core.exe");
    mono_config_parse(NULL);
    MonoDomain *domain = mono_jit_init(path);
    MonoAssembly *assembly = mono_domain_assembly_open(domain, path);
    if (!assembly) { fprintf(stderr, "cannot load %s\n", path); return 2; }
    argv[0] = path;
    int code = mono_jit_exec(domain, assembly, argc, argv);
    mono_jit_cleanup(domain);
    return code;
}
