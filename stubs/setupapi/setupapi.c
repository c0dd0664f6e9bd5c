/* Stand-in for Windows' setupapi.dll: SetupCopyOEMInf only, for running the driver installer
 * under Mono on Linux. The folder that SETUPAPI_INF_DIR names stands for the system's INF store.
 * The INF is stored there as oem<N>.inf with the next free N, and the catalog its CatalogFile line
 * names, read from beside the INF, as oem<N>.cat. Returns 1 (TRUE), or 0 (FALSE) with errno set. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

static int copy_file(const char *from, const char *to)
{
  char buf[4096];
  size_t n;
  int err = 0;
  FILE *in = fopen(from, "rb");
  if (!in) return 0;
  FILE *out = fopen(to, "wb");
  if (!out) { err = errno; fclose(in); errno = err; return 0; }
  while ((n = fread(buf, 1, sizeof buf, in)) > 0)
    if (fwrite(buf, 1, n, out) != n) { err = errno; break; }
  if (fclose(out) != 0 && !err) err = errno;
  fclose(in);
  errno = err;
  return !err;
}

/* The catalog named by the INF's "CatalogFile=" line, or 0 when it names none. */
static int catalog_name(const char *inf, char *name, size_t size)
{
  char line[1024];
  int found = 0;
  FILE *f = fopen(inf, "r");
  if (!f) return 0;
  while (!found && fgets(line, sizeof line, f))
    if (strncasecmp(line, "CatalogFile", 11) == 0 && strchr(line, '='))
    {
      char *v = strchr(line, '=') + 1;
      v += strspn(v, " \t");
      v[strcspn(v, " \t\r\n;")] = 0;
      snprintf(name, size, "%s", v);
      found = *name != 0;
    }
  fclose(f);
  return found;
}

int SetupCopyOEMInf(const char *SourceInfFileName, const char *OEMSourceMediaLocation,
                    int OEMSourceMediaType, int CopyStyle, char *DestinationInfFileName,
                    int DestinationInfFileNameSize, int *RequiredSize,
                    char **DestinationInfFileNameComponent)
{
  char src[4096], dir[4096], cat[1024], dest[4096];
  const char *store = getenv("SETUPAPI_INF_DIR");
  int n = 0;
  char *p;
  if (!store || !*store) { errno = ENOENT; return 0; }
  snprintf(src, sizeof src, "%s", SourceInfFileName);
  for (p = src; *p; p++) if (*p == '\\') *p = '/';
  do snprintf(dest, sizeof dest, "%s/oem%d.inf", store, n++);
  while (access(dest, F_OK) == 0);
  if (!copy_file(src, dest)) return 0;
  if (catalog_name(src, cat, sizeof cat))
  {
    snprintf(dir, sizeof dir, "%s", src);
    p = strrchr(dir, '/');
    if (p) p[1] = 0; else dir[0] = 0;
    strcat(dir, cat);
    dest[strlen(dest) - 3] = 0;
    strcat(dest, "cat");
    if (!copy_file(dir, dest)) return 0;
  }
  return 1;
}
