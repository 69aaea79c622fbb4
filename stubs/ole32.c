/* Stand-in for ole32.dll, the Windows COM runtime, which Linux does not have.
 * No COM class is registered here, so the USB licence key's library cannot be created. Mono aborts
 * the whole process when creating a COM object fails (a missing ole32 and an error HRESULT alike),
 * so CoCreateInstance hands back an object that offers no interface instead: the program's cast to
 * the key library's class then fails, and the licence check records that refusal.
 * Built by Stubs.csproj as libole32.dll.so; Mono finds it through LD_LIBRARY_PATH. */

typedef struct Unknown { void **vtable; } Unknown;

static int QueryInterface(Unknown *self, const void *iid, void **result)
{
   *result = 0;
   return (int)0x80004002; /* E_NOINTERFACE */
}

static unsigned AddRef(Unknown *self) { return 1; }

static unsigned Release(Unknown *self) { return 1; }

static void *unknownVtable[] = { (void *)QueryInterface, (void *)AddRef, (void *)Release };
static Unknown unknown = { unknownVtable };

int CoCreateInstance(const void *clsid, void *outer, unsigned context, const void *iid, void **result)
{
   *result = &unknown;
   return 0;
}
