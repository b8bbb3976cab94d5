// Part of the stand-in for the Windows Media Format SDK runtime (wmvcore), which is not here: a
// COM object made in this process. Each interface it implements is an unmanaged block whose first
// field points to a vtable of function pointers for delegates (QueryInterface, AddRef, Release,
// then the interface's members in declaration order), so that Marshal.GetObjectForIUnknown wraps
// it in a real runtime callable wrapper.
using System.Runtime.InteropServices;

namespace ZenriVel.OS.Windows.Video.WMV;

internal abstract class ComObject
{
    protected const int S_OK = 0;
    protected const int E_NOINTERFACE = unchecked((int)0x80004002);
    protected const int E_INVALIDARG = unchecked((int)0x80070057);
    protected const int E_NOTIMPL = unchecked((int)0x80004001);

    private static readonly Guid IID_IUnknown = new("00000000-0000-0000-C000-000000000046");

    // Interface block -> the object it belongs to.
    private static readonly Dictionary<IntPtr, ComObject> owners = new();

    private delegate int QueryInterfaceMethod(IntPtr self, ref Guid iid, out IntPtr result);
    private delegate uint RefCountMethod(IntPtr self);

    // Static, so that native code can call them as long as the process runs.
    private static readonly QueryInterfaceMethod queryInterface = QueryInterface;
    private static readonly RefCountMethod addRef = self => (uint)Interlocked.Increment(ref Owner<ComObject>(self).references);
    private static readonly RefCountMethod release = Release;

    // The members of every vtable, kept alive for native code.
    private static readonly List<Delegate> vtableMembers = [];

    private readonly Dictionary<Guid, IntPtr> interfaces = new();
    private readonly IntPtr unknown;
    private int references = 1;

    /// <summary>
    /// The object starts with one reference, held by the first interface's pointer.
    /// </summary>
    protected ComObject(params (Guid Iid, IntPtr Vtable)[] implemented)
    {
        lock (owners)
        {
            foreach (var (iid, vtable) in implemented)
            {
                IntPtr block = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.WriteIntPtr(block, vtable);
                interfaces[iid] = block;
                owners[block] = this;
            }
        }
        unknown = interfaces[implemented[0].Iid];
    }

    /// <summary>
    /// A vtable of the IUnknown methods and then the members; made once for each interface.
    /// </summary>
    protected static IntPtr MakeVtable(params Delegate[] members)
    {
        lock (vtableMembers)
            vtableMembers.AddRange(members);
        Delegate[] methods = [queryInterface, addRef, release, .. members];
        IntPtr vtable = Marshal.AllocHGlobal(IntPtr.Size * methods.Length);
        for (int i = 0; i < methods.Length; i++)
            Marshal.WriteIntPtr(vtable, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(methods[i]));
        return vtable;
    }

    protected static T Owner<T>(IntPtr self) where T : ComObject
    {
        lock (owners)
            return (T)owners[self];
    }

    /// <summary>
    /// The pointer that an out parameter hands to the caller, with the object's first reference.
    /// </summary>
    internal IntPtr Pointer => unknown;

    /// <summary>
    /// A runtime callable wrapper that holds the object's only reference.
    /// </summary>
    public object Wrap()
    {
        object wrapper = Marshal.GetObjectForIUnknown(unknown);
        Marshal.Release(unknown);
        return wrapper;
    }

    /// <summary>
    /// Frees what the object holds once its last reference is released.
    /// </summary>
    protected virtual void Free()
    {
    }

    private static int QueryInterface(IntPtr self, ref Guid iid, out IntPtr result)
    {
        ComObject owner = Owner<ComObject>(self);
        if (iid == IID_IUnknown)
        {
            result = owner.unknown;
        }
        else if (!owner.interfaces.TryGetValue(iid, out result))
        {
            result = IntPtr.Zero;
            return E_NOINTERFACE;
        }
        Interlocked.Increment(ref owner.references);
        return S_OK;
    }

    private static uint Release(IntPtr self)
    {
        ComObject owner = Owner<ComObject>(self);
        int left = Interlocked.Decrement(ref owner.references);
        if (left == 0)
        {
            lock (owners)
            {
                foreach (IntPtr block in owner.interfaces.Values)
                {
                    owners.Remove(block);
                    Marshal.FreeHGlobal(block);
                }
            }
            owner.Free();
        }
        return (uint)left;
    }
}
