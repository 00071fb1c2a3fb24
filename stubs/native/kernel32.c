/* 替身：Windows 的 kernel32.dll，只实现 DBControl 调用的 GetPrivateProfileString（读 ini 文件）。
 * 由构建用 gcc 编译为 libkernel32.so，放在 DBControl.exe 旁，Mono 的 DllImport("kernel32") 在此找到它。 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s))
        s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1]))
        *--e = '\0';
    return s;
}

/* 从 ini 文件 file 的 [section] 中读 key 的值到 ret（最多 size-1 个字符），没有时取 def；返回复制的字符数。
 * 路径与 Windows 一样以 '\' 分隔。 */
int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *file)
{
    char path[4096], line[4096], *p, *eq;
    const char *value = def ? def : "";
    int in_section = 0;
    FILE *f;

    snprintf(path, sizeof path, "%s", file);
    for (p = path; *p; p++)
        if (*p == '\\')
            *p = '/';
    f = fopen(path, "r");
    while (f && fgets(line, sizeof line, f)) {
        p = trim(line);
        if (*p == '[') {
            eq = strchr(p, ']');
            if (eq)
                *eq = '\0';
            in_section = strcasecmp(trim(p + 1), section) == 0;
        } else if (in_section && (eq = strchr(p, '=')) != NULL) {
            *eq = '\0';
            if (strcasecmp(trim(p), key) == 0) {
                value = trim(eq + 1);
                break;
            }
        }
    }
    if (size <= 0)
        value = "";
    else
        snprintf(ret, (size_t)size, "%s", value);
    if (f)
        fclose(f);
    return size <= 0 ? 0 : (int)strlen(ret);
}
