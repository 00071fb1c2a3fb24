/* 替身：Windows 的 shell32.dll，只实现 DBControl 调用的 ShellExecute。
 * 由构建用 gcc 编译为 libshell32.so，放在 DBControl.exe 旁。
 * 与 Windows 一样在后台启动文件（在 PATH 中查找）并立即返回；这里 .exe 是 Mono 程序，用 mono 运行。 */
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define MAX_ARGS 64

/* 按 Windows 命令行的习惯拆分参数：空白分隔，双引号括起的部分可含空白 */
static int split_args(char *s, char **argv, int max)
{
    int n = 0;
    char *out;
    while (*s && n < max) {
        while (*s == ' ' || *s == '\t')
            s++;
        if (!*s)
            break;
        argv[n++] = out = s;
        int quoted = 0;
        while (*s && (quoted || (*s != ' ' && *s != '\t'))) {
            if (*s == '"')
                quoted = !quoted;
            else
                *out++ = *s;
            s++;
        }
        if (*s)
            s++;
        *out = '\0';
    }
    return n;
}

int ShellExecute(void *hwnd, const char *op, const char *file, const char *params, const char *dir, int show)
{
    char *argv[MAX_ARGS + 3];
    char *buf = strdup(params ? params : "");
    size_t len = strlen(file);
    char *found = NULL;
    int n = 0, status;
    pid_t pid;

    if (len > 4 && strcasecmp(file + len - 4, ".exe") == 0) {
        char *path = getenv("PATH"), *paths = strdup(path ? path : ""), *d;
        for (d = strtok(paths, ":"); d && !found; d = strtok(NULL, ":")) {
            char *candidate = malloc(strlen(d) + len + 2);
            strcat(strcat(strcpy(candidate, d), "/"), file);
            if (access(candidate, R_OK) == 0)
                found = candidate;
            else
                free(candidate);
        }
        free(paths);
        if (!found) {
            free(buf);
            return 2; /* ERROR_FILE_NOT_FOUND */
        }
        argv[n++] = "mono";
        argv[n++] = found;
    } else {
        argv[n++] = (char *)file;
    }
    n += split_args(buf, argv + n, MAX_ARGS);
    argv[n] = NULL;

    pid = fork();
    if (pid == 0) {
        /* 再 fork 一次，使启动的程序不成为调用方的子进程 */
        if (fork() == 0) {
            if (dir && *dir && chdir(dir) != 0)
                _exit(127);
            execvp(argv[0], argv);
            _exit(127);
        }
        _exit(0);
    }
    free(buf);
    free(found);
    if (pid < 0)
        return 0;
    waitpid(pid, &status, 0);
    return 42; /* 大于 32 表示成功 */
}
