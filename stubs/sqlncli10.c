/* Stand-in for SQL Server Native Client 10 (sqlncli10.dll), built into libsqlncli10.so: opens the
   file at the path that the SQL Server stand-in gives, to read, or created anew to write, through
   System.IO.MonoIO.Open, as Mono's FileStream takes only handles of its own IO layer. */
#include <mono/metadata/appdomain.h>

enum { READ = 0, WRITE = 1 };

void *OpenSqlFilestream(const unsigned short *path, unsigned desiredAccess, unsigned openOptions,
                        const unsigned char *transactionContext, unsigned transactionContextLength,
                        const long long *allocationSize)
{
    MonoClass *monoIO = mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO");
    /* FileMode Create 2 or Open 3, FileAccess Write 2 or Read 1, FileShare Read 1, FileOptions 0 */
    int mode = desiredAccess == WRITE ? 2 : 3, access = desiredAccess == WRITE ? 2 : 1, share = 1, options = 0, error;
    void *args[] = { (void *) path, &mode, &access, &share, &options, &error };
    MonoMethod *open = mono_class_get_method_from_name(monoIO, "Open", 6);
    return *(void **) mono_object_unbox(mono_runtime_invoke(open, NULL, args, NULL));
}
